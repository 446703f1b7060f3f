using System;
using System.Globalization;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        /// <summary>
        /// Builds a two-line label (short document name, then date/height/ID), rotates it 90
        /// degrees and aligns its right edge to right, placing its bottom heightMm + 5 mm above
        /// bottom; any failure is logged.
        /// </summary>
        private void DrawInfoBlock(dynamic layer, dynamic doc, int id, double heightMm, double right, double bottom, int docUnit)
        {
            double num = ConvertMmToDocUnit(heightMm + ExtraInsetMm, docUnit);
            // Leading is half the height in points, never below 6; the font size is 78% of that,
            // never below 5.
            double num2 = Math.Max(6.0, MmToPoints(heightMm) / 2.0);
            double num3 = Math.Max(5.0, num2 * 0.78);
            string text = FormatHeight(heightMm);
            string value = "ID: " + id.ToString(CultureInfo.InvariantCulture);
            string value2 = ShortName(SafeString(() => (string)doc.Name, "CorelDRAW"));
            string text2 = DateString();
            string text3 = text2 + "/" + text + "/" + value;
            string text4 = value2 + "\r" + text3;
            dynamic text5 = null;
            try
            {
                text5 = layer.CreateArtisticText(0, 0, text4);
                try
                {
                    text5.Name = "Text";
                }
                catch
                {
                }
                TryApplyTextFont(text5, "Calibri");
                TryApplyTextSize(text5, num3);
                TryApplyTextLeading(text5, num2);
                TryApplyTextFill(text5, CreateRgbColor(165, 165, 165));
                // Offsets assume one separator char each: "\r" after the name and "/" after the
                // date and height.
                int num4 = value2.Length + 1 + text2.Length + 1;
                // Range example: name "A", date of 10 chars and height "50" give 12..14 for height
                // and 15..end for the ID.
                int num5 = num4 + text.Length + 1;
                TryApplyTextFillRange(text5, num4, num4 + text.Length, CreateRgbColor(139, 0, 0));
                TryApplyTextFillRange(text5, num5, text4.Length, CreateCmykColor(100, 80, 0, 0));
                try
                {
                    // The box is read after rotation, so the offset uses the rotated bounds.
                    text5.Rotate(90);
                }
                catch
                {
                }
                ShapeBox shapeBox = GetShapeBox(text5);
                TryMoveShapeBy(text5, right - shapeBox.Right, bottom + num - shapeBox.Bottom);
            }
            catch (Exception ex)
            {
                PanelLauncherLog.Warn("DrawInfoBlock: " + ex.Message);
            }
        }

        private void DrawLPath(dynamic layer, double x1, double y1, double x2, double y2, double x3, double y3, double width, dynamic color)
        {
            DrawLine(layer, x1, y1, x2, y2, width, color);
            DrawLine(layer, x2, y2, x3, y3, width, color);
        }
    }
}
