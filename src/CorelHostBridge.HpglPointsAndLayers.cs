/*
 * Converts host shapes into HPGL plotter text, and provides output folders, an action log and
 * layer lookup for the surrounding host work. GetShapeBox turns a shape into a normalized box. Its
 * edges can be passed to RectToHpgl, which builds a closed outline from four corners mapped by
 * HpglPoint and printed by FormatHpgl. The folder and log helpers share a base folder under the
 * user profile. Calls into the dynamic host objects are wrapped so that a failing read falls back
 * to a default instead of throwing.
 */
using System;
using System.Text;
using System.IO;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private static ShapeBox GetShapeBox(dynamic shape)
        {
            var left = 0.0;
            var right = 0.0;
            var bottom = 0.0;
            var top = 0.0;
            // Becomes false if any of the four edge reads throws, which sends the method to the
            // center-and-size fallback below.
            var usedBoundingBox = true;
            try { left = (double)shape.LeftX; } catch { usedBoundingBox = false; }
            try { right = (double)shape.RightX; } catch { usedBoundingBox = false; }
            try { top = (double)shape.TopY; } catch { usedBoundingBox = false; }
            try { bottom = (double)shape.BottomY; } catch { usedBoundingBox = false; }

            // The fallback also runs when the edges were read but span less than 0.0001 in either
            // direction. For example, PositionX 10 and SizeWidth 4 give left 8 and right 12. Any
            // field that fails to read stays 0.
            if (!usedBoundingBox || Math.Abs(right - left) < 0.0001 || Math.Abs(top - bottom) < 0.0001)
            {
                double centerX = 0.0;
                double centerY = 0.0;
                double width = 0.0;
                double height = 0.0;
                try { centerX = (double)shape.PositionX; } catch { }
                try { centerY = (double)shape.PositionY; } catch { }
                try { width = (double)shape.SizeWidth; } catch { }
                try { height = (double)shape.SizeHeight; } catch { }
                left = centerX - width / 2.0;
                right = centerX + width / 2.0;
                bottom = centerY - height / 2.0;
                top = centerY + height / 2.0;
            }

            // Swaps the edges so callers can rely on Left <= Right and Bottom <= Top, whatever
            // order the host reported.
            if (right < left)
            {
                var tmp = left;
                left = right;
                right = tmp;
            }

            if (top < bottom)
            {
                var tmp = bottom;
                bottom = top;
                top = tmp;
            }

            return new ShapeBox { Left = left, Bottom = bottom, Right = right, Top = top };
        }

        private static string RectToHpgl(PageBox page, int docUnit, double left, double bottom, double right, double top)
        {
            var point1 = HpglPoint(page, docUnit, left, bottom);
            var point2 = HpglPoint(page, docUnit, right, bottom);
            var point3 = HpglPoint(page, docUnit, right, top);
            var point4 = HpglPoint(page, docUnit, left, top);
            // Lifts the pen to the first corner, draws through the other three and back to the
            // first so the outline closes, then lifts the pen again.
            return "PU" + point1 + ";PD" + point2 + "," + point3 + "," + point4 + "," + point1 + ";PU;";
        }

        private static string HpglPoint(PageBox page, int docUnit, double x, double y)
        {
            // Axes are swapped: HPGL X comes from the offset of y above page.Y, and HPGL Y from
            // the distance of x to the page's right edge. For example, page X 0, Width 100 and x
            // 30 give 70 before unit conversion. Both values are rounded to two decimals.
            var hpglX = Math.Round(DocUnitToHpgl(y - page.Y, docUnit), 2);
            var hpglY = Math.Round(DocUnitToHpgl(page.X + page.Width - x, docUnit), 2);
            return FormatHpgl(hpglX) + "," + FormatHpgl(hpglY);
        }

        private static string FormatHpgl(double value)
        {
            // Invariant culture keeps a dot as the decimal separator, which matters because commas
            // separate the coordinates. The "0.##" format drops trailing zeros, so 12.50 prints as
            // 12.5 and 3.00 as 3.
            return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string ResolveProbeOutputRoot()
        {
            var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Переброска", "Master_panel_ID_Cut", "CorelDRAW", "PoC", "DT_Probe");
            // Only the parent folder is checked, and if it is missing the output goes under the
            // temp folder instead. WriteProjectActionLog creates that parent, so after any log
            // write the user-profile path is the one chosen.
            if (!Directory.Exists(Path.GetDirectoryName(baseDir)))
            {
                baseDir = Path.Combine(Path.GetTempPath(), "Mirevik", "CorelDRAW", "PoC", "DT_Probe");
            }
            Directory.CreateDirectory(baseDir);
            return baseDir;
        }

        internal static void WriteProjectActionLog(string action, string result)
        {
            try
            {
                var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Переброска", "Master_panel_ID_Cut", "CorelDRAW", "PoC");
                if (!Directory.Exists(baseDir))
                {
                    Directory.CreateDirectory(baseDir);
                }
                // A null action or result is written as "-" so every line keeps its three fields.
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " | " + (action ?? "-") + " | " + (result ?? "-") + Environment.NewLine;
                // Writes UTF-8 without a byte order mark. Any failure is swallowed, so logging
                // never breaks the calling action.
                File.AppendAllText(Path.Combine(baseDir, "corel_panel_actions.log"), line, new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        private static dynamic GetOrCreateLayer(dynamic doc, string name)
        {
            try
            {
                var page = doc.ActivePage;
                if (page != null)
                {
                    try
                    {
                        var layers = page.Layers;
                        foreach (var layer in layers)
                        {
                            try
                            {
                                // Names are compared case-insensitively, and a layer whose name
                                // cannot be read is skipped.
                                if (string.Equals((string)layer.Name, name, StringComparison.OrdinalIgnoreCase))
                                {
                                    return layer;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                    // Reached when no layer matched or the enumeration failed. If creating the
                    // layer on the page throws, the document-level steps below are tried.
                    try
                    {
                        return page.CreateLayer(name);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            // Also reached when there is no active page. It tries to create the layer on the
            // document, then falls back to the current active layer, and finally to null.
            try
            {
                return doc.CreateLayer(name);
            }
            catch
            {
            }

            try
            {
                return doc.ActiveLayer;
            }
            catch
            {
                return null;
            }
        }
    }
}
