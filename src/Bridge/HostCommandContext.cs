using System;

namespace Mirevik.Corel.PanelLauncher.Bridge
{
    /// <summary>
    /// Per-call context passed to each HostCommand handler.
    ///
    /// Deliberately kept narrow: the IHostBridge and a panel-context hook are
    /// exposed so handlers cannot accidentally reach into PanelWindow UI state.
    /// </summary>
    internal sealed class HostCommandContext
    {
        /// <summary>
        /// Never null; the constructor throws on null.
        /// </summary>
        public IHostBridge HostBridge { get; }

        /// <summary>
        /// Returns the panel's current mode/caption/accent so handlers (e.g.
        /// host.getContext) can echo state to the SPA. Wired to PanelWindow
        /// via a delegate.
        /// </summary>
        public Func<PanelContextSnapshot> GetPanelContext { get; }

        public HostCommandContext(IHostBridge hostBridge,
                                  Func<PanelContextSnapshot> getPanelContext = null)
        {
            if (hostBridge == null) throw new ArgumentNullException("hostBridge");
            HostBridge = hostBridge;
            GetPanelContext = getPanelContext;
        }
    }
}
