/*
 * Draws a rotated grey text label on a CorelDRAW layer with the document's short name and a
 * date/height/ID line, then moves it so its right edge meets the given right position and its
 * bottom sits an inset above the given bottom. Any failure is logged as a warning, not thrown. A
 * helper draws an L shape from two lines.
 */
using System;
using System.Globalization;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private void DrawInfoBlock(dynamic layer, dynamic doc, int id, double heightMm, double right, double bottom, int docUnit)
        {
            double bottomOffset = ConvertMmToDocUnit(heightMm + ExtraInsetMm, docUnit);
            // Leading is half the height in points, at least 6; font size is 78% of leading, at
            // least 5. If MmToPoints gives 20, leading is 10 and size 7.8.
            double leading = Math.Max(6.0, MmToPoints(heightMm) / 2.0);
            double fontSize = Math.Max(5.0, leading * 0.78);
            string heightText = FormatHeight(heightMm);
            string idText = "ID: " + id.ToString(CultureInfo.InvariantCulture);
            string shortName = ShortName(SafeString(() => (string)doc.Name, "CorelDRAW"));
            string dateText = DateString();
            string infoLine = dateText + "/" + heightText + "/" + idText;
            string labelText = shortName + "\r" + infoLine;
            dynamic label = null;
            try
            {
                label = layer.CreateArtisticText(0, 0, labelText);
                try
                {
                    label.Name = "Text";
                }
                catch
                {
                }
                TryApplyTextFont(label, "Calibri");
                TryApplyTextSize(label, fontSize);
                TryApplyTextLeading(label, leading);
                TryApplyTextFill(label, CreateRgbColor(165, 165, 165));
                // Offsets count each "\r" and "/" as one character. With name "Ab" and date
                // "01.02", heightStart is 2+1+5+1 = 9.
                int heightStart = shortName.Length + 1 + dateText.Length + 1;
                int idStart = heightStart + heightText.Length + 1;
                TryApplyTextFillRange(label, heightStart, heightStart + heightText.Length, CreateRgbColor(139, 0, 0));
                TryApplyTextFillRange(label, idStart, labelText.Length, CreateCmykColor(100, 80, 0, 0));
                try
                {
                    label.Rotate(90);
                }
                catch
                {
                }
                // Measured after rotation, so alignment uses the rotated box.
                ShapeBox shapeBox = GetShapeBox(label);
                TryMoveShapeBy(label, right - shapeBox.Right, bottom + bottomOffset - shapeBox.Bottom);
            }
            catch (Exception ex)
            {
                PanelLauncherLog.Warn("DrawInfoBlock: " + ex.Message);
            }
        }

        /// <summary>
        /// The two segments share the corner (x2, y2).
        /// </summary>
        private void DrawLPath(dynamic layer, double x1, double y1, double x2, double y2, double x3, double y3, double width, dynamic color)
        {
            DrawLine(layer, x1, y1, x2, y2, width, color);
            DrawLine(layer, x2, y2, x3, y3, width, color);
        }
    }
}
