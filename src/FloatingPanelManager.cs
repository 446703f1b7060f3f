using System;
using System.Windows.Interop;
using System.Windows.Media;

namespace Mirevik.Corel.PanelLauncher
{
    /// <summary>
    /// One floating-panel window per CorelDRAW session. Showing another mode
    /// switches the same window instead of spawning sibling panels.
    ///
    /// Parenting: the panel is owned by the focused (or foreground) native HWND
    /// so it does not float detached above the desktop.
    /// </summary>
    internal static class FloatingPanelManager
    {
        /// <summary>
        /// Null whenever no panel is open; reset by the Closed handler or when a stale, unloaded
        /// window is found.
        /// </summary>
        private static PanelWindow _window;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetFocus();

        public static void Show(string mode, string caption, Color accent, IHostBridge hostBridge)
        {
            if (_window != null)
            {
                // A window that is not loaded cannot be reused, so it is dropped and a new one is
                // built below.
                if (_window.IsLoaded)
                {
                    _window.ActivateMode(mode, caption, accent, hostBridge);
                    _window.Activate();
                    return;
                }

                _window = null;
            }

            _window = new PanelWindow(mode, caption, accent, hostBridge);
            // Clears the field on close so the next Show builds a fresh window instead of touching
            // a closed one.
            _window.Closed += (_, __) => _window = null;

            // Owner must be set before Show; GetFocus only sees the calling thread's focus, so the
            // foreground window is the fallback.
            IntPtr ownerHwnd = GetFocus();
            if (ownerHwnd == IntPtr.Zero)
            {
                ownerHwnd = GetForegroundWindow();
            }
            // With no owner handle the panel still opens, just unowned.
            if (ownerHwnd != IntPtr.Zero)
            {
                new WindowInteropHelper(_window).Owner = ownerHwnd;
            }

            _window.Show();
        }
    }
}
