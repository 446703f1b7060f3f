/*
 * Turns the active document's cut contours into a numbered plotter job. The request is validated,
 * contours are gathered from the FC layers, and an id is reserved from the stored settings.
 * Register marks, barcodes, axis flags and an info block are then drawn onto dedicated layers. The
 * contours are emitted as an HPGL-style command string, which is written with an .info file into a
 * staging folder and moved into the DT folder under the id's name. Settings are saved only after
 * that move succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Mirevik.Corel.PanelLauncher
{
    /// <summary>
    /// Corel-specific implementation of IHostBridge.
    /// </summary>
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        public DesignerGenerateResult GenerateDesigner(DesignerGenerateRequest request)
        {
            // A null request is treated as an empty one, so every field falls back to its parser's
            // default.
            if (request == null) request = new DesignerGenerateRequest();

            dynamic doc = _app.ActiveDocument;
            if (doc == null) throw new InvalidOperationException("NO_DOCUMENT");

            // The range message is passed to ParseMm as well, so unparsable input and out-of-range
            // input report the same text.
            double heightMm = ParseMm(request.Height, "[HEIGHT_RANGE] Высота штриха: 4–40 мм");
            double thickMm = ParseMm(request.Thickness, "[HEIGHT_RANGE] Толщина: 0.3–2 мм");
            if (heightMm < 4 || heightMm > 40) throw new InvalidOperationException("[HEIGHT_RANGE] Высота штриха: 4–40 мм");
            if (thickMm < 0.3 || thickMm > 2) throw new InvalidOperationException("[HEIGHT_RANGE] Толщина: 0.3–2 мм");

            int rangeStart = ParseRangeStart(request.RangeStart);
            int rangeEnd = ParseRangeEnd(request.RangeEnd, rangeStart);
            int markShape = ParseIntOrDefault(request.MarkShape, 1);
            // Unlike height and thickness, an unknown mark shape is not rejected and silently
            // becomes 1.
            if (markShape != 1 && markShape != 2 && markShape != 3) markShape = 1;
            string dtPath = TrimOrDefault(request.DtPath, DefaultDtPath);
            if (!Directory.Exists(dtPath)) throw new InvalidOperationException("Папка DT не найдена: " + dtPath);
            // A blank tolerance becomes 0.1 mm, and the value must then be strictly positive.
            double curveToleranceMm = ParseMm(
                TrimOrDefault(request.CurveToleranceMm, "0.1"),
                "[HEIGHT_RANGE] Точность кривых: минимум 0.000001 мм");
            if (curveToleranceMm <= 0) throw new InvalidOperationException("[HEIGHT_RANGE] Точность кривых: минимум 0.000001 мм");

            dynamic fcLayers = CollectFcLayers(doc);
            if (fcLayers.Count <= 0) throw new InvalidOperationException("[NO_FC_LAYER] Не найден слой FC");

            var cutShapes = new List<object>();
            for (int i = 0; i < fcLayers.Count; i++)
            {
                CollectMirevikCutShapes(SafeDynamic(() => fcLayers[i].Shapes), cutShapes, 0);
            }
            // Checking for contours here, before ReserveId, means a document with nothing to cut
            // consumes no id.
            if (cutShapes.Count <= 0) throw new InvalidOperationException("[NO_MIREVIK_CUT_PATHS] Нет контуров для резки со spot mirevik");

            string settingsPath = SettingsFilePath();
            var settings = LoadSettingsIni(settingsPath);
            int id = ReserveId(settings, rangeStart, rangeEnd, dtPath);

            int pageUnit = 3;
            // If the document's unit cannot be read, pageUnit keeps its initial value of 3.
            try { pageUnit = (int)doc.Unit; } catch { }

            // The local conversion is a fallback that the host's ConvertUnits overrides when it
            // succeeds. For height 10 mm and thickness 0.6 mm the gap is 10 + 0.6·2/3 = 10.4 mm
            // before conversion.
            double gap = ConvertMmToDocUnit(heightMm + thickMm * 2d / 3d, pageUnit);
            try { gap = (double)_app.ConvertUnits(heightMm + thickMm * 2d / 3d, 3, pageUnit); } catch { }

            // The page is expanded before its box is read, so every mark below is placed against
            // the enlarged bounds.
            TryExpandActivePage(doc, gap);

            PageBox bounds = GetActivePageBox(doc, pageUnit);
            double left = bounds.X;
            double bottom = bounds.Y;
            double right = bounds.X + bounds.Width;
            double top = bounds.Y + bounds.Height;

            dynamic markLayer = GetOrCreateLayer(doc, "FC RegisterMark");
            if (markLayer == null) throw new InvalidOperationException("REGISTER_MARK_LAYER_CREATE_FAILED");
            // Clearing the layer keeps repeated runs from stacking old marks under new ones.
            ClearLayer(markLayer);

            // Nothing is drawn unless the spot colour was applied, so a failure leaves the mark
            // layer empty.
            SpotColorProbe markSpot = ProbeNamedSpotColor(doc, "MimakiFCRM", 100, 100, 100, 100);
            if (!markSpot.Applied)
                throw new InvalidOperationException("SPOT_COLOR_FAILED: " + markSpot.Detail);

            DrawCornerMarks(markLayer, left, top, right, bottom, heightMm, thickMm, markShape, pageUnit, markSpot.Color);

            BarcodeLayers layers = PrepareBarcodeLayers(doc);
            DrawBarcodes(layers, id, left, top, right, bottom, heightMm, thickMm, pageUnit);
            DrawAxisFlags(layers, left, top, right, bottom, heightMm, thickMm, pageUnit);
            DrawInfoBlock(layers.Root, doc, id, heightMm, right, bottom, pageUnit);

            // Runs after every drawing call, so the groups it finalizes hold all barcode, flag and
            // info shapes.
            FinalizeBarcodeGroups(layers);

            // The page height feeds jsX and the width feeds jsY, each rounded to two decimals in
            // HPGL units.
            double jsX = Math.Round(DocUnitToHpgl(bounds.Height, pageUnit), 2);
            double jsY = Math.Round(DocUnitToHpgl(bounds.Width, pageUnit), 2);
            var hp = new StringBuilder();
            hp.Append("IN;");
            hp.Append("IP0,0,1,1;");
            hp.Append("JS").Append(FormatHpgl(jsX)).Append(",").Append(FormatHpgl(jsY)).Append(";");
            hp.Append("JD5,5;");

            for (int i = 0; i < cutShapes.Count; i++)
                AppendShapeToHpgl(hp, bounds, pageUnit, cutShapes[i], 0, ConvertMmToDocUnit(curveToleranceMm, pageUnit));

            hp.Append("JR0,1,1;");
            hp.Append("JE;");
            string hpglText = hp.ToString();

            // A random hidden parent folder keeps concurrent runs from sharing a staging path
            // inside dtPath.
            string parentName = ".mirevik_staging_" + Guid.NewGuid().ToString("N");
            string parentDir = Path.Combine(dtPath, parentName);
            string stagedDir = Path.Combine(parentDir, id.ToString(CultureInfo.InvariantCulture));
            string finalDir = Path.Combine(dtPath, id.ToString(CultureInfo.InvariantCulture));
            string finalHpglPath = Path.Combine(finalDir, id.ToString(CultureInfo.InvariantCulture));
            string finalInfoPath = Path.Combine(finalDir, id.ToString(CultureInfo.InvariantCulture) + ".info");

            try
            {
                Directory.CreateDirectory(stagedDir);
                string stagedHpglPath = Path.Combine(stagedDir, id.ToString(CultureInfo.InvariantCulture));
                string stagedInfoPath = Path.Combine(stagedDir, id.ToString(CultureInfo.InvariantCulture) + ".info");

                // Both files are written as UTF-8 without a byte-order mark.
                File.WriteAllText(stagedHpglPath, hpglText, new UTF8Encoding(false));
                string docName = SafeString(() => Path.GetFileNameWithoutExtension((string)doc.Name), "CorelDRAW");
                string now = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                // One header row and one data row, with the SendTime column left empty.
                string infoBody = "Infomation,ReceiveTime,SendTime,Filename\r\n" +
                                  "0," + now + ",," + docName;
                File.WriteAllText(stagedInfoPath, infoBody, new UTF8Encoding(false));

                // A missing or zero-length file aborts the commit before anything reaches
                // finalDir.
                if (!File.Exists(stagedHpglPath) || new FileInfo(stagedHpglPath).Length <= 0 ||
                    !File.Exists(stagedInfoPath) || new FileInfo(stagedInfoPath).Length <= 0)
                    throw new InvalidOperationException("STAGING_FAILED");
                // An existing folder for this id is treated as an exhausted range, and the staged
                // files are discarded.
                if (Directory.Exists(finalDir)) throw new InvalidOperationException("[RANGE_EXCEEDED] Диапазон исчерпан");

                // The move is the commit: the id folder appears in dtPath with both files already
                // in place.
                Directory.Move(stagedDir, finalDir);
            }
            catch
            {
                // On failure the whole staging parent is removed before rethrowing. After success
                // the finally block removes it too, since the staged folder has already been moved
                // out.
                TryDeleteDirectory(parentDir);
                throw;
            }
            finally
            {
                TryDeleteDirectory(parentDir);
            }

            // These settings are reached only when the move succeeded, so lastId and the
            // remembered parameters always describe a job that exists.
            settings["rangeStart"] = rangeStart.ToString(CultureInfo.InvariantCulture);
            settings["rangeEnd"] = rangeEnd.ToString(CultureInfo.InvariantCulture);
            settings["dtPath"] = dtPath;
            settings["heightMm"] = heightMm.ToString(CultureInfo.InvariantCulture);
            settings["thickMm"] = thickMm.ToString(CultureInfo.InvariantCulture);
            settings["curveToleranceMm"] = curveToleranceMm.ToString(CultureInfo.InvariantCulture);
            settings["markShape"] = markShape.ToString(CultureInfo.InvariantCulture);
            settings["lastId"] = id.ToString(CultureInfo.InvariantCulture);
            SaveSettingsIni(settingsPath, settings);

            // CommandCount is the number of non-empty semicolon-separated segments. ContourCount
            // is whatever CountHpglCommand reports for "PD".
            return new DesignerGenerateResult
            {
                Id = id,
                HpglPath = finalHpglPath,
                InfoPath = finalInfoPath,
                SourceLayer = "FC",
                JsX = jsX,
                JsY = jsY,
                CommandCount = hpglText.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Length,
                ContourCount = CountHpglCommand(hpglText, "PD"),
                Notes = "Designer generation follows Illustrator barcode/mark payload and writes DT through staging."
            };
        }
    }
}
