using System;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        /// <summary>
        /// Returns the position and size of the active page in document units.
        /// </summary>
        private static PageBox GetActivePageBox(dynamic doc, int docUnit)
        {
            // Defaults are 297 x 210 mm at the origin. The size defaults, set last, stand if both
            // the page and the document reads fail.
            double pageX = 0.0;
            double pageY = 0.0;
            double pageWidth = 0.0;
            double pageHeight = 0.0;

            try
            {
                dynamic page = doc.ActivePage;
                if (page != null)
                {
                    // Each property is read on its own, so one failing read keeps the values
                    // already read and the defaults for the rest.
                    try { pageX = (double)page.PositionX; } catch { }
                    try { pageY = (double)page.PositionY; } catch { }
                    try { pageWidth = (double)page.SizeWidth; } catch { }
                    try { pageHeight = (double)page.SizeHeight; } catch { }
                }
            }
            catch
            {
            }

            // Fallback: read the size from the document when the page gave none.
            try { if (pageWidth  <= 0) pageWidth  = (double)doc.PageWidth;  } catch { }
            // Only a zero or negative size is replaced, and the position is never refilled. A page
            // reporting 0 width therefore still gets the document width.
            try { if (pageHeight <= 0) pageHeight = (double)doc.PageHeight; } catch { }
            if (pageWidth <= 0) pageWidth = ConvertMmToDocUnit(297.0, docUnit);
            if (pageHeight <= 0) pageHeight = ConvertMmToDocUnit(210.0, docUnit);

            return new PageBox { X = pageX, Y = pageY, Width = pageWidth, Height = pageHeight };
        }

        /// <summary>
        /// Applies the accent color (#RRGGBB) to the shape as a uniform fill.
        /// Invalid values are ignored; failures are logged.
        /// </summary>
        private void TryApplyAccentFill(dynamic shape, string accentHex)
        {
            if (string.IsNullOrEmpty(accentHex)) return;
            // Only the exact "#RRGGBB" form is accepted. Non-hex digits pass this check but throw
            // in Convert.ToByte and are logged below.
            if (accentHex.Length != 7 || accentHex[0] != '#') return;

            try
            {
                byte r = Convert.ToByte(accentHex.Substring(1, 2), 16);
                byte g = Convert.ToByte(accentHex.Substring(3, 2), 16);
                byte b = Convert.ToByte(accentHex.Substring(5, 2), 16);

                // Build the RGB color via CreateRGBColor and apply it as a uniform fill.
                dynamic newColor = _app.CreateRGBColor(r, g, b);
                shape.Fill.ApplyUniformFill(newColor);
            }
            catch (Exception ex)
            {
                // Failures never propagate to the caller. If a byte parse or the color creation
                // fails, the shape keeps its fill.
                PanelLauncherLog.Warn("TryApplyAccentFill: " + ex.Message);
            }
        }

        /// <summary>
        /// The codes are CorelDRAW's cdrUnit values; unknown unit codes return the value unchanged.
        /// Every case must stay the inverse of the same case in DocUnitToMm.
        /// </summary>
        private static double ConvertMmToDocUnit(double mm, int cdrUnit)
        {
            switch (cdrUnit)
            {
                case 0:  return mm * 1e4;
                case 1:  return mm / 25.4;
                case 2:  return mm / 304.8;
                case 3:  return mm;
                case 4:  return mm / 10.0;
                case 5:  return mm * 3.7795275591;
                case 6:  return mm / 1609344.0;
                case 7:  return mm / 1000.0;
                case 8:  return mm / 1e6;
                case 9:  return mm * 2.6595744681;
                case 10: return mm * 0.5511811024;
                case 11: return mm / 914.4;
                case 12: return mm * 0.23622047244;
                case 13: return mm * 0.21176471;
                case 14: return mm * 2.83464566929;
                default: return mm;
            }
        }

        private static double DocUnitToHpgl(double value, int cdrUnit)
        {
            // Converts through millimetres: 25.4 mm gives exactly HpglUnitsPerInch.
            return DocUnitToMm(value, cdrUnit) * HpglUnitsPerInch / 25.4;
        }

        private static double MmToPoints(double value)
        {
            // 25.4 mm gives 72 points.
            return value * 72.0 / 25.4;
        }

        /// <summary>
        /// When adding or changing a case, edit both converters so a round trip returns the input.
        /// </summary>
        private static double DocUnitToMm(double value, int cdrUnit)
        {
            switch (cdrUnit)
            {
                case 0:  return value / 1e4;
                case 1:  return value * 25.4;
                case 2:  return value * 304.8;
                case 3:  return value;
                case 4:  return value * 10.0;
                case 5:  return value / 3.7795275591;
                case 6:  return value * 1609344.0;
                case 7:  return value * 1000.0;
                case 8:  return value * 1e6;
                case 9:  return value / 2.6595744681;
                case 10: return value / 0.5511811024;
                case 11: return value * 914.4;
                case 12: return value / 0.23622047244;
                case 13: return value / 0.21176471;
                case 14: return value / 2.83464566929;
                default: return value;
            }
        }
    }
}
