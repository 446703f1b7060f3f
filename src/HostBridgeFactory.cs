/*
 * Chooses the bridge the panel talks through. Given an application object, it wraps it in a
 * CorelHostBridge; with no object, or when that constructor throws, it returns a NullHostBridge
 * carrying a reason string instead of letting the exception escape.
 */
using System;

namespace Mirevik.Corel.PanelLauncher
{
    internal static class HostBridgeFactory
    {
        public static IHostBridge Create(object explicitApp)
        {
            if (explicitApp == null)
            {
                PanelLauncherLog.Warn("HostBridgeFactory.Create: explicitApp is null; falling back to NullHostBridge.");
                return new NullHostBridge("No explicit VGApplication reference; ROT lookup intentionally disabled.");
            }

            // The runtime type is logged before construction, so the log shows which object
            // arrived even when the constructor then fails.
            try
            {
                PanelLauncherLog.Info("HostBridgeFactory.Create: explicitApp type=" + explicitApp.GetType().FullName);
                return new CorelHostBridge(explicitApp);
            }
            catch (Exception ex)
            {
                PanelLauncherLog.Error("HostBridgeFactory.Create: CorelHostBridge ctor threw.", ex);
                return new NullHostBridge("CorelHostBridge ctor failed: " + ex.Message);
            }
        }
    }
}
