using System;
using System.Collections;
using System.Text.RegularExpressions;

namespace Mirevik.Corel.PanelLauncher
{
    /// <summary>
    /// Manages the FC layer on the Corel active page: create/reuse, make visible/unlocked, mark non-printable, color green.
    /// Reuse: if any layer on the page, or any nested layer, has a name that contains "FC" and a number (e.g. FC1, FC_1, Bolt FC2), use it — no error.
    /// If several match, the one with the highest number wins; ties keep the first in layer enumeration order (stable pass).
    /// Uses late binding via dynamic to avoid referencing the interop assembly at compile time.
    /// </summary>
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        /// <summary>
        /// Depth-first walk of a layer collection and every nested Layers collection, keeping the
        /// layer with the highest FC number in best and that number in max. Only a strictly greater
        /// number replaces best, so ties keep the first layer met in this order.
        /// </summary>
        private static void FindLatestFcLayerInCollection(dynamic layers, ref int max, ref object best)
        {
            if (layers == null) return;
            try
            {
                foreach (dynamic layer in (IEnumerable)layers)
                {
                    ConsiderFcLayer(layer, ref max, ref best);
                    FindLatestFcLayerInCollection(SafeDynamic(() => layer.Layers), ref max, ref best);
                }
            }
            catch
            {
                // Fallback when the collection can't be enumerated: walk it by 1-based index up to
                // Count; a Count that can't be read gives 0 and walks nothing.
                int n = 0;
                try { n = (int)layers.Count; }
                catch { n = 0; }
                // If enumeration throws partway, this loop starts again from index 1, so layers
                // already seen are seen again; the strict > comparison keeps best unchanged for
                // them.
                for (int i = 1; i <= n; i++)
                {
                    dynamic layer = null;
                    try { layer = layers[i]; }
                    catch { layer = null; }
                    ConsiderFcLayer(layer, ref max, ref best);
                    FindLatestFcLayerInCollection(SafeDynamic(() => layer.Layers), ref max, ref best);
                }
            }
        }

        private static void ConsiderFcLayer(dynamic layer, ref int max, ref object best)
        {
            int num = GetFcLayerNumber(layer);
            if (num > max)
            {
                max = num;
                best = layer;
            }
        }

        private static int GetFcLayerNumber(dynamic layer)
        {
            // 0 means "not an FC layer"; since max starts from the caller's value, an FC0 layer
            // can only win if max starts below 0.
            if (layer == null) return 0;

            string full = SafeString(() => (string)layer.Name, null);
            if (string.IsNullOrEmpty(full)) return 0;
            // Takes the first match only, so "FC2 FC9" gives 2; "fc_ 12" gives 12.
            Match m = Regex.Match(full, @"FC[_\s]*(\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!m.Success) return 0;
            int n;
            // Digit runs too large for int fail TryParse and count as no match.
            if (!int.TryParse(m.Groups[1].Value, out n)) return 0;
            return n;
        }

        private void TrySetLayerColorGreen(dynamic layer)
        {
            try
            {
                dynamic green = _app.CreateRGBColor(0, 255, 0);
                layer.Color = green;
            }
            catch (Exception ex)
            {
                PanelLauncherLog.Warn("TrySetLayerColorGreen: " + ex.Message);
            }
        }

        private static void TrySetLayerUnlockedVisible(dynamic layer)
        {
            // Each property is set on its own so a failure on Visible still lets Locked be
            // cleared.
            try { layer.Visible = true; }
            catch { /* ignore */ }
            try { layer.Locked = false; }
            catch { /* ignore */ }
        }

        private static void TrySetLayerNonPrintable(dynamic layer)
        {
            try
            {
                layer.Printable = false;
            }
            catch (Exception ex)
            {
                PanelLauncherLog.Warn("TrySetLayerNonPrintable: " + ex.Message);
            }
        }
    }
}
