// Example host: does CorelDRAW's part (it builds a stand-in Application holding one drawing and
// hands it to the add-on) and the panel page's part (it posts command envelopes and reads the
// answers), one JSON line each way.
using System;
using System.IO;
using System.Text;
using Mirevik.Corel.PanelLauncher;
using Mirevik.Corel.PanelLauncher.Bridge;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CorelDrawHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: mono CorelDrawHost.exe <drawing.json> [--band-server]  (then one command envelope per line on stdin)");
                return 2;
            }

            // --band-server starts the refusing Band licence server stand-in and points the add-on at it.
            BandLicenseServer band = null;
            if (Array.IndexOf(args, "--band-server") >= 0)
            {
                band = new BandLicenseServer();
                Environment.SetEnvironmentVariable("MIREVIK_COREL_BAND_API", band.BaseUrl);
                Console.Error.WriteLine("Band licence server stand-in: " + band.BaseUrl);
            }

            Console.InputEncoding = new UTF8Encoding(false);
            Console.OutputEncoding = new UTF8Encoding(false);
            Application app = LoadDrawing(File.ReadAllText(args[0]));

            // Joined as PanelWindow.InitializeBridge joins them.
            var ctx = new HostCommandContext(HostBridgeFactory.Create(app),
                () => new PanelContextSnapshot { Mode = "designer", Caption = "MIREVIK ID CUT", Accent = "#00A3FF" });
            var dispatcher = new HostCommandDispatcher(ctx);
            HostCommands.RegisterDefaults(dispatcher);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                HostResponseEnvelope response;
                try
                {
                    HostCommandEnvelope envelope = JsonConvert.DeserializeObject<HostCommandEnvelope>(line);
                    response = dispatcher.DispatchAsync(envelope).GetAwaiter().GetResult();
                }
                catch (JsonException ex)
                {
                    response = new HostResponseEnvelope { Id = 0, Ok = false, Error = HostErrorCodes.BadEnvelope, Message = ex.Message };
                }
                Console.WriteLine(JsonConvert.SerializeObject(response, WebViewBridgeHost.JsonSettings));
            }
            if (band != null) band.Dispose();
            return 0;
        }

        /// <summary>
        /// Builds a stand-in application from a drawing: {"name", "unit", "page": {"width",
        /// "height"}, "shapes": [{"rectangle": [left, top, right, bottom]} or {"polyline": [[x, y],
        /// ...], "closed"}, each with "selected"]}, in the document's units. A polyline point of six
        /// numbers, [x1, y1, x2, y2, x, y], is a curved segment through two control points.
        /// </summary>
        public static Application LoadDrawing(string json)
        {
            JObject drawing = JObject.Parse(json);
            var document = new Document((string)drawing["name"], (int?)drawing["unit"] ?? 3,
                (double)drawing["page"]["width"], (double)drawing["page"]["height"]);
            var app = new Application(document);
            Layer layer = app.ActiveLayer;
            foreach (JObject item in (JArray)drawing["shapes"] ?? new JArray())
            {
                Shape shape;
                JArray rectangle = item["rectangle"] as JArray;
                if (rectangle != null)
                {
                    shape = layer.CreateRectangle((double)rectangle[0], (double)rectangle[1], (double)rectangle[2], (double)rectangle[3]);
                }
                else
                {
                    JArray points = (JArray)item["polyline"];
                    Curve curve = app.CreateCurve(document);
                    SubPath path = curve.CreateSubPath((double)points[0][0], (double)points[0][1]);
                    for (int i = 1; i < points.Count; i++)
                    {
                        JArray p = (JArray)points[i];
                        if (p.Count == 6) path.AppendCurveSegment((double)p[0], (double)p[1], (double)p[2], (double)p[3], (double)p[4], (double)p[5]);
                        else path.AppendLineSegment((double)p[0], (double)p[1]);
                    }
                    path.Closed = (bool?)item["closed"] ?? false;
                    shape = layer.CreateCurve(curve);
                }
                shape.Selected = (bool?)item["selected"] ?? false;
            }
            return app;
        }
    }
}
