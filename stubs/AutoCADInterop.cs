// A stand-in for the CAD host's interop assembly, and a plain stand-in for one of its objects:
// the host does not run here.
namespace Autodesk.AutoCAD.Interop.Common
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    [Guid("1F7BF7B4-BCC8-4670-840E-603F585257E9")]
    public interface IAcadObjectEvents
    {
        void Modified(AcadObject pObject);
    }

    /// <summary>
    /// No members here, unlike the interop's AcadObject interface, which exposes the object's
    /// properties and methods.
    /// </summary>
    public interface AcadObject
    {
    }

    // Its one connection point is a COM object in unmanaged memory, for Marshal.ReleaseComObject.
    public sealed class AcadObjectStandIn : AcadObject, IConnectionPointContainer
    {
        private delegate int Method(IntPtr self);
        private delegate int MethodWithPointer(IntPtr self, IntPtr pointer);
        private delegate int MethodWithTwoPointers(IntPtr self, IntPtr first, IntPtr second);
        private delegate int MethodWithCookie(IntPtr self, int dwCookie);

        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int CONNECT_E_NOCONNECTION = unchecked((int)0x80040200);

        // A wrapper's finalizer may call Release late: a collected delegate would crash Mono.
        private static readonly List<Delegate> methods = new List<Delegate>();

        private readonly Dictionary<int, IAcadObjectEvents> sinks = new Dictionary<int, IAcadObjectEvents>();
        private readonly IntPtr connectionPoint;
        private int lastCookie;

        public AcadObjectStandIn()
        {
            MethodWithPointer notImplemented = (self, pointer) => E_NOTIMPL;
            // QueryInterface returns this same pointer for any interface id, unlike COM, which
            // answers E_NOINTERFACE for ones it lacks. GetConnectionInterface,
            // GetConnectionPointContainer and EnumConnections only return E_NOTIMPL.
            Delegate[] table =
            {
                new MethodWithTwoPointers((self, riid, ppv) => { Marshal.WriteIntPtr(ppv, self); this.References++; return 0; }),
                new Method(self => ++this.References),
                new Method(self => --this.References),
                notImplemented,
                notImplemented,
                new MethodWithTwoPointers(this.Advise),
                new MethodWithCookie((self, dwCookie) => this.sinks.Remove(dwCookie) ? 0 : CONNECT_E_NOCONNECTION),
                notImplemented,
            };
            methods.AddRange(table);
            this.connectionPoint = Marshal.AllocHGlobal(IntPtr.Size * (table.Length + 1));
            Marshal.WriteIntPtr(this.connectionPoint, this.connectionPoint + IntPtr.Size);
            for (int i = 0; i < table.Length; i++)
            {
                Marshal.WriteIntPtr(this.connectionPoint, IntPtr.Size * (i + 1), Marshal.GetFunctionPointerForDelegate(table[i]));
            }
        }

        public int Connections
        {
            get { return this.sinks.Count; }
        }

        public int References { get; private set; }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (riid != typeof(IAcadObjectEvents).GUID)
            {
                throw new COMException("No connection point for this interface.", CONNECT_E_NOCONNECTION);
            }
            ppCP = (IConnectionPoint)Marshal.GetObjectForIUnknown(this.connectionPoint);
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
        {
            throw new NotImplementedException();
        }

        public void Modify()
        {
            foreach (IAcadObjectEvents sink in new List<IAcadObjectEvents>(this.sinks.Values))
            {
                sink.Modified(this);
            }
        }

        // The runtime's part: creates T's event provider over this object.
        public T Events<T>()
        {
            // Unlike the runtime, which makes the provider when a COM object is cast to the event
            // interface, this has to be called explicitly.
            var attribute = (ComEventInterfaceAttribute)typeof(T).GetCustomAttributes(typeof(ComEventInterfaceAttribute), false)[0];
            return (T)Activator.CreateInstance(attribute.EventProvider, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { this }, null);
        }

        private int Advise(IntPtr self, IntPtr pUnkSink, IntPtr pdwCookie)
        {
            this.sinks.Add(++this.lastCookie, (IAcadObjectEvents)Marshal.GetObjectForIUnknown(pUnkSink));
            Marshal.WriteInt32(pdwCookie, this.lastCookie);
            return 0;
        }
    }
}
