/*
 * Forwards a COM object's Modified notifications to managed delegates. The provider wraps a
 * connection-point container. Adding a handler finds the connection point on first use, advises a
 * new sink helper holding that handler, and keeps the helper in a list. Removing a handler
 * unadvises the first helper whose delegate equals it. After the last helper is removed, the
 * provider releases the connection point, so the next add looks it up again. Both paths lock on
 * the provider instance.
 */
namespace Autodesk.AEC.Interop.DACHBase
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Threading;
    using Autodesk.AutoCAD.Interop.Common;

    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    public sealed class IAcadObjectEvents_SinkHelper : IAcadObjectEvents
    {
        public IAcadObjectEvents_ModifiedEventHandler m_ModifiedDelegate;
        /// <summary>
        /// Cookie written by Advise; Unadvise needs it to detach this sink.
        /// </summary>
        public int m_dwCookie;

        internal IAcadObjectEvents_SinkHelper()
        {
            this.m_dwCookie = 0;
            this.m_ModifiedDelegate = null;
        }

        public void Modified(AcadObject pObject)
        {
            // The helper is advised before its delegate is assigned, so a callback arriving in
            // between finds null here and is ignored.
            if (this.m_ModifiedDelegate != null)
            {
                this.m_ModifiedDelegate(pObject);
            }
        }
    }

    [ComVisible(false)]
    public delegate void IAcadObjectEvents_ModifiedEventHandler
    ([In, MarshalAs(UnmanagedType.Interface)] AcadObject pObject);

    internal sealed partial class IAcadObjectEvents_EventProvider : IAcadObjectEvents_Event, IDisposable
    {
        // Fields
        private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;
        private System.Collections.ArrayList m_aEventSinkHelpers;
        private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;

        // Methods
        private void Init()
        {
            System.Runtime.InteropServices.ComTypes.IConnectionPoint ptp;
            // Interface ID of the event interface, used to look up the matching connection point.
            Guid iid = new Guid(new byte[] { 180, 0xf7, 0x7b, 0x1f, 200, 0xbc, 0x70, 70, 0x84, 14, 0x60, 0x3f, 0x58, 0x52, 0x57, 0xe9 });
            this.m_ConnectionPointContainer.FindConnectionPoint(ref iid, out ptp);
            this.m_ConnectionPoint = ptp;
            this.m_aEventSinkHelpers = new System.Collections.ArrayList();
        }

        public void add_Modified(IAcadObjectEvents_ModifiedEventHandler handler)
        {
            Monitor.Enter(this);
            try
            {
                // A null connection point means no add has happened yet, or the last handler was
                // removed, so the lookup runs again.
                if (this.m_ConnectionPoint == null)
                {
                    this.Init();
                }
                IAcadObjectEvents_SinkHelper helper = new IAcadObjectEvents_SinkHelper();
                // Advise writes the cookie straight into the helper's field.
                this.m_ConnectionPoint.Advise(helper, out helper.m_dwCookie);
                helper.m_ModifiedDelegate = handler;
                this.m_aEventSinkHelpers.Add(helper);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public void remove_Modified(IAcadObjectEvents_ModifiedEventHandler handler)
        {
            Monitor.Enter(this);
            try
            {
                // The list is null before any add and after the last removal, so removing in that
                // state does nothing.
                if (this.m_aEventSinkHelpers != null)
                {
                    int count = this.m_aEventSinkHelpers.Count;
                    int index = 0;
                    if (0 < count)
                    {
                        do
                        {
                            IAcadObjectEvents_SinkHelper helper = (IAcadObjectEvents_SinkHelper)this.m_aEventSinkHelpers[index];
                            // Delegate equality compares target and method, so an equal handler
                            // added twice needs two removals, and each call removes only the first
                            // match.
                            if ((helper.m_ModifiedDelegate != null) && helper.m_ModifiedDelegate.Equals(handler))
                            {
                                this.m_aEventSinkHelpers.RemoveAt(index);
                                this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                                // The count was read before RemoveAt, so a value of 1 means the
                                // list is now empty. For example, count 1 becomes 0 entries, and
                                // the connection point is then released.
                                if (count <= 1)
                                {
                                    Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                    this.m_ConnectionPoint = null;
                                    this.m_aEventSinkHelpers = null;
                                }
                                break;
                            }
                            index++;
                        }
                        while (index < count);
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        // Constructor
        public IAcadObjectEvents_EventProvider(object connectionPointContainer)
        {
            // The cast throws InvalidCastException if the object is not a connection-point
            // container.
            this.m_ConnectionPointContainer = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)connectionPointContainer;
        }

        public void Dispose()
        {
            this.Finalize();
            GC.SuppressFinalize(this);
        }

    }
}
