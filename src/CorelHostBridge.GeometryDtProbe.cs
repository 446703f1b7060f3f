/*
 * Writes a small rectangle, centered on the active document's page, as an HPGL job file plus a
 * two-line comma-separated info file into a fixed "dt" folder under the probe output root, then
 * returns the paths and command counts. Page bounds come from GetActivePageBox, and the
 * rectangle's millimetre size is converted to document units before RectToHpgl encodes it against
 * the page. Each call deletes and recreates the job folder, so earlier output is lost.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        public GeometryDtProbeResult WriteGeometryDtProbe()
        {
            dynamic doc = _app.ActiveDocument;
            if (doc == null)
            {
                throw new InvalidOperationException("No active document to write from.");
            }

            // If reading doc.Unit throws, this preset value is kept and passed to the conversion
            // helpers as is.
            int unit = 3;
            try
            {
                unit = (int)doc.Unit;
            }
            catch
            {
            }

            PageBox page = GetActivePageBox(doc, unit);

            // Visible geometry-only probe. Keep it small and away from existing corner marks.
            const double widthMm = 60.0;
            const double heightMm = 35.0;
            double width = ConvertMmToDocUnit(widthMm, unit);
            double height = ConvertMmToDocUnit(heightMm, unit);
            // Centers the probe on the page: with X = 0, Width = 200 and width = 60, left is 70
            // and right is 130.
            double left = page.X + (page.Width / 2.0) - (width / 2.0);
            double bottom = page.Y + (page.Height / 2.0) - (height / 2.0);
            double right = left + width;
            double top = bottom + height;

            string outputRoot = ResolveProbeOutputRoot();
            string jobId = "dt";
            string jobFolder = Path.Combine(outputRoot, jobId);
            if (Directory.Exists(jobFolder))
            {
                Directory.Delete(jobFolder, true);
            }
            Directory.CreateDirectory(jobFolder);

            string hpglPath = Path.Combine(jobFolder, jobId);
            string infoPath = Path.Combine(jobFolder, jobId + ".info");
            // The JS arguments take page height first and width second, so the axes are swapped,
            // each rounded to two decimals.
            double jsX = Math.Round(DocUnitToHpgl(page.Height, unit), 2);
            double jsY = Math.Round(DocUnitToHpgl(page.Width, unit), 2);

            string hpgl = string.Concat(
                "IN;IP0,0,1,1;JS" + FormatHpgl(jsX) + "," + FormatHpgl(jsY) + ";JD5,5;",
                RectToHpgl(page, unit, left, bottom, right, top),
                "JR0,1,1;JE;");
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(hpglPath, hpgl, new UTF8Encoding(false));

            string sourceLayer = SafeString(() => Path.GetFileNameWithoutExtension((string)doc.Name), "CorelGeometryProbe");
            string timestamp = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            // A header row followed by one data row; the SendTime field is left empty.
            string info = "Infomation,ReceiveTime,SendTime,Filename\r\n" +
                "0," + timestamp + ",," + sourceLayer + "\r\n";
            File.WriteAllText(infoPath, info, new UTF8Encoding(false));

            return new GeometryDtProbeResult
            {
                OutputRoot = outputRoot,
                JobId = jobId,
                HpglPath = hpglPath,
                InfoPath = infoPath,
                SourceLayer = "MIREVIK_GEOMETRY_SPIKE",
                JsX = jsX,
                JsY = jsY,
                CommandCount = hpgl.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Length,
                ContourCount = CountHpglCommand(hpgl, "PD"),
                Notes = "Probe writes fixed DT smoke output into CorelDRAW/PoC/DT_Probe/dt/."
            };
        }
    }
}
