namespace Autodesk.AEC.Interop.DACHBase.Example
{
    using System;
    using Autodesk.AutoCAD.Interop.Common;

    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new AcadObjectStandIn();
            var events = host.Events<IAcadObjectEvents_Event>();
            foreach (string name in args)
            {
                // Each handler captures its own argument.
                events.Modified += pObject => Console.WriteLine(name + ": modified");
            }
            host.Modify();
            ((IDisposable)events).Dispose();
            Console.WriteLine("after Dispose: {0} connections, {1} references", host.Connections, host.References);
        }
    }
}
