/*
 * Resolves a named colour for a document by trying a chain of host calls in a fixed order and
 * returning the first probe that reports Applied. It opens the palette file from
 * EnsureMirevikSpotPaletteFile and gathers candidate palette identifiers. For each candidate it
 * tries creating the colour by name, then assigning it by name on a fresh colour. After that it
 * adds a CMYK colour to the document palette, and finally falls back to a plain CMYK colour. Every
 * attempt writes into one shared detail buffer, which becomes the returned probe's Detail.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private SpotColorProbe ProbeNamedSpotColor(dynamic doc, string colorName, int cyan, int magenta, int yellow, int black)
        {
            // The reserved name "mirevik" takes its own probe and skips every step below.
            if (string.Equals(colorName, "mirevik", StringComparison.OrdinalIgnoreCase))
            {
                return ProbeMirevikSpotColor(doc);
            }

            // Collects "step=result; " entries from every attempt, so a successful probe also
            // records why the earlier methods failed.
            StringBuilder detail = new StringBuilder();

            string palettePath = EnsureMirevikSpotPaletteFile();
            // The list order is the try order: the fixed identifier without and with braces, the
            // name, the file path, then any values the opened palette reports.
            List<string> identifiers = new List<string>();
            AddIdentifier(identifiers, "d7a3d21a-4737-4a69-98d3-6f617a57dc01");
            AddIdentifier(identifiers, "{d7a3d21a-4737-4a69-98d3-6f617a57dc01}");
            AddIdentifier(identifiers, "MIREVIK");
            AddIdentifier(identifiers, palettePath);

            dynamic palette = null;
            try
            {
                // A failure here is recorded but not fatal; the identifiers gathered so far are
                // still tried.
                palette = _app.Palettes.Open(palettePath);
                detail.Append("openPalette=ok; ");
            }
            catch (Exception ex)
            {
                detail.Append("openPalette=").Append(ex.Message).Append("; ");
            }

            // Identifier is preferred, then FileName; if both are empty or the palette failed to
            // open, the file path is used, so paletteId is never empty at the final add.
            string paletteId = null;
            if (palette != null)
            {
                // The empty catch leaves paletteId null when the property read throws, so the
                // FileName and path fallbacks below take over.
                try { paletteId = (string)palette.Identifier; } catch { }
                AddIdentifier(identifiers, paletteId);
                AddIdentifier(identifiers, SafeString(delegate { return (string)palette.Name; }));
                if (string.IsNullOrEmpty(paletteId))
                {
                    paletteId = SafeString(delegate { return (string)palette.FileName; });
                }
            }
            if (string.IsNullOrEmpty(paletteId))
            {
                paletteId = palettePath;
            }
            AddIdentifier(identifiers, paletteId);

            foreach (string identifier in identifiers)
            {
                // Copied into a local so each delegate binds to this iteration's identifier.
                string captured = identifier;
                // Each identifier gets two attempts, so with five identifiers up to ten calls run
                // before the document-palette fallback.
                SpotColorProbe byName = TryNamedSpotMethod(
                    "CreateSpotColorByName(" + captured + "," + colorName + ")",
                    detail,
                    delegate { return _app.CreateSpotColorByName(captured, colorName, 100); },
                    colorName);
                if (byName.Applied) return byName;

                SpotColorProbe assign = TryNamedSpotMethod(
                    "color.SpotAssignByName(" + captured + "," + colorName + ")",
                    detail,
                    delegate
                    {
                        // The colour is created first and assigned in place; it is returned so
                        // TryNamedSpotMethod can judge the result.
                        dynamic color = _app.CreateColor();
                        color.SpotAssignByName(captured, colorName, 100);
                        return color;
                    },
                    colorName);
                if (assign.Applied) return assign;
            }

            // Document-palette fallback: add the colour to the document palette and look it up by name.
            SpotColorProbe docSpot = TryNamedSpotMethod(
                "DocumentPalette.AddColor+FindColor(" + colorName + ")",
                detail,
                delegate
                {
                    dynamic docPalette = doc.Palette;
                    // A colour of that name already in the palette is taken rather than added again.
                    dynamic found = null;
                    try { found = docPalette.FindColor(colorName); } catch { }
                    if (found != null) return found;
                    dynamic cmyk = _app.CreateCMYKColor(cyan, magenta, yellow, black);
                    // A failed SetName is ignored; the final FindColor lookup then decides whether
                    // this step counts.
                    try { cmyk.SetName(colorName); } catch { }
                    docPalette.AddColor(cmyk);
                    // A failed save is ignored and does not stop the lookup that follows.
                    try { docPalette.Save(); } catch { }
                    return docPalette.FindColor(colorName);
                },
                colorName);
            if (docSpot.Applied) return docSpot;

            // Last fallback: a plain CMYK colour, not a true spot color.
            try
            {
                // Marked Applied even though this is not a spot colour; Method names the CMYK
                // fallback so callers can tell.
                object color = _app.CreateCMYKColor(cyan, magenta, yellow, black);
                return new SpotColorProbe
                {
                    Color = color,
                    Applied = true,
                    IsMirevik = false,
                    Method = "CMYK fallback " + colorName,
                    Detail = detail.ToString()
                };
            }
            catch (Exception ex)
            {
                detail.Append("CMYKFallback=").Append(ex.Message).Append("; ");
            }

            // Reached only when creating the CMYK colour throws, so Color is null and Detail
            // carries every recorded failure.
            return new SpotColorProbe
            {
                Color = null,
                Applied = false,
                IsMirevik = false,
                Method = "none",
                Detail = detail.ToString()
            };
        }
    }
}
