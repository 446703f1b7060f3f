/*
 * Searches the host application's palette manager for a palette colour that can be turned into a
 * spot colour. It walks the palettes, reads each one's identifier and colour count, and tries its
 * first named colours through TrySpotMethod, returning the first probe that applies. Every step
 * appends to the shared detail builder, so a search that finds nothing still reports what it saw.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private SpotColorProbe ProbePaletteManagerSpots(StringBuilder detail)
        {
            try
            {
                dynamic paletteManager = _app.PaletteManager;
                int paletteCount = 0;
                // An unreadable count becomes zero, which leaves the palette loop with nothing to
                // do.
                try { paletteCount = (int)paletteManager.PaletteCount; } catch { paletteCount = 0; }
                detail.Append("PaletteManager.Count=").Append(paletteCount).Append("; ");

                // Palettes are indexed from 1; a negative count clamps to 0 and anything above 80
                // is cut to 80.
                for (int p = 1; p <= Math.Min(Math.Max(paletteCount, 0), 80); p++)
                {
                    dynamic palette = null;
                    try { palette = paletteManager.GetPalette(p); }
                    catch (Exception ex)
                    {
                        // Only the first 12 palettes log their errors, which keeps the detail text
                        // short.
                        if (p <= 12) detail.Append("PM[").Append(p).Append("]=").Append(ex.Message).Append("; ");
                        continue;
                    }

                    if (palette == null) continue;
                    string name = SafeString(() => (string)palette.Name, "");
                    string id = SafeString(() => (string)palette.Identifier, "");
                    int colorCount = 0;
                    try { colorCount = (int)palette.ColorCount; } catch { colorCount = 0; }
                    // Palettes past the first 12 are logged only when they hold colours.
                    if (p <= 12 || colorCount > 0)
                    {
                        detail.Append("PM[").Append(p).Append("]=").Append(name)
                              .Append("|id=").Append(id)
                              .Append("|colors=").Append(colorCount).Append("; ");
                    }

                    // The spot colour is created from the palette identifier, so palettes lacking
                    // one, or lacking colours, are skipped.
                    if (string.IsNullOrEmpty(id) || colorCount <= 0) continue;
                    // At most eight colours are tried per palette; a 30-colour palette yields
                    // indices 0 to 7.
                    int maxColors = Math.Min(colorCount, 8);
                    for (int c = 0; c < maxColors; c++)
                    {
                        string colorName = ReadPaletteColorName(palette, c);
                        if (string.IsNullOrEmpty(colorName)) continue;
                        SpotColorProbe probe = TrySpotMethod(
                            "PM[" + p + "] " + name + "/" + colorName,
                            detail,
                            () => _app.CreateSpotColorByName(id, colorName, 100),
                            false);
                        // The first applied probe ends the whole search, while a failed one moves
                        // on to the next colour.
                        if (probe.Applied) return probe;
                    }
                }
            }
            catch (Exception ex)
            {
                detail.Append("PaletteManagerProbe=").Append(ex.Message).Append("; ");
            }

            // Reached only when no colour applied, so the result is a failed probe carrying the
            // accumulated detail.
            return new SpotColorProbe { Color = null, Applied = false, IsMirevik = false, Method = "PaletteManager", Detail = detail.ToString() };
        }

        /// <summary>
        /// Reads the swatch at the index taken as zero-based, preferring SpotColorName over Name;
        /// if that throws or gives an empty name, it retries at index plus one, and returns null if
        /// that read throws.
        /// </summary>
        private static string ReadPaletteColorName(dynamic palette, int zeroBasedIndex)
        {
            try
            {
                dynamic swatch = palette.Color[zeroBasedIndex];
                string value = SafeString(() => (string)swatch.SpotColorName, null);
                if (string.IsNullOrEmpty(value)) value = SafeString(() => (string)swatch.Name, null);
                if (!string.IsNullOrEmpty(value)) return value;
            }
            catch { }

            try
            {
                dynamic swatch = palette.Color[zeroBasedIndex + 1];
                string value = SafeString(() => (string)swatch.SpotColorName, null);
                if (string.IsNullOrEmpty(value)) value = SafeString(() => (string)swatch.Name, null);
                return value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Ignores empty values and values already present under a case-insensitive comparison, so
        /// adding "ABC" and then "abc" leaves only "ABC".
        /// </summary>
        private static void AddIdentifier(List<string> identifiers, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            for (int i = 0; i < identifiers.Count; i++)
            {
                if (string.Equals(identifiers[i], value, StringComparison.OrdinalIgnoreCase)) return;
            }
            identifiers.Add(value);
        }

        /// <summary>
        /// Shorter overload that passes true as the final argument.
        /// </summary>
        private static SpotColorProbe TrySpotMethod(string method, StringBuilder detail, Func<object> create)
        {
            return TrySpotMethod(method, detail, create, true);
        }
    }
}
