// Stand-in for the Band licence server, which can't be reached from here. It listens on a
// loopback port and always refuses: every POST gets HTTP 403 and a JSON refusal
// {"ok":false,"error":"license","reason":"..."}; anything else gets 405.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CorelDrawHost
{
    public sealed class BandLicenseServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public BandLicenseServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            BaseUrl = "http://127.0.0.1:" + port + "/api";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The value for MIREVIK_COREL_BAND_API.
        /// </summary>
        public string BaseUrl { get; }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }

                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    reader.ReadToEnd();
                bool post = context.Request.HttpMethod == "POST";
                string body = post
                    ? "{\"ok\":false,\"error\":\"license\",\"reason\":\"The Band licence server stand-in grants no licence (" + context.Request.Url.AbsolutePath + ").\"}"
                    : "{\"ok\":false,\"error\":\"method\",\"reason\":\"POST only.\"}";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = post ? 403 : 405;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
