/*
 * Draws a 50 by 20 millimetre rectangle centred on the active page of the active layer, places
 * artistic text inside it and returns the shape names, size and unit. Sizes are converted into the
 * document's unit before any coordinates are computed, and the accent fill is applied after both
 * shapes exist.
 */
using System;

namespace Mirevik.Corel.PanelLauncher
{
    /// <summary>
    /// Implementation of IHostBridge for Corel VGCore.Application, using late binding.
    /// </summary>
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        public HelloShapesResult CreateHelloShapes(string text, string accentHex)
        {
            dynamic doc = _app.ActiveDocument;
            if (doc == null)
            {
                throw new InvalidOperationException("No active document to write into.");
            }
            dynamic layer = _app.ActiveLayer;
            if (layer == null)
            {
                throw new InvalidOperationException("Active document has no active layer.");
            }

            int unit = 3; // VGCore.cdrMillimeter
            // If reading the unit throws, unit stays 3, so the later host conversion from unit 3
            // to unit 3 leaves the millimetre values unchanged.
            try { unit = (int)doc.Unit; } catch { /* default to mm */ }

            // Convert 50 mm / 20 mm into doc units.
            double widthMm = 50.0;
            double heightMm = 20.0;
            double widthDoc = ConvertMmToDocUnit(widthMm, unit);
            double heightDoc = ConvertMmToDocUnit(heightMm, unit);

            // Page box
            PageBox page = GetActivePageBox(doc, unit);

            // Prefer the host's own unit conversion when it is available.
            try
            {
                // If either call throws, that dimension keeps the value from ConvertMmToDocUnit.
                widthDoc = (double)_app.ConvertUnits(widthMm, 3, unit);
                heightDoc = (double)_app.ConvertUnits(heightMm, 3, unit);
            }
            catch { }

            double centerX = page.X + page.Width / 2.0;
            double centerY = page.Y + page.Height / 2.0;

            // With page X 0 and width 210 in millimetres, centerX is 105, so left is 80 and right
            // is 130.
            double left = centerX - widthDoc / 2.0;
            double bottom = centerY - heightDoc / 2.0;
            double right = left + widthDoc;
            double top = bottom + heightDoc;

            // Rectangle
            dynamic rect = layer.CreateRectangle(left, top, right, bottom);

            // Artistic text
            string safeText = string.IsNullOrEmpty(text) ? "Hello from MIREVIK" : text;
            // The text sits at the vertical centre, indented 5% of the width from the left edge,
            // which is 2.5 mm for a 50 mm box.
            dynamic txt = layer.CreateArtisticText(left + widthDoc * 0.05, centerY, safeText);

            TryApplyAccentFill(rect, accentHex);

            // The two name strings come from SafeString with "rect" and "text" as fallbacks.
            return new HelloShapesResult
            {
                RectName = SafeString(() => (string)rect.Name, "rect"),
                TextName = SafeString(() => (string)txt.Name, "text"),
                RectWidth = widthDoc,
                RectHeight = heightDoc,
                DocUnit = FormatUnit(unit)
            };
        }
    }
}
