/*
 * Exports the current selection of the active CorelDRAW document as an HPGL-style command file
 * plus a small CSV info file, both in a fixed "dt" folder under the probe output root. It checks
 * for a document and a non-empty selection, then writes a header sized from the active page, each
 * selected shape through AppendShapeToHpgl, and a closing trailer. The result reports the file
 * paths, the page-derived JS values and command counts.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Mirevik.Corel.PanelLauncher;

internal sealed partial class CorelHostBridge : IHostBridge
{
    public GeometryDtProbeResult WriteSelectionDtProbe()
    {
        dynamic doc = _app.ActiveDocument;
        if (doc == null)
        {
            throw new InvalidOperationException("NO_DOCUMENT");
        }

        dynamic shapeRange = GetSelectionRange(doc);
        if (shapeRange == null)
        {
            throw new InvalidOperationException("NO_SELECTION");
        }

        int count = 0;
        // If reading Count throws, count stays 0 and the call fails with NO_SELECTION, as for an
        // empty selection.
        try
        {
            count = (int)shapeRange.Count;
        }
        catch
        {
            count = 0;
        }
        if (count <= 0)
        {
            throw new InvalidOperationException("NO_SELECTION");
        }

        // The value 3 is kept whenever reading doc.Unit throws.
        int unit = 3;
        try
        {
            unit = (int)doc.Unit;
        }
        catch
        {
        }

        PageBox pageBox = GetActivePageBox(doc, unit);
        string outputRoot = ResolveProbeOutputRoot();
        string jobId = "dt";
        string rootDir = Path.Combine(outputRoot, jobId);
        // The folder is wiped on each run, so only the latest probe's files remain.
        if (Directory.Exists(rootDir))
        {
            Directory.Delete(rootDir, recursive: true);
        }
        Directory.CreateDirectory(rootDir);

        string hpglPath = Path.Combine(rootDir, jobId);
        string infoPath = Path.Combine(rootDir, jobId + ".info");
        // The JS X value comes from the page height and Y from the width, each converted and
        // rounded to two decimals.
        double jsX = Math.Round(DocUnitToHpgl(pageBox.Height, unit), 2);
        double jsY = Math.Round(DocUnitToHpgl(pageBox.Width, unit), 2);

        StringBuilder hpgl = new StringBuilder();
        hpgl.Append("IN;");
        hpgl.Append("IP0,0,1,1;");
        hpgl.Append("JS").Append(FormatHpgl(jsX)).Append(",").Append(FormatHpgl(jsY)).Append(";");
        hpgl.Append("JD5,5;");

        // Shape ranges are indexed from 1, so the loop runs from 1 through count inclusive; each
        // shape starts at depth 0.
        for (int i = 1; i <= count; i++)
        {
            dynamic shape = shapeRange[i];
            AppendShapeToHpgl(hpgl, pageBox, unit, shape, 0);
        }

        hpgl.Append("JR0,1,1;");
        hpgl.Append("JE;");
        string hpglText = hpgl.ToString();
        File.WriteAllText(hpglPath, hpglText, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        string docName = SafeString(() => Path.GetFileNameWithoutExtension((string)doc.Name), "CorelSelectionProbe");
        string now = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
        // ReceiveTime gets the current local time and SendTime is left empty.
        string info = "Infomation,ReceiveTime,SendTime,Filename\r\n0," + now + ",," + docName + "\r\n";
        File.WriteAllText(infoPath, info, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        return new GeometryDtProbeResult
        {
            OutputRoot = outputRoot,
            JobId = jobId,
            HpglPath = hpglPath,
            InfoPath = infoPath,
            SourceLayer = "selection",
            JsX = jsX,
            JsY = jsY,
            CommandCount = hpglText.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Length,
            ContourCount = CountHpglCommand(hpglText, "PD"),
            Notes = "Selection probe writes selected CorelDRAW shapes recursively; curves use DisplayCurve/Curve.GetPolyline."
        };
    }
}
