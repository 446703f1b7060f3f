/*
 * Receives JSON messages from the WebView2 renderer, parses each into a command envelope, hands it
 * to the dispatcher and posts the response envelope back as JSON. Malformed or command-less
 * messages get a BadEnvelope reply without reaching the dispatcher. Every outbound post, including
 * PostEvent pushes, goes through PostEnvelope, which marshals onto the dispatcher captured at
 * construction. Failures at each step are logged and turned into an early return or false instead
 * of being thrown.
 */
using System;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Mirevik.Corel.PanelLauncher.Bridge
{
    // Mediates between the renderer (window.chrome.webview.postMessage / message)
    // and the HostCommandDispatcher.
    //
    // Logging: every request (REQ) and response (RES) is traced in PanelLauncherLog.
    internal sealed class WebViewBridgeHost
    {
        /// <summary>
        /// Used only for outbound envelopes: camelCase names, and null members such as an unset
        /// Error or Message are left out. Incoming messages are parsed with default settings.
        /// </summary>
        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore
        };

        // Caps the logged payload length so the log does not grow huge.
        private const int LogPayloadMaxChars = 512;

        private readonly CoreWebView2 _core;
        private readonly HostCommandDispatcher _dispatcher;
        private readonly Dispatcher _uiDispatcher;

        public WebViewBridgeHost(CoreWebView2 core, HostCommandDispatcher dispatcher)
        {
            _core = core ?? throw new ArgumentNullException("core");
            _dispatcher = dispatcher ?? throw new ArgumentNullException("dispatcher");
            // PostEnvelope later marshals to this dispatcher, so the host has to be built on the
            // thread that owns the CoreWebView2.
            _uiDispatcher = Dispatcher.CurrentDispatcher;
            _core.WebMessageReceived += OnWebMessageReceived;
        }

        /// <summary>
        /// Only detaches the message handler; PostEvent can still post afterwards.
        /// </summary>
        public void Dispose()
        {
            try { _core.WebMessageReceived -= OnWebMessageReceived; } catch { /* best effort */ }
        }

        // Pushes a host->JS event to the renderer.
        public bool PostEvent(string eventName, object payload)
        {
            // Null or empty names are refused without posting; otherwise the result reports
            // whether serialization and posting both succeeded.
            if (string.IsNullOrEmpty(eventName)) return false;
            HostEventEnvelope envelope = new HostEventEnvelope
            {
                Event = eventName,
                Payload = payload
            };
            return PostEnvelope(envelope);
        }

        /// <summary>
        /// Awaiting the dispatcher lets later messages be handled before this one answers, so
        /// responses may be posted in a different order from requests.
        /// </summary>
        private async void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string json;
            try { json = e.WebMessageAsJson; }
            catch (Exception ex)
            {
                PanelLauncherLog.Error("WebMessageReceived: cannot read WebMessageAsJson.", ex);
                return;
            }

            if (string.IsNullOrEmpty(json))
            {
                PanelLauncherLog.Warn("WebMessageReceived: empty payload.");
                return;
            }

            HostCommandEnvelope envelope;
            // A bare JSON string or array from the renderer fails here, because it cannot be
            // converted into an envelope object.
            try { envelope = JsonConvert.DeserializeObject<HostCommandEnvelope>(json); }
            catch (Exception ex)
            {
                PanelLauncherLog.Error("WebMessageReceived: bad envelope. raw=" + Shorten(json), ex);
                // Id is 0 because no request id could be read.
                PostEnvelope(new HostResponseEnvelope
                {
                    Id = 0, Ok = false,
                    Error = HostErrorCodes.BadEnvelope,
                    Message = ex.Message
                });
                return;
            }

            // A JSON null message deserializes to null, and an object without cmd leaves Cmd
            // empty; both get BadEnvelope, echoing the Id when there is one.
            if (envelope == null || string.IsNullOrEmpty(envelope.Cmd))
            {
                PanelLauncherLog.Warn("WebMessageReceived: envelope missing cmd. raw=" + Shorten(json));
                PostEnvelope(new HostResponseEnvelope
                {
                    Id = envelope != null ? envelope.Id : 0, Ok = false,
                    Error = HostErrorCodes.BadEnvelope,
                    Message = "Envelope has no 'cmd'."
                });
                return;
            }

            PanelLauncherLog.Info("REQ #" + envelope.Id + " " + envelope.Cmd + " payload=" + Shorten(envelope.Payload != null ? envelope.Payload.ToString(Formatting.None) : null));

            // ConfigureAwait(true) resumes on the captured UI context, so PostEnvelope below
            // normally takes the direct path.
            HostResponseEnvelope response = await _dispatcher.DispatchAsync(envelope).ConfigureAwait(true);

            if (response.Ok) PanelLauncherLog.Info("RES #" + response.Id + " ok=true");
            else PanelLauncherLog.Info("RES #" + response.Id + " ok=false " + response.Error + " :: " + response.Message);

            PostEnvelope(response);
        }

        private bool PostEnvelope(object envelope)
        {
            // CoreWebView2.PostWebMessageAsJson needs the UI thread: marshal
            // when called from another thread.
            if (!_uiDispatcher.CheckAccess())
            {
                // Invoke blocks this thread until the UI thread runs the recursive call, where
                // CheckAccess passes; Send priority runs it ahead of other queued work.
                try { return _uiDispatcher.Invoke(() => PostEnvelope(envelope), DispatcherPriority.Send); }
                catch (Exception ex) { PanelLauncherLog.Error("PostEnvelope dispatcher invoke failed.", ex); return false; }
            }

            string json;
            try { json = JsonConvert.SerializeObject(envelope, JsonSettings); }
            catch (Exception ex) { PanelLauncherLog.Error("Serialize envelope failed.", ex); return false; }

            try { _core.PostWebMessageAsJson(json); return true; }
            catch (Exception ex) { PanelLauncherLog.Error("PostWebMessageAsJson failed.", ex); return false; }
        }

        private static string Shorten(string s)
        {
            // Null or empty becomes "<empty>" so log lines still show a missing payload.
            if (string.IsNullOrEmpty(s)) return "<empty>";
            // A 600-character payload logs its first 512 characters followed by "…(+88)".
            if (s.Length > LogPayloadMaxChars) return s.Substring(0, LogPayloadMaxChars) + "…(+" + (s.Length - LogPayloadMaxChars) + ")";
            return s;
        }
    }
}
