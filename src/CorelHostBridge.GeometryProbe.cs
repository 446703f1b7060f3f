/*
 * Draws a small set of test shapes into the active CorelDRAW document and reports where they
 * landed. It reads the document unit, measures the active page and gets or creates a fixed-name
 * layer. It then places a frame centred on the page, tries to give it the accent fill, adds a
 * square marker at the page's top-left corner and puts a text label below the frame. Millimetre
 * sizes are converted to the document unit. The result records the object names, the page and
 * frame bounds in document units, and the page size in HPGL units.
 */
using System;
using System.Globalization;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        public GeometryProbeResult RunGeometryProbe(string label, string accentHex)
        {
            dynamic doc = _app.ActiveDocument;

            if (doc == null)
            {
                throw new InvalidOperationException("No active document to write into.");
            }

            // Falls back to 3 if reading doc.Unit throws, so the probe still runs.
            int unit = 3;

            try
            {
                unit = (int)doc.Unit;
            }
            catch
            {
            }

            PageBox page = GetActivePageBox(doc, unit);
            dynamic layer = GetOrCreateLayer(doc, "MIREVIK_GEOMETRY_SPIKE");

            if (layer == null)
            {
                throw new InvalidOperationException("Could not resolve a writable CorelDRAW layer.");
            }

            double frameWidth = ConvertMmToDocUnit(60, unit);
            double frameHeight = ConvertMmToDocUnit(35, unit);
            double markSize = ConvertMmToDocUnit(8, unit);

            try
            {
                // Host conversion replaces the local values only where it succeeds; a throw
                // partway leaves the later sizes with their local conversion.
                frameWidth = (double)_app.ConvertUnits(60d, 3, unit);
                frameHeight = (double)_app.ConvertUnits(35d, 3, unit);
                markSize = (double)_app.ConvertUnits(8d, 3, unit);
            }
            catch
            {
            }

            // Centres the frame, e.g. page X 0 and width 210 with frame width 60 gives frameX 75
            // and right 135.
            double frameX = page.X + page.Width / 2 - frameWidth / 2;
            double frameY = page.Y + page.Height / 2 - frameHeight / 2;
            double right = frameX + frameWidth;
            double top = frameY + frameHeight;
            // Names carry a local-time suffix in HHmmss, so two runs in the same second produce
            // duplicate names.
            string stamp = DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture);
            string safeLabel = string.IsNullOrEmpty(label) ? "MIREVIK geometry spike" : label;

            // The arguments are left, top, right, bottom, so top comes before frameY.
            dynamic rect = layer.CreateRectangle(frameX, top, right, frameY);
            try { rect.Name = "MIREVIK_GEOM_RECT_" + stamp; } catch { }
            TryApplyAccentFill(rect, accentHex);

            // A markSize square hanging down from the page's top-left corner.
            dynamic marker = layer.CreateRectangle(page.X, page.Y + page.Height, page.X + markSize, page.Y + page.Height - markSize);
            try { marker.Name = "MIREVIK_GEOM_PAGE_MARK_" + stamp; } catch { }

            // The label sits markSize below the frame's bottom edge.
            dynamic text = layer.CreateArtisticText(frameX, frameY - markSize, safeLabel);
            try { text.Name = "MIREVIK_GEOM_TEXT_" + stamp; } catch { }

            // The height-derived value goes to HpglFrameX and the width-derived one to HpglFrameY,
            // as the Notes text states; both are rounded to two decimals.
            double hpglFrameHeight = Math.Round(DocUnitToHpgl(page.Height, unit), 2);
            double hpglFrameWidth = Math.Round(DocUnitToHpgl(page.Width, unit), 2);

            return new GeometryProbeResult
            {
                LayerName = SafeString(() => (string)layer.Name, "MIREVIK_GEOMETRY_SPIKE"),
                RectName = SafeString(() => (string)rect.Name, "rect"),
                MarkName = SafeString(() => (string)marker.Name, "mark"),
                TextName = SafeString(() => (string)text.Name, "text"),
                DocUnit = FormatUnit(unit),
                PageX = page.X,
                PageY = page.Y,
                PageWidth = page.Width,
                PageHeight = page.Height,
                RectLeft = frameX,
                RectBottom = frameY,
                RectRight = right,
                RectTop = top,
                HpglFrameX = hpglFrameHeight,
                HpglFrameY = hpglFrameWidth,
                Notes = "JS candidate follows Illustrator frame convention: X=pageHeight, Y=pageWidth in HPGL units."
            };
        }
    }
}
