/*
 * Hosts a WebView2 tool window that shows either a bundled web page or a generated HTML page for a
 * given mode, caption and accent colour, and connects that page to a host bridge through a
 * per-window command dispatcher. The constructor builds the header and body, and the Loaded
 * handler creates the WebView2 environment. The initialization-completed handler then maps the
 * local web folder, applies the developer-tools switch, sets up the bridge and performs the first
 * navigation. Later ActivateMode calls update the stored fields and either push a mode-change
 * event or rebuild the generated page, while any initialization failure tears the browser down
 * once and replaces it with explanatory text. RuntimePolicy reads on/off switches from an
 * environment variable first and a per-user registry value second, and SvgLogoFactory turns path
 * and polygon elements of an SVG file into a frozen WPF drawing for the header.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml.Linq;
using Mirevik.Corel.PanelLauncher.Bridge;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Mirevik.Corel.PanelLauncher
{
    /// <summary>
    /// Owns the WebView2 control and the bridge objects for one panel. The flags _webViewReady,
    /// _webViewFailed and _initialNavigationDone decide whether ActivateMode navigates, pushes an
    /// event or does nothing.
    /// </summary>
    internal sealed class PanelWindow : Window
    {
        /// <summary>
        /// Virtual host that is mapped onto the wwwroot folder. It forms the https origin of the
        /// first navigation, so the mapping must exist before NavigateToMode builds its URL.
        /// </summary>
        private const string VirtualHostName = "mirevik.local";

        /// <summary>
        /// Holds the WebView2 and, after a failure, the fallback TextBlock in the same grid cell.
        /// Cleanup removes the browser from this grid before the text is added.
        /// </summary>
        private readonly Grid _bodyHost;
        private readonly Border _bodyFrame;
        private WebView2 _webView;
        private TextBlock _fallbackText;
        private string _mode;
        private string _caption;
        private Color _accent;
        private IHostBridge _hostBridge;
        /// <summary>
        /// Set only after a successful init event and cleared by cleanup. _webViewFailed latches
        /// once ShowFallback runs and blocks any further init or navigation.
        /// </summary>
        private bool _webViewReady;
        private bool _webViewFailed;
        /// <summary>
        /// Becomes true only after Navigate returns without throwing. Until then, each
        /// NavigateToMode call with a wwwroot path tries the first navigation again.
        /// </summary>
        private bool _initialNavigationDone;
        private string _wwwrootPath;
        private HostCommandDispatcher _dispatcher;
        private WebViewBridgeHost _bridgeHost;
        /// <summary>
        /// Latch that makes CleanupWebView do its teardown once, whether it is reached from the
        /// failure path or from Closed.
        /// </summary>
        private bool _cleanupDone;

        /// <param name="hostBridge">Optional. When null, a no-Corel <see cref="NullHostBridge"/> is used.</param>
        public PanelWindow(string mode, string caption, Color accent, IHostBridge hostBridge)
        {
            Title = "MIREVIK ID CUT";
            Width = 344;
            Height = 520;
            MinWidth = 320;
            MinHeight = 420;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            WindowStyle = WindowStyle.ToolWindow;
            ResizeMode = ResizeMode.CanResize;
            ShowInTaskbar = false;
            Background = new SolidColorBrush(Color.FromRgb(16, 19, 24));

            _mode = mode;
            _caption = caption;
            _accent = accent;
            // A null bridge is replaced here, so later calls on _hostBridge need no null check.
            // ActivateMode keeps this bridge unless it is given a non-null one.
            _hostBridge = hostBridge ?? new NullHostBridge();

            var root = new Grid
            {
                Margin = new Thickness(0),
                Background = new SolidColorBrush(Color.FromRgb(16, 19, 24))
            };
            // Row 0 sizes to the header, and row 1 takes the remaining height for the browser
            // frame.
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var header = new Grid
            {
                Margin = new Thickness(14, 14, 14, 10),
                Height = 32,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // The logo path is built without an existence check. CreateImage returns null when the
            // file is absent or yields no filled shapes, which leaves the header empty instead of
            // failing.
            var logoImage = SvgLogoFactory.CreateImage(
                ResolvePackageAssetPath("assets", "LogoMIREVIK.svg"),
                230,
                27);
            if (logoImage == null)
                PanelLauncherLog.Warn("LogoMIREVIK.svg was not loaded; header logo left empty.");
            else
                header.Children.Add(logoImage);
            root.Children.Add(header);

            _bodyHost = new Grid
            {
                Background = new SolidColorBrush(Color.FromRgb(20, 24, 31))
            };

            _bodyFrame = new Border
            {
                Margin = new Thickness(7, 0, 7, 6),
                Background = new SolidColorBrush(Color.FromRgb(20, 24, 31)),
                CornerRadius = new CornerRadius(6),
                ClipToBounds = true,
                Child = _bodyHost
            };

            // WebView host. We construct it once; initialization and navigation are
            // driven asynchronously from OnLoaded so the panel window can paint
            // immediately even if WebView2 takes a second to initialize.
            _webView = new WebView2
            {
                DefaultBackgroundColor = System.Drawing.Color.FromArgb(20, 24, 31)
            };
            // Subscribed in the constructor, before OnLoaded starts initialization, so the
            // completion event raised by EnsureCoreWebView2Async is observed.
            _webView.CoreWebView2InitializationCompleted += OnCoreWebView2InitializationCompleted;
            _bodyHost.Children.Add(_webView);

            Grid.SetRow(_bodyFrame, 1);
            root.Children.Add(_bodyFrame);

            Content = root;

            // Initialization waits for Loaded so the window can paint its header before the
            // browser starts. Closed runs the teardown.
            Loaded += OnLoaded;
            Closed += OnClosedCleanup;
        }

        private void OnClosedCleanup(object sender, EventArgs e)
        {
            CleanupWebView();
        }

        /// <summary>
        /// This is an async void handler, so every exception has to be caught here or it would
        /// surface on the UI dispatcher. The guard stops a second Loaded, a torn-down control or an
        /// earlier failure from starting init again.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_webView == null || _webViewFailed || _webViewReady) return;

            try
            {
                // ConfigureAwait(true) keeps both continuations on the UI thread, which the catch
                // blocks need because ShowFallback touches WPF elements.
                CoreWebView2Environment env = await CreateWebView2EnvironmentAsync().ConfigureAwait(true);
                await _webView.EnsureCoreWebView2Async(env).ConfigureAwait(true);
                // Post-init work (mapping, navigate, bridge) is finished inside
                // OnCoreWebView2InitializationCompleted.
            }
            catch (WebView2RuntimeNotFoundException rex)
            {
                // The three catch blocks differ only in their log text. ClassifyFailure then picks
                // the message shown to the user from the exception type and HRESULT.
                PanelLauncherLog.Error("WebView2 runtime missing.", rex);
                ShowFallback(rex);
            }
            catch (COMException cex)
            {
                PanelLauncherLog.Error("WebView2 init COM error.", cex);
                ShowFallback(cex);
            }
            catch (Exception ex)
            {
                PanelLauncherLog.Error("WebView2 init failed.", ex);
                ShowFallback(ex);
            }
        }

        /// <summary>
        /// Create a CoreWebView2Environment pointed at a per-user UserDataFolder
        /// under %LOCALAPPDATA%\Mirevik\CorelPanel\WebView2.
        /// </summary>
        private static async Task<CoreWebView2Environment> CreateWebView2EnvironmentAsync()
        {
            // Per-user folder under local application data, so each Windows user gets a separate
            // browser profile and cache.
            string userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Mirevik", "CorelPanel", "WebView2");

            try
            {
                if (!Directory.Exists(userData))
                    Directory.CreateDirectory(userData);

                PanelLauncherLog.Info("WebView2 userDataFolder=" + userData);
            }
            catch (Exception ex)
            {
                PanelLauncherLog.Error("Failed to create WebView2 UserDataFolder: " + userData, ex);
                // Fall through and let CreateAsync try anyway — if the folder
                // itself is the blocker we'll see it in the inner exception.
            }

            // Failures are logged and rethrown so that OnLoaded can classify them and show the
            // fallback text. A null browser folder and null options select the installed runtime
            // with default settings.
            try
            {
                return await CoreWebView2Environment.CreateAsync(
                    browserExecutableFolder: null,
                    userDataFolder: userData,
                    options: null).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                PanelLauncherLog.Error("CoreWebView2Environment.CreateAsync failed.", ex);
                throw;
            }
        }

        /// <summary>
        /// Continues initialization after EnsureCoreWebView2Async, and the order of steps matters.
        /// The folder mapping must exist before the https URL is navigated, and the bridge must
        /// exist before NavigateToMode, whose later calls push events through it.
        /// </summary>
        private void OnCoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // A failed initialization can arrive here without OnLoaded seeing an exception, so
            // both paths call ShowFallback, which shows its text only once.
            if (!e.IsSuccess)
            {
                PanelLauncherLog.Error("WebView2 CoreWebView2 init not successful.", e.InitializationException);
                ShowFallback(e.InitializationException);
                return;
            }

            // Set before the mapping step, so NavigateToMode, which first checks this flag, still
            // runs when the mapping fails and uses the inline page instead.
            _webViewReady = true;

            // Map a virtual host name to the wwwroot folder that ships next to
            // this DLL. If the folder is missing the panel still works via the
            // inline-HTML navigation path.
            try
            {
                _wwwrootPath = ResolveWwwrootPath();
                if (_wwwrootPath != null && _webView.CoreWebView2 != null)
                {
                    // Allow lets pages of any origin load resources from the mapped folder. If
                    // this call throws, the catch clears _wwwrootPath so that NavigateToMode takes
                    // the inline path.
                    _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                        VirtualHostName,
                        _wwwrootPath,
                        CoreWebView2HostResourceAccessKind.Allow);
                    PanelLauncherLog.Info("Mapped " + VirtualHostName + " -> " + _wwwrootPath);
                }
                else
                {
                    PanelLauncherLog.Warn("wwwroot not found; falling back to in-memory HTML.");
                }
            }
            catch (Exception ex)
            {
                PanelLauncherLog.Error("SetVirtualHostNameToFolderMapping failed.", ex);
                _wwwrootPath = null;
            }

            ConfigureDevTools();
            InitializeBridge();
            NavigateToMode();
        }

        /// <summary>
        /// Apply WebView2 menu / DevTools settings. Disabled in release per
        /// the explicit developer-only switch contract.
        /// </summary>
        private void ConfigureDevTools()
        {
            // The context menus and DevTools follow one switch. Any settings error is logged as a
            // warning and leaves the browser's own defaults in place.
            if (_webView == null || _webView.CoreWebView2 == null) return;
            try
            {
                var settings = _webView.CoreWebView2.Settings;
                bool on = RuntimePolicy.WebViewDevToolsEnabled;
                settings.AreDevToolsEnabled = on;
                settings.AreDefaultContextMenusEnabled = on;
                PanelLauncherLog.Info(on
                    ? "DevTools enabled by explicit developer switch."
                    : "DevTools disabled (release policy).");
            }
            catch (Exception ex)
            {
                PanelLauncherLog.Warn("ConfigureDevTools failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Stand up the host bridge for the current panel context. The
        /// HostCommandDispatcher is per-panel-instance (no singleton) so the
        /// handlers can read this panel's Mode/Caption/Accent via
        /// <see cref="GetPanelContextSnapshot"/> without extra plumbing.
        /// </summary>
        private void InitializeBridge()
        {
            if (_webView == null || _webView.CoreWebView2 == null) return;
            try
            {
                // A new context and dispatcher are built for each window. The context reads this
                // window's fields through a delegate, so commands see the values from the latest
                // ActivateMode call.
                var ctx = new HostCommandContext(_hostBridge, GetPanelContextSnapshot);
                _dispatcher = new HostCommandDispatcher(ctx);
                HostCommands.RegisterDefaults(_dispatcher);
                _bridgeHost = new WebViewBridgeHost(_webView.CoreWebView2, _dispatcher);
                PanelLauncherLog.Info("Bridge initialized (commands=host.ping, host.getInfo, host.getContext; events=host.modeChanged).");
            }
            catch (Exception ex)
            {
                // On failure both fields are cleared, which makes PushModeChanged return early.
                // The page still loads, but no bridge host is attached to it.
                PanelLauncherLog.Error("InitializeBridge failed.", ex);
                _dispatcher = null;
                _bridgeHost = null;
            }
        }

        /// <summary>
        /// Locate <c>wwwroot</c> (containing index.html) next to the launcher assembly.
        /// </summary>
        private static string ResolveWwwrootPath()
        {
            try
            {
                string assemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // Location is empty for an assembly loaded from a byte array, and that case yields
                // null and the inline page.
                if (string.IsNullOrEmpty(assemblyPath)) return null;
                string dir = Path.GetDirectoryName(assemblyPath);
                if (string.IsNullOrEmpty(dir)) return null;
                string candidate = Path.Combine(dir, "wwwroot");
                // Both the folder and its index.html must exist; a wwwroot without index.html
                // counts as missing.
                if (!Directory.Exists(candidate)) return null;
                string indexFile = Path.Combine(candidate, "index.html");
                return File.Exists(indexFile) ? candidate : null;
            }
            catch (Exception ex)
            {
                PanelLauncherLog.Error("ResolveWwwrootPath failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// Joins the parts onto the assembly folder without checking that the result exists, so
        /// ("assets", "x.svg") gives &lt;dir&gt;\assets\x.svg. It returns null only when the
        /// assembly location or its folder is empty, or when an exception occurs.
        /// </summary>
        private static string ResolvePackageAssetPath(params string[] parts)
        {
            try
            {
                string assemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                if (string.IsNullOrEmpty(assemblyPath)) return null;
                string dir = Path.GetDirectoryName(assemblyPath);
                if (string.IsNullOrEmpty(dir)) return null;

                string candidate = dir;
                foreach (string part in parts)
                    candidate = Path.Combine(candidate, part);
                return candidate;
            }
            catch (Exception ex)
            {
                PanelLauncherLog.Error("ResolvePackageAssetPath failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// Perform the first navigation (wwwroot or inline fallback); later calls
        /// push a mode change to the already loaded page instead.
        /// </summary>
        private void NavigateToMode()
        {
            // With no wwwroot, every call navigates again to a freshly built inline page. Mode
            // changes there therefore reload the page with the new values rather than raising an
            // event.
            if (!_webViewReady || _webView == null || _webView.CoreWebView2 == null) return;

            if (_wwwrootPath != null)
            {
                if (!_initialNavigationDone)
                {
                    try
                    {
                        // A null mode becomes "designer", and the mode is escaped into the query
                        // string; for example, mode "cut line" gives index.html?mode=cut%20line.
                        string url = "https://" + VirtualHostName + "/index.html?mode=" + Uri.EscapeDataString(_mode ?? "designer");
                        _webView.CoreWebView2.Navigate(url);
                        // Set only after Navigate returns. If Navigate throws, the flag stays
                        // false, the inline page is shown now, and the next call tries the wwwroot
                        // URL again.
                        _initialNavigationDone = true;
                        PanelLauncherLog.Info("Navigated to https://" + VirtualHostName + "/index.html (mode=" + _mode + ").");
                    }
                    catch (Exception ex)
                    {
                        PanelLauncherLog.Error("Navigate to wwwroot failed.", ex);
                        TryNavigateInlineFallback();
                    }
                }
                else
                {
                    // Already navigated: notify the page of the new mode without a second navigation.
                    PushModeChanged();
                }
                return;
            }

            TryNavigateInlineFallback();
        }

        /// <summary>
        /// Navigate to the inline HTML fallback page.
        /// </summary>
        private void TryNavigateInlineFallback()
        {
            HostInfo info;
            try
            {
                // A host-info failure is folded into BridgeError, so the page still renders and
                // shows that message in its warning block.
                info = _hostBridge.GetHostInfo();
            }
            catch (Exception iex)
            {
                PanelLauncherLog.Error("HostBridge.GetHostInfo threw (inline fallback).", iex);
                info = new HostInfo { BridgeError = "bridge: " + iex.Message };
            }

            try
            {
                // Reached only through NavigateToMode, whose guard has already checked
                // CoreWebView2. Navigation errors are logged, not rethrown.
                _webView.CoreWebView2.NavigateToString(BuildHtml(_mode, _caption, _accent, info));
            }
            catch (Exception nex)
            {
                PanelLauncherLog.Error("NavigateToString fallback failed.", nex);
            }
        }

        /// <summary>
        /// Capture the panel's current Mode/Caption/Accent into a plain snapshot
        /// that the (instance-agnostic) <see cref="HostCommandDispatcher"/> can
        /// read via its <see cref="HostCommandContext.GetPanelContext"/> hook.
        /// </summary>
        private PanelContextSnapshot GetPanelContextSnapshot()
        {
            // Accent is formatted as #RRGGBB with the alpha channel dropped; for example, R=255,
            // G=128, B=0 gives #FF8000. A fresh snapshot is built on each call, so a handler sees
            // the values current at that moment.
            return new PanelContextSnapshot
            {
                Mode = _mode,
                Caption = _caption,
                Accent = string.Format(CultureInfo.InvariantCulture,
                    "#{0:X2}{1:X2}{2:X2}", _accent.R, _accent.G, _accent.B)
            };
        }

        /// <summary>
        /// Push a host.modeChanged event into window.chrome.webview so a
        /// same-origin SPA re-router reacts to the new mode without a full
        /// page reload.
        /// </summary>
        private void PushModeChanged()
        {
            // Returns quietly when the bridge was never set up or has been torn down. A mode
            // change then only updates the fields.
            if (_bridgeHost == null) return;
            HostInfo info;
            try
            {
                info = _hostBridge.GetHostInfo();
            }
            catch (Exception ex)
            {
                PanelLauncherLog.Error("HostBridge.GetHostInfo threw (event push).", ex);
                info = new HostInfo { BridgeError = "bridge: " + ex.Message };
            }
            // Anonymous payload handed to PostEvent. The host fields mirror HostInfo, with
            // selectionCount set to -1 and the strings to null when no info is available.
            var payload = new
            {
                mode = _mode,
                caption = _caption,
                accent = string.Format(CultureInfo.InvariantCulture,
                    "#{0:X2}{1:X2}{2:X2}", _accent.R, _accent.G, _accent.B),
                host = new
                {
                    appName = info != null ? info.AppName : null,
                    version = info != null ? info.Version : null,
                    documentName = info != null ? info.DocumentName : null,
                    units = info != null ? info.Units : null,
                    selectionCount = info != null ? info.SelectionCount : -1,
                    bridgeError = info != null ? info.BridgeError : null
                }
            };
            if (_bridgeHost.PostEvent("host.modeChanged", payload))
                PanelLauncherLog.Info("EVENT -> host.modeChanged mode=" + _mode);
            else
                PanelLauncherLog.Warn("EVENT host.modeChanged: PostEvent returned false.");
        }

        // ------------------------------------------------------------------
        // Inline-HTML fallback (kept so the panel still renders even if wwwroot
        // is somehow missing). The HTML is built on the caller's thread.
        // ------------------------------------------------------------------

        private static string BuildHtml(string mode, string caption, Color accent, HostInfo info)
        {
            // Every text value is HTML-encoded before concatenation. The accent hex is built from
            // byte values, so it holds only # and hex digits.
            string accentHex = string.Format(CultureInfo.InvariantCulture,
                "#{0:X2}{1:X2}{2:X2}", accent.R, accent.G, accent.B);
            string safeCaption = HtmlEncode(caption ?? string.Empty);
            string safeMode = HtmlEncode(mode ?? string.Empty);

            string safeApp = HtmlEncode(info != null ? info.AppName : null);
            string safeVer = HtmlEncode(info != null ? info.Version : null);
            string safeDoc = HtmlEncode(info != null ? info.DocumentName : null);
            string safeUnits = HtmlEncode(info != null ? info.Units : null);
            // A negative count or missing info shows "-". Otherwise the invariant-culture number
            // is used, so 3 renders as "3 shape(s)".
            string selLabel = info == null || info.SelectionCount < 0
                ? "-" : info.SelectionCount.ToString(CultureInfo.InvariantCulture);
            string bridgeWarn = info != null && !string.IsNullOrEmpty(info.BridgeError)
                ? HtmlEncode(info.BridgeError) : null;

            // The warning block appears only when BridgeError is non-empty, for example after
            // GetHostInfo threw.
            string warnBlock = bridgeWarn != null
                ? "<div class=\"err\"><b>bridge warning:</b> " + bridgeWarn + "</div>"
                : string.Empty;

            return "<!doctype html><html><head><meta charset=\"utf-8\">"
                 + "<style>"
                 + ":root{--accent:" + accentHex + ";}"
                 + "html,body{margin:0;padding:0;height:100%;background:#14181F;color:#E6EAF2;font-family:'Segoe UI',Arial,sans-serif;-webkit-font-smoothing:antialiased;}"
                 + "body{display:flex;flex-direction:column;box-sizing:border-box;padding:14px;}"
                 + ".caption{color:#FFFFFF;font-weight:700;font-size:16px;margin:0 0 10px;}"
                 + ".mode{color:#B8BFCC;font-size:12px;line-height:1.5;margin:0 0 14px;}"
                 + ".status{color:var(--accent);font-size:12px;line-height:1.5;margin:0 0 10px;}"
                 + ".host{background:#1B1F27;border:1px solid #262C36;border-radius:3px;padding:10px 12px;margin:0 0 12px;font-size:12px;line-height:1.6;}"
                 + ".host .k{color:#8A919E;display:inline-block;width:96px;}"
                 + ".host .v{color:#E6EAF2;}"
                 + ".host .v.accent{color:var(--accent);font-weight:600;}"
                 + ".err{color:#F3B4B4;background:#2A1D1F;border:1px solid #5A2F35;border-radius:3px;padding:8px 10px;font-size:11px;line-height:1.5;margin:0 0 12px;}"
                 + ".hint{margin-top:auto;padding:10px;border:1px dashed #2D323C;border-radius:2px;color:#7A818C;font-size:11px;line-height:1.5;}"
                 + ".chip{display:inline-block;width:10px;height:10px;border-radius:2px;background:var(--accent);margin-right:6px;vertical-align:middle;}"
                 + "</style></head><body>"
                 + "<div class=\"caption\"><span class=\"chip\"></span>" + safeCaption + "</div>"
                 + "<div class=\"mode\">Floating surface / mode: " + safeMode + " (inline fallback — wwwroot missing).</div>"
                 + "<div class=\"status\">Host-bridge probe (Step 5a)</div>"
                 + "<div class=\"host\">"
                 + "<div><span class=\"k\">Host app</span><span class=\"v\">" + safeApp + "</span></div>"
                 + "<div><span class=\"k\">Version</span><span class=\"v\">" + safeVer + "</span></div>"
                 + "<div><span class=\"k\">Active doc</span><span class=\"v accent\">" + safeDoc + "</span></div>"
                 + "<div><span class=\"k\">Units</span><span class=\"v\">" + safeUnits + "</span></div>"
                 + "<div><span class=\"k\">Selection</span><span class=\"v\">" + selLabel + " shape(s)</span></div>"
                 + "</div>"
                 + warnBlock
                 + "<div class=\"hint\">Inline fallback: wwwroot/index.html was not found next to the launcher DLL.</div>"
                 + "</body></html>";
        }

        private static string HtmlEncode(string value)
        {
            // Null and empty input both give an empty string. The ampersand is replaced first so
            // the entities added by later replacements are not encoded again; for example, "a<b &
            // c" becomes "a&lt;b &amp; c".
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&#39;");
        }

        /// <summary>
        /// Runs at most once per window because _webViewFailed latches, even though both OnLoaded
        /// and the init-completed handler can call it for the same failure. The browser is torn
        /// down before the text is added, so the TextBlock takes its place in the body grid.
        /// </summary>
        private void ShowFallback(Exception ex)
        {
            if (_webViewFailed) return;
            _webViewFailed = true;
            _webViewReady = false;
            CleanupWebView();

            string heading;
            string detail;
            ClassifyFailure(ex, out heading, out detail);

            _fallbackText = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(138, 145, 158)),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(14),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
            };
            _fallbackText.Inlines.Add(new Run(heading)
            {
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(210, 215, 224))
            });
            _fallbackText.Inlines.Add(new LineBreak());
            _fallbackText.Inlines.Add(new LineBreak());
            _fallbackText.Inlines.Add(new Run(detail));
            _fallbackText.Inlines.Add(new LineBreak());
            _fallbackText.Inlines.Add(new LineBreak());
            _fallbackText.Inlines.Add(new Run(@"Log: %TEMP%\Mirevik\corel_launcher.log")
            {
                Foreground = new SolidColorBrush(Color.FromRgb(100, 107, 118)),
                FontSize = 11
            });

            _bodyHost.Children.Add(_fallbackText);

            // The tooltip holds the heading plus the exception message in parentheses when there
            // is one; a null exception or empty message gives only the heading.
            string logTip = heading;
            if (ex != null && !string.IsNullOrEmpty(ex.Message)) logTip += " (" + ex.Message + ")";
            _bodyHost.ToolTip = logTip;
        }

        /// <summary>
        /// Detach the bridge BEFORE the WebView2 control is torn down.
        /// Safe to call multiple times.
        /// </summary>
        private void CleanupWebView()
        {
            // After the first run, later calls return at once, such as the Closed handler running
            // after a failure.
            if (_cleanupDone) return;
            _cleanupDone = true;

            // 1) Disable the JS<->host bridge first so no late WebMessage
            //    callback can race the dispatcher teardown.
            try { if (_bridgeHost != null) _bridgeHost.Dispose(); }
            catch { /* already gone */ }
            // The dispatcher reference is dropped together with the bridge host that used it.
            _bridgeHost = null;
            _dispatcher = null;

            if (_webView == null) return;

            // 2) Detach the init handler.
            try { _webView.CoreWebView2InitializationCompleted -= OnCoreWebView2InitializationCompleted; }
            catch { /* already gone */ }

            // 3) Remove the control from the visual tree.
            try
            {
                // The control is removed from the visual tree before Dispose, so the body grid
                // never holds a disposed element.
                if (_bodyHost != null && _bodyHost.Children.Contains(_webView))
                    _bodyHost.Children.Remove(_webView);
            }
            catch { /* already gone */ }

            // 4) Deterministically release WebView2's unmanaged resources.
            try { _webView.Dispose(); }
            catch (Exception ex)
            {
                PanelLauncherLog.Warn("WebView2 Dispose failed during cleanup: " + ex.Message);
            }

            // 5) Suppress finalization of the disposed control.
            try { GC.SuppressFinalize(_webView); } catch { /* finalizer enqueue failure */ }

            // Clearing the field and the ready flag makes OnLoaded, ActivateMode and
            // NavigateToMode all stop at their guards afterwards.
            _webView = null;
            _webViewReady = false;
        }

        /// <summary>
        /// The checks run in order, so an UnauthorizedAccessException gets the folder message
        /// before any HRESULT is compared. A null exception falls through to the generic heading
        /// with "Unknown error. See log for details." as detail.
        /// </summary>
        private static void ClassifyFailure(Exception ex, out string heading, out string detail)
        {
            if (ex is WebView2RuntimeNotFoundException)
            {
                heading = "Microsoft Edge WebView2 Runtime is not installed.";
                detail = "Download it from https://developer.microsoft.com/microsoft-edge/webview2/ "
                         + "(evergreen bootstrapper).";
                return;
            }

            if (ex is System.UnauthorizedAccessException)
            {
                heading = "WebView2 user-data folder access denied.";
                detail = "The launcher cannot write its WebView2 cache. Check that "
                       + "%LOCALAPPDATA%\\Mirevik\\CorelPanel\\WebView2 is writable.";
                return;
            }

            // HResult is a signed int. The unchecked cast keeps its bit pattern so it can be
            // compared with the unsigned hex constant below.
            uint hr = 0;
            if (ex is COMException cex) hr = unchecked((uint)cex.HResult);
            else if (ex != null) hr = unchecked((uint)ex.HResult);

            if (hr == 0x80070005)
            {
                heading = "WebView2 initialization blocked by Windows (access denied).";
                detail = "Likely cause: WebView2 tried to write its cache under a read-only "
                       + "location. Retry after reinstalling the add-on.";
                return;
            }

            heading = "WebView2 failed to initialize.";
            detail = ex != null && !string.IsNullOrEmpty(ex.Message)
                ? ex.Message
                : "Unknown error. See log for details.";
        }

        /// <summary>
        /// Stores the mode, caption and accent first, so while WebView2 is still starting, the init
        /// handler navigates with the latest values. A null bridge argument keeps the current
        /// bridge, and after a failure the fields change but nothing is shown.
        /// </summary>
        public void ActivateMode(string mode, string caption, Color accent, IHostBridge hostBridge)
        {
            _mode = mode;
            _caption = caption;
            _accent = accent;
            if (hostBridge != null) _hostBridge = hostBridge;

            if (_webViewFailed) return;

            if (_webViewReady)
            {
                // Don't re-init the bridge; navigation only.
                NavigateToMode();
            }
            // Otherwise OnCoreWebView2InitializationCompleted will pick up
            // the new _mode and NavigateToMode() once WebView2 is ready.
        }
    }

    /// <summary>
    /// Runtime diagnostic policy. WebView2 context menus and DevTools stay
    /// disabled in release unless the developer intentionally enables the
    /// same process-scoped switch used for bridge diagnostics.
    /// </summary>
    internal static class RuntimePolicy
    {
        /// <summary>
        /// Per-user key under HKEY_CURRENT_USER, which IsEnabled opens read-only.
        /// </summary>
        private const string RegistryPath = @"Software\MIREVIK\ID CUT\CorelDRAW";

        public static bool DiagnosticsEnabled
        {
            get { return IsEnabled("MIREVIK_COREL_DIAGNOSTICS", "EnableDiagnostics"); }
        }

        public static bool WebViewDevToolsEnabled
        {
            get { return IsEnabled("MIREVIK_COREL_DEVTOOLS", "EnableDevTools"); }
        }

        /// <summary>
        /// The environment variable wins in both directions, so "0" there turns a switch off even
        /// when the registry says 1. A missing or unrecognized variable defers to the registry, and
        /// any registry error, absent value or unrecognized value yields false.
        /// </summary>
        private static bool IsEnabled(string environmentName, string registryName)
        {
            string envRaw = Environment.GetEnvironmentVariable(environmentName);
            if (IsTrue(envRaw)) return true;
            if (IsFalse(envRaw)) return false;
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath, false))
                {
                    object value = key == null ? null : key.GetValue(registryName);
                    if (value != null)
                    {
                        // Convert.ToString lets a DWORD 1 and a string "1" be read alike.
                        string raw = Convert.ToString(value, CultureInfo.InvariantCulture);
                        if (IsTrue(raw)) return true;
                        if (IsFalse(raw)) return false;
                    }
                }
            }
            catch
            {
                // Diagnostics must not affect production when a registry key
                // is absent, virtualized, or temporarily unavailable to Corel.
            }
            return false;
        }

        /// <summary>
        /// Input is trimmed and compared case-insensitively, so " Yes " counts as true. Null or
        /// blank text is neither true nor false.
        /// </summary>
        private static bool IsTrue(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            value = value.Trim();
            return value == "1"
                || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || value.Equals("on", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsFalse(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            value = value.Trim();
            return value == "0"
                || value.Equals("false", StringComparison.OrdinalIgnoreCase)
                || value.Equals("no", StringComparison.OrdinalIgnoreCase)
                || value.Equals("off", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Renders the production MIREVIK SVG as vector content.
    /// </summary>
    internal static class SvgLogoFactory
    {
        /// <summary>
        /// Reads only path and polygon elements anywhere under the root and adds each one that has
        /// a fill. Elements with no fill attribute or with fill "none" draw nothing, and group
        /// attributes and transforms are not applied. Returns null for a missing file or when no
        /// shape was added; XDocument.Load, Geometry.Parse, number parsing and brush conversion can
        /// throw on malformed input, and nothing here catches that.
        /// </summary>
        public static Image CreateImage(string svgPath, double width, double height)
        {
            if (string.IsNullOrEmpty(svgPath) || !File.Exists(svgPath))
                return null;

            XElement root = XDocument.Load(svgPath).Root;
            if (root == null)
                return null;

            var drawing = new DrawingGroup();
            // A four-number viewBox clips the drawing to that rectangle, so "0 0 230 27" clips to
            // x 0..230 and y 0..27. Any other value leaves the drawing unclipped.
            Rect viewBox = ParseViewBox((string)root.Attribute("viewBox"));
            if (!viewBox.IsEmpty)
                drawing.ClipGeometry = new RectangleGeometry(viewBox);

            foreach (XElement element in root.Descendants())
            {
                Geometry geometry = null;
                string name = element.Name.LocalName;
                if (string.Equals(name, "path", StringComparison.OrdinalIgnoreCase))
                {
                    string data = (string)element.Attribute("d");
                    if (!string.IsNullOrWhiteSpace(data))
                        geometry = Geometry.Parse(data);
                }
                else if (string.Equals(name, "polygon", StringComparison.OrdinalIgnoreCase))
                {
                    geometry = ParsePolygon((string)element.Attribute("points"));
                }

                if (geometry == null)
                    continue;

                Brush fill = ParseBrush((string)element.Attribute("fill"));
                if (fill != null)
                    drawing.Children.Add(new GeometryDrawing(fill, null, geometry));
            }

            if (drawing.Children.Count == 0)
                return null;

            // Freezing makes the drawing read-only, so WPF can share it without change tracking.
            drawing.Freeze();
            return new Image
            {
                Source = new DrawingImage(drawing),
                Width = width,
                Height = height,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                SnapsToDevicePixels = true
            };
        }

        private static Rect ParseViewBox(string value)
        {
            double[] numbers = ParseNumbers(value);
            return numbers.Length == 4 ? new Rect(numbers[0], numbers[1], numbers[2], numbers[3]) : Rect.Empty;
        }

        private static Geometry ParsePolygon(string value)
        {
            double[] numbers = ParseNumbers(value);
            // Needs at least two points and an even count. For example, "0,0 10,0 10,10" gives six
            // numbers: a figure starts at (0,0), draws lines to (10,0) and (10,10), and is closed
            // back to the start.
            if (numbers.Length < 4 || numbers.Length % 2 != 0)
                return null;

            var geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                context.BeginFigure(new Point(numbers[0], numbers[1]), isFilled: true, isClosed: true);
                for (int i = 2; i < numbers.Length; i += 2)
                    context.LineTo(new Point(numbers[i], numbers[i + 1]), isStroked: true, isSmoothJoin: false);
            }
            geometry.Freeze();
            return geometry;
        }

        private static double[] ParseNumbers(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return Array.Empty<double>();
            // Commas become spaces, so "1,2 3" and "1 2 3" parse alike. Empty tokens from repeated
            // separators are dropped, and a non-numeric token makes double.Parse throw.
            return value
                .Replace(",", " ")
                .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => double.Parse(part, CultureInfo.InvariantCulture))
                .ToArray();
        }

        private static Brush ParseBrush(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || string.Equals(value, "none", StringComparison.OrdinalIgnoreCase))
                return null;
            string color = value.Trim();
            if (string.Equals(color, "red", StringComparison.OrdinalIgnoreCase))
                color = "#FF0000";
            // Only "red" is rewritten to hex; other values, such as "#1A2B3C" or named colours, go
            // to the converter directly, and text it does not accept makes the conversion throw.
            // Frozen brushes can be shared by the frozen drawing.
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(color);
            if (brush != null && brush.CanFreeze)
                brush.Freeze();
            return brush;
        }
    }
}
