/*
 * Tests that load a JSON drawing through Program.LoadDrawing and run the document commands against
 * it. createFcLayerFromSelection moves the selected shapes onto a new cut layer. generateDesigner
 * then reads that layer, writes an HPGL job and an info file into a new DT folder, and draws
 * register marks and barcodes that enlarge the page. Other tests cover curve flattening, unit
 * independence, the diagnostic probes, and refusals before any folder is created.
 */
using System;
using System.IO;
using System.Linq;
using CorelDrawHost;
using Mirevik.Corel.PanelLauncher;
using Xunit;

public class DocumentJobTests
{
    /// <summary>
    /// Three shapes: a selected rectangle, a selected closed triangle, and an unselected rectangle.
    /// LicenseTests reuses this drawing.
    /// </summary>
    internal const string Drawing = @"{ ""name"": ""plate.cdr"", ""unit"": 3, ""page"": { ""width"": 210, ""height"": 148 },
        ""shapes"": [ { ""rectangle"": [30, 110, 90, 60], ""selected"": true },
                      { ""polyline"": [[120, 60], [170, 60], [145, 105]], ""closed"": true, ""selected"": true },
                      { ""rectangle"": [20, 40, 60, 20], ""selected"": false } ] }";

    /// <summary>
    /// Builds the generateDesigner payload. The range always starts at 1 and markShape is fixed at
    /// "1". dtPath defaults to the harness DT folder.
    /// </summary>
    private static object Generate(PanelHarness panel, string height = "10", string thickness = "0.5", string dtPath = null, string rangeEnd = "100", string curveToleranceMm = "0.1")
    {
        return new { height, thickness, dtPath = dtPath ?? panel.Dt, rangeStart = "1", rangeEnd, markShape = "1", curveToleranceMm };
    }

    /// <summary>
    /// Loads the drawing into a fresh harness, moves the selection to an FC layer, generates a job,
    /// and returns the HPGL text.
    /// </summary>
    private static string GenerateHpgl(string drawing, string curveToleranceMm = "0.1")
    {
        var panel = new PanelHarness(Program.LoadDrawing(drawing));
        panel.Ok<FcLayerProbeResult>("host.createFcLayerFromSelection");
        return File.ReadAllText(panel.Ok<DesignerGenerateResult>("host.generateDesigner", Generate(panel, curveToleranceMm: curveToleranceMm)).HpglPath);
    }

    /// <summary>
    /// Single throws if the page has no layer with that name or has more than one.
    /// </summary>
    private static Layer FindLayer(Application app, string name)
    {
        return app.ActiveDocument.ActivePage.Layers.Cast<Layer>().Single(l => l.Name == name);
    }

    [Fact]
    public void GetInfoReadsTheDocument()
    {
        HostInfo info = new PanelHarness(Program.LoadDrawing(Drawing)).Ok<HostInfo>("host.getInfo");
        Assert.Equal("CorelDRAW stand-in", info.AppName);
        Assert.Equal("plate.cdr", info.DocumentName);
        Assert.Equal("mm", info.Units);
        Assert.Equal(2, info.SelectionCount);
        Assert.Null(info.BridgeError);
    }

    [Fact]
    public void FcLayerTakesTheSelectionWithTheMirevikOutline()
    {
        Application app = Program.LoadDrawing(Drawing);
        var panel = new PanelHarness(app);

        FcLayerProbeResult first = panel.Ok<FcLayerProbeResult>("host.createFcLayerFromSelection");
        // The new cut layer is set not to print. Each shape on it loses its fill and gets an
        // outline with the "mirevik" spot colour.
        Assert.Equal("Слой резки FC1", first.LayerName);
        Assert.Equal(2, first.MovedCount);
        Layer fc1 = FindLayer(app, "Слой резки FC1");
        Assert.False(fc1.Printable);
        Assert.Equal(2, fc1.Shapes.Count);
        foreach (Shape shape in fc1.Shapes)
        {
            Assert.Null(shape.Fill.Color);
            Assert.Equal("mirevik", ((CorelDrawHost.Color)shape.Outline.Color).SpotColorName);
        }
        Assert.Equal(1, FindLayer(app, "Layer 1").Shapes.Count);

        // A second call does not reuse FC1: it creates the next numbered layer, FC2.
        Assert.Equal("Слой резки FC2", panel.Ok<FcLayerProbeResult>("host.createFcLayerFromSelection").LayerName);
    }

    [Fact]
    public void GenerateWritesTheJobAndDrawsMarksAndBarcodes()
    {
        Application app = Program.LoadDrawing(Drawing);
        var panel = new PanelHarness(app);
        panel.Ok<FcLayerProbeResult>("host.createFcLayerFromSelection");

        DesignerGenerateResult job = panel.Ok<DesignerGenerateResult>("host.generateDesigner", Generate(panel));
        Assert.Equal(1, job.Id);
        // The job goes in DT/id/id, the same layout PanelHarness.Job writes.
        Assert.Equal(Path.Combine(panel.Dt, "1", "1"), job.HpglPath);
        string hpgl = File.ReadAllText(job.HpglPath);
        Assert.StartsWith("IN;IP0,0,1,1;JS", hpgl);
        Assert.EndsWith("JR0,1,1;JE;", hpgl);
        // Splitting on "PD" gives three pieces, so there are two pen-down commands, one for each
        // contour on the FC layer.
        Assert.Equal(2, hpgl.Split(new[] { "PD" }, StringSplitOptions.None).Length - 1);
        // The info file contains the document name without its ".cdr" extension.
        Assert.Contains(",,plate", File.ReadAllText(job.InfoPath));

        // The last ID is saved to settings.ini under the application data folder. The second run
        // therefore gets ID 2.
        string settings = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mimaki_IDCut", "settings.ini"));
        Assert.Contains("lastId=1", settings);
        // The second run enlarges the page again. With height 10 and thickness 0.5, each side
        // grows by 10.333… mm; two sides over two runs give 210 + 41.333… ≈ 251.333 mm.
        Assert.Equal(2, panel.Ok<DesignerGenerateResult>("host.generateDesigner", Generate(panel)).Id);

        // Page grown by height + 2/3 thickness on each side, twice.
        Assert.Equal(210 + 4 * (10 + 0.5 * 2 / 3), app.ActiveDocument.ActivePage.SizeWidth, 6);
        // After the two runs the register-mark layer holds 8 shapes. The barcode layer holds the
        // text, four edge barcodes and two colour flags, in this order.
        Assert.Equal(8, FindLayer(app, "FC RegisterMark").Shapes.Count);
        var barcode = FindLayer(app, "BarCode").Shapes.Cast<Shape>().Select(s => s.Name).ToList();
        Assert.Equal(new[] { "Text", "BarCode_Top", "BarCode_Right", "BarCode_Bottom", "BarCode_Left", "Flag_Cyan", "Flag_Red" }, barcode);
    }

    [Fact]
    public void GenerateFlattensCurvesToTheRequestedTolerance()
    {
        // A closed path of two curved segments, the half-circles of a 40 mm circle.
        string circle = @"{ ""name"": ""disc.cdr"", ""unit"": 3, ""page"": { ""width"": 100, ""height"": 100 }, ""shapes"": [ { ""polyline"": [[30, 50],
            [30, 76.67, 70, 76.67, 70, 50], [70, 23.33, 30, 23.33, 30, 50]], ""closed"": true, ""selected"": true } ] }";
        // The comma count is used as a measure of output points. A 0.01 mm tolerance must give
        // more than four times the points of 1 mm.
        int coarse = GenerateHpgl(circle, "1").Split(',').Length;
        int fine = GenerateHpgl(circle, "0.01").Split(',').Length;
        Assert.True(fine > 4 * coarse, coarse + " points at 1 mm, " + fine + " at 0.01 mm");
    }

    [Fact]
    public void CentimetreDocumentCutsTheSameJobAsMillimetres()
    {
        // The same drawing with every coordinate divided by ten, in a document that reports "cm".
        string centimetres = @"{ ""name"": ""plate.cdr"", ""unit"": 4, ""page"": { ""width"": 21, ""height"": 14.8 },
            ""shapes"": [ { ""rectangle"": [3, 11, 9, 6], ""selected"": true },
                          { ""polyline"": [[12, 6], [17, 6], [14.5, 10.5]], ""closed"": true, ""selected"": true } ] }";
        Assert.Equal("cm", new PanelHarness(Program.LoadDrawing(centimetres)).Ok<HostInfo>("host.getInfo").Units);
        // The HPGL output is identical to the millimetre drawing's, so the output does not depend
        // on document units.
        Assert.Equal(GenerateHpgl(Drawing), GenerateHpgl(centimetres));
    }

    [Fact]
    public void ProbesRunWithDiagnosticsOn()
    {
        // The probe commands are registered only while this variable is set. The finally block
        // clears it so later tests, which run one at a time, see it off.
        Environment.SetEnvironmentVariable("MIREVIK_COREL_DIAGNOSTICS", "1");
        try
        {
            Application app = Program.LoadDrawing(Drawing);
            var panel = new PanelHarness(app);

            HelloShapesResult hello = panel.Ok<HelloShapesResult>("host.createHelloShapes", new { text = "Hi", accentHex = "#FF8000" });
            Assert.Equal(50, hello.RectWidth);
            GeometryProbeResult geometry = panel.Ok<GeometryProbeResult>("host.runGeometryProbe", new { label = "probe", accentHex = "#00FF00" });
            Assert.Equal(3, FindLayer(app, "MIREVIK_GEOMETRY_SPIKE").Shapes.Count);
            Assert.Equal(75, geometry.RectLeft);

            // The page probe finds 1 contour. The selection probe finds 2, one for each selected
            // shape.
            GeometryDtProbeResult page = panel.Ok<GeometryDtProbeResult>("host.writeGeometryDtProbe");
            Assert.Equal(1, page.ContourCount);
            GeometryDtProbeResult selection = panel.Ok<GeometryDtProbeResult>("host.writeSelectionDtProbe");
            Assert.Equal(2, selection.ContourCount);
            panel.Ok<FcLayerProbeResult>("host.createFcLayerFromSelection");
            // This probe reads the most recently created FC layer and writes a job that ends with
            // the default JR0,1,1.
            GeometryDtProbeResult fc = panel.Ok<GeometryDtProbeResult>("host.writeLatestFcLayerDtProbe");
            Assert.Equal("Слой резки FC1", fc.SourceLayer);
            Assert.Equal(2, fc.ContourCount);
            Assert.EndsWith("JR0,1,1;JE;", File.ReadAllText(fc.HpglPath));
        }
        finally
        {
            Environment.SetEnvironmentVariable("MIREVIK_COREL_DIAGNOSTICS", null);
        }
    }

    [Fact]
    public void DocumentJobsRefuseWhatTheyCannotDo()
    {
        // An application with no document is refused before the selection is checked.
        Assert.Equal("NO_DOCUMENT", new PanelHarness(new Application(null)).Fails("host.createFcLayerFromSelection"));

        // Every "true" in the drawing becomes "false", so no shape is selected.
        var unselected = new PanelHarness(Program.LoadDrawing(Drawing.Replace("true", "false")));
        Assert.Equal("NO_SELECTION", unselected.Fails("host.createFcLayerFromSelection"));
        Assert.StartsWith("[NO_FC_LAYER]", unselected.Fails("host.generateDesigner", Generate(unselected)));

        var panel = new PanelHarness(Program.LoadDrawing(Drawing));
        panel.Ok<FcLayerProbeResult>("host.createFcLayerFromSelection");
        // Height 41 is above the 4–40 mm limit. A thickness written with a decimal comma is
        // refused with the range message, not a parse error.
        Assert.Equal("[HEIGHT_RANGE] Высота штриха: 4–40 мм", panel.Fails("host.generateDesigner", Generate(panel, height: "41")));
        Assert.Equal("[HEIGHT_RANGE] Толщина: 0.3–2 мм", panel.Fails("host.generateDesigner", Generate(panel, thickness: "0,2")));
        Assert.StartsWith("Папка DT не найдена", panel.Fails("host.generateDesigner", Generate(panel, dtPath: Path.Combine(panel.Root, "missing"))));
        // Folder 1 exists and the range is 1–1, so no ID is free.
        Directory.CreateDirectory(Path.Combine(panel.Dt, "1"));
        Assert.StartsWith("[RANGE_EXCEEDED]", panel.Fails("host.generateDesigner", Generate(panel, rangeEnd: "1")));
        // None of the refused runs created a folder. Only the one made by the test remains.
        Assert.Single(Directory.GetDirectories(panel.Dt));
    }
}
