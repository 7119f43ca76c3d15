/*
 * Binds the host's COM Modified callback to a .NET event. The attribute names the COM source
 * interface and the provider class to instantiate, and the provider's explicit event routes
 * subscriptions to its add_Modified and remove_Modified methods. Finalize tears down every
 * connection while holding the provider's monitor.
 */
namespace Autodesk.AEC.Interop.DACHBase
{
    using System.Runtime.InteropServices;
    using System.Threading;
    using Autodesk.AutoCAD.Interop.Common;

    [ComEventInterface(typeof(IAcadObjectEvents), typeof(IAcadObjectEvents_EventProvider))]
    public interface IAcadObjectEvents_Event
    {
        event IAcadObjectEvents_ModifiedEventHandler Modified;
    }

    internal sealed partial class IAcadObjectEvents_EventProvider
    {
        event IAcadObjectEvents_ModifiedEventHandler IAcadObjectEvents_Event.Modified
        {
            add { this.add_Modified(value); }
            remove { this.remove_Modified(value); }
        }

        private void Finalize()
        {
            Monitor.Enter(this);
            try
            {
                // The fields are nulled at the end, so a repeat call does nothing.
                if (this.m_ConnectionPoint != null)
                {
                    foreach (IAcadObjectEvents_SinkHelper helper in this.m_aEventSinkHelpers)
                    {
                        // Each helper's cookie was issued when its sink was advised. Unadvising
                        // happens before ReleaseComObject because the wrapper cannot be called
                        // once it is released.
                        this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                    }
                    Marshal.ReleaseComObject(this.m_ConnectionPoint);
                    this.m_ConnectionPoint = null;
                    this.m_aEventSinkHelpers = null;
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
    }
}
