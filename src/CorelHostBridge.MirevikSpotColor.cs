/*
 * Obtains a spot colour named "mirevik" from the host application by trying many host API calls in
 * turn. It first gathers candidate palette identifiers: fixed strings, the path of the palette
 * file from EnsureMirevikSpotPaletteFile, and whatever identifier or name the opened palette
 * reports. It then builds an ordered list of deferred attempts, each wrapped by TrySpotMethod or
 * ProbePaletteManagerSpots, which all share one StringBuilder for diagnostics. The attempts run
 * only in the final loop, which stops at the first probe marked Applied; if none succeeds, a
 * "none" probe carrying the full log is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        /// <summary>
        /// Tries each known way of reaching the mirevik spot colour in a fixed order and returns
        /// the first probe whose Applied flag is set. Each attempt appends to the same detail log,
        /// so a failed result still records every method tried.
        /// </summary>
        private SpotColorProbe ProbeMirevikSpotColor(dynamic doc)
        {
            var detail = new StringBuilder();
            // The palette file path is needed before any attempt because it is both a candidate
            // identifier and the file opened just below.
            var palettePath = EnsureMirevikSpotPaletteFile();
            var identifiers = new List<string>();
            AddIdentifier(identifiers, "d7a3d21a-4737-4a69-98d3-6f617a57dc01");
            AddIdentifier(identifiers, "{d7a3d21a-4737-4a69-98d3-6f617a57dc01}");
            AddIdentifier(identifiers, "MIREVIK");
            AddIdentifier(identifiers, "mirevik");
            AddIdentifier(identifiers, "9001");
            AddIdentifier(identifiers, palettePath);

            dynamic palette = null;
            try
            {
                // A failure to open the palette is logged but not fatal; palette stays null and
                // the palette-based attempts later return null instead of calling into it.
                palette = _app.Palettes.Open(palettePath);
                detail.Append("openPalette=ok; ");
            }
            catch (Exception ex)
            {
                detail.Append("openPalette=").Append(ex.Message).Append("; ");
            }

            string paletteId = null;
            if (palette != null)
            {
                // Reading Identifier may throw on some hosts, so the failure is swallowed and the
                // name and file name are tried as fallbacks.
                try { paletteId = (string)palette.Identifier; } catch { }
                AddIdentifier(identifiers, paletteId);
                AddIdentifier(identifiers, SafeString(() => (string)palette.Name, null));
                if (string.IsNullOrEmpty(paletteId))
                {
                    paletteId = SafeString(() => (string)palette.FileName, null);
                }
            }

            // If neither the opened palette nor its properties gave an identifier, the file path
            // itself stands in, so the log line below always shows the value that was used.
            if (string.IsNullOrEmpty(paletteId))
            {
                paletteId = palettePath;
            }
            AddIdentifier(identifiers, paletteId);
            detail.Append("paletteId=").Append(paletteId).Append("; ");

            // Attempts are stored as delegates rather than run here, so nothing after the first
            // success is ever executed.
            var attempts = new List<Func<SpotColorProbe>>();
            foreach (var identifier in identifiers)
            {
                // Each lambda keeps its own copy of the current identifier for when it runs later.
                var captured = identifier;
                // Each identifier gets four attempts in this order: create by name, create by
                // index 0, assign by name on a fresh colour, and assign by index on a fresh
                // colour. With n identifiers, 4n attempts come before the palette fallbacks below.
                attempts.Add(() => TrySpotMethod("CreateSpotColorByName(" + captured + ",mirevik)", detail,
                    () => _app.CreateSpotColorByName(captured, "mirevik", 100)));
                attempts.Add(() => TrySpotMethod("CreateSpotColor(" + captured + ",0)", detail,
                    () => _app.CreateSpotColor(captured, 0, 100)));
                attempts.Add(() => TrySpotMethod("color.SpotAssignByName(" + captured + ",mirevik)", detail,
                    () =>
                    {
                        dynamic color = _app.CreateColor();
                        color.SpotAssignByName(captured, "mirevik", 100);
                        return color;
                    }));
                attempts.Add(() => TrySpotMethod("color.SpotAssign(" + captured + ",0)", detail,
                    () =>
                    {
                        dynamic color = _app.CreateColor();
                        color.SpotAssign(captured, 0, 100);
                        return color;
                    }));
            }

            attempts.Add(() => TrySpotMethod("Palettes.Create+AddColor+CreateSpotColorByName", detail, () =>
            {
                // The runtime palette is written beside the original palette file under a fixed
                // file name.
                var palettePathRuntime = Path.Combine(Path.GetDirectoryName(palettePath), "mirevik_runtime.xml");
                dynamic createdPalette = _app.Palettes.Create("MIREVIK_RUNTIME", palettePathRuntime, true);
                // The colour is zero cyan, full magenta and yellow, and zero black. Naming it is
                // best-effort, and a failed save is ignored, since the identifier may still be
                // readable.
                dynamic runtimeCmyk100 = _app.CreateCMYKColor(0, 100, 100, 0);
                try { runtimeCmyk100.SetName("mirevik"); } catch { }
                createdPalette.AddColor(runtimeCmyk100);
                try { createdPalette.Save(); } catch { }
                var runtimeId = SafeString(() => (string)createdPalette.Identifier, null);
                AddIdentifier(identifiers, runtimeId);
                if (string.IsNullOrEmpty(runtimeId))
                {
                    runtimeId = SafeString(() => (string)createdPalette.Name, palettePathRuntime);
                }
                // The spot colour is requested against the new palette's identifier, or its name,
                // or failing both the runtime file path.
                return _app.CreateSpotColorByName(runtimeId, "mirevik", 100);
            }));

            attempts.Add(() => TrySpotMethod("PaletteManager.LoadPalette+Identifier", detail, () =>
            {
                // This tries the manager-loaded copy of the same file, falling back from
                // Identifier to Name to the path.
                dynamic managed = _app.PaletteManager.LoadPalette(palettePath);
                var managedId = SafeString(() => (string)managed.Identifier, null);
                if (string.IsNullOrEmpty(managedId)) managedId = SafeString(() => (string)managed.Name, palettePath);
                return _app.CreateSpotColorByName(managedId, "mirevik", 100);
            }));

            attempts.Add(() => TrySpotMethod("PaletteManager.GetPalette(MIREVIK)", detail, () =>
            {
                dynamic managed = _app.PaletteManager.GetPalette("MIREVIK");
                var managedId = SafeString(() => (string)managed.Identifier, null);
                if (string.IsNullOrEmpty(managedId)) managedId = SafeString(() => (string)managed.Name, "MIREVIK");
                return _app.CreateSpotColorByName(managedId, "mirevik", 100);
            }));

            attempts.Add(() => TrySpotMethod("ActivePalette.FindColor(mirevik)", detail, () =>
            {
                // This assumes a colour named "mirevik" may already exist in the active palette.
                dynamic active = _app.ActivePalette;
                return active.FindColor("mirevik");
            }));

            attempts.Add(() => TrySpotMethod("DocumentPalette.AddColor+FindColor", detail, () =>
            {
                // This adds the same CMYK colour to the document's own palette and then looks it
                // up by name.
                dynamic docPalette = doc.Palette;
                dynamic cmyk100 = _app.CreateCMYKColor(0, 100, 100, 0);
                try { cmyk100.SetName("mirevik"); } catch { }
                docPalette.AddColor(cmyk100);
                try { docPalette.Save(); } catch { }
                return docPalette.FindColor("mirevik");
            }));

            attempts.Add(() => TrySpotMethod("DocumentPalette.AddColor+SpotAssignByName", detail, () =>
            {
                dynamic docPalette = doc.Palette;
                dynamic cmyk100 = _app.CreateCMYKColor(0, 100, 100, 0);
                try { cmyk100.SetName("mirevik"); } catch { }
                docPalette.AddColor(cmyk100);
                // The document palette's identifier, or failing that its name, is passed as the
                // palette argument to SpotAssignByName.
                string names = SafeString(() => (string)docPalette.Identifier, null);
                if (string.IsNullOrEmpty(names)) names = SafeString(() => (string)docPalette.Name, null);
                var color = _app.CreateColor();
                color.SpotAssignByName(names, "mirevik", 100);
                return color;
            }));

            // ProbePaletteManagerSpots is added as a delegate too, so it also runs only if every
            // earlier attempt fails.
            attempts.Add(() => ProbePaletteManagerSpots(detail));

            attempts.Add(() => TrySpotMethod("palette.FindColor(mirevik)", detail, () =>
            {
                // The last three attempts reuse the palette opened at the start and return null
                // when that open failed.
                if (palette == null) return null;
                return palette.FindColor("mirevik");
            }));

            attempts.Add(() => TrySpotMethod("palette.Color[1]", detail, () =>
            {
                if (palette == null) return null;
                return palette.Color[1];
            }));

            attempts.Add(() => TrySpotMethod("palette.GetColor(1)", detail, () =>
            {
                if (palette == null) return null;
                return palette.GetColor(1);
            }));

            // Attempts run in insertion order, and the loop returns the first probe whose Applied
            // flag is set.
            foreach (var attempt in attempts)
            {
                var probe = attempt();
                if (probe.Applied)
                {
                    return probe;
                }
            }

            // When no attempt applies, the returned probe still carries every logged step in
            // Detail.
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
