/*
 * Exports every shape on the latest FC layer of the active document as an HPGL job plus an info
 * file, both in a fixed "dt" folder under the probe output root. The method checks the document,
 * the layer and the shape count in turn, throwing an InvalidOperationException code when one
 * fails. It then writes the HPGL header, appends each shape through AppendShapeToHpgl and closes
 * the job. The result reports the file paths, the job size and command counts.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        public GeometryDtProbeResult WriteLatestFcLayerDtProbe()
        {
            dynamic doc = _app.ActiveDocument;
            if (doc == null) throw new InvalidOperationException("NO_DOCUMENT");

            dynamic fcLayer = FindLatestFcLayer(doc);
            if (fcLayer == null) throw new InvalidOperationException("NO_FC_LAYER");

            dynamic sourceShapes = SafeDynamic(() => fcLayer.Shapes);
            if (sourceShapes == null) throw new InvalidOperationException("FC_LAYER_HAS_NO_SHAPES");

            int sourceCount = 0;
            // A failing Count read is treated as zero, so it reaches the FC_LAYER_EMPTY error
            // below.
            try { sourceCount = (int)sourceShapes.Count; }
            catch { sourceCount = 0; }
            if (sourceCount <= 0) throw new InvalidOperationException("FC_LAYER_EMPTY");

            int unit = 3;
            // Unit stays 3 if reading doc.Unit throws, and the same unit feeds the page box and
            // the HPGL conversions.
            try { unit = (int)doc.Unit; } catch { }
            PageBox pb = GetActivePageBox(doc, unit);

            string outputRoot = ResolveProbeOutputRoot();
            const string jobId = "dt";
            string jobDir = Path.Combine(outputRoot, jobId);
            // Deleting the folder first means each run replaces the previous probe output instead
            // of mixing with it.
            if (Directory.Exists(jobDir)) Directory.Delete(jobDir, true);
            Directory.CreateDirectory(jobDir);

            string hpglPath = Path.Combine(jobDir, jobId);
            string infoPath = Path.Combine(jobDir, jobId + ".info");
            // JS takes its first value from the page height and its second from the page width,
            // each rounded to two decimals.
            double jsX = Math.Round(DocUnitToHpgl(pb.Height, unit), 2);
            double jsY = Math.Round(DocUnitToHpgl(pb.Width, unit), 2);

            var h = new StringBuilder();
            h.Append("IN;");
            h.Append("IP0,0,1,1;");
            h.Append("JS").Append(FormatHpgl(jsX)).Append(",").Append(FormatHpgl(jsY)).Append(";");
            h.Append("JD5,5;");

            // The shape collection is indexed from 1, so the loop runs from 1 to sourceCount
            // inclusive.
            for (int fcIndex = 1; fcIndex <= sourceCount; fcIndex++)
            {
                dynamic shape = sourceShapes[fcIndex];
                AppendShapeToHpgl(h, pb, unit, shape, 0);
            }

            h.Append("JR0,1,1;");
            h.Append("JE;");

            string hpgl = h.ToString();
            File.WriteAllText(hpglPath, hpgl, new UTF8Encoding(false));

            string sourceName = SafeString(() => Path.GetFileNameWithoutExtension((string)doc.Name), "CorelFcLayerProbe");
            string receivedAt = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            string infoText = "Infomation,ReceiveTime,SendTime,Filename\r\n" +
                              "0," + receivedAt + ",," + sourceName + "\r\n";
            File.WriteAllText(infoPath, infoText, new UTF8Encoding(false));

            // CommandCount counts the non-empty segments between semicolons, so the four header
            // commands and two closing commands alone give 6.
            return new GeometryDtProbeResult
            {
                OutputRoot = outputRoot,
                JobId = jobId,
                HpglPath = hpglPath,
                InfoPath = infoPath,
                SourceLayer = SafeString(() => (string)fcLayer.Name, "FC"),
                JsX = jsX,
                JsY = jsY,
                CommandCount = hpgl.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Length,
                ContourCount = CountHpglCommand(hpgl, "PD"),
                Notes = "FC layer probe writes the highest numbered Слой резки FC* layer into CorelDRAW/PoC/DT_Probe/dt/."
            };
        }
    }
}
