/*
 * Turns the selection in the active document into a new FC layer. It requires a document, a
 * non-empty selection and a successful mirevik spot color probe, then sizes a 0.2 outline in
 * document units. A layer is created or reused, made unlocked, visible, non-printable and green,
 * and moved below the selection's base layer. Each shape is styled and moved to it, and each
 * failure is logged and skipped.
 */
using System;
using System.Collections.Generic;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        public FcLayerProbeResult CreateFcLayerFromSelection()
        {
            dynamic doc = _app.ActiveDocument;
            if (doc == null) throw new InvalidOperationException("NO_DOCUMENT");
            dynamic sel = GetSelectionRange(doc);
            if (sel == null) throw new InvalidOperationException("NO_SELECTION");

            int selCount = 0;
            // A Count that cannot be read counts as zero and ends in NO_SELECTION.
            try { selCount = (int)sel.Count; }
            catch { selCount = 0; }
            if (selCount <= 0) throw new InvalidOperationException("NO_SELECTION");

            int docUnit = 3;
            // If Unit cannot be read, 3 stays, and ConvertUnits below also takes 3 as its source
            // unit.
            try { docUnit = (int)doc.Unit; }
            catch { }

            SpotColorProbe spot = ProbeMirevikSpotColor(doc);
            if (!spot.Applied)
                throw new InvalidOperationException("SPOT_COLOR_FAILED: " + spot.Detail);
            if (!spot.IsMirevik)
                throw new InvalidOperationException("SPOT_COLOR_PROBE_ONLY: " + spot.Detail);

            dynamic spotColor = spot.Color;

            // The local conversion is kept only if the host's ConvertUnits call throws.
            double outlineWidth = ConvertMmToDocUnit(0.2, docUnit);
            try
            {
                outlineWidth = (double)_app.ConvertUnits(0.2, 3, docUnit);
            }
            catch
            {
            }

            string fcName = NextFcLayerName(doc);

            dynamic baseLayer = GetSelectionBaseLayer(sel);
            // With no base layer from the selection, the active layer is used.
            if (baseLayer == null)
                baseLayer = SafeDynamic(() => _app.ActiveLayer);

            dynamic fcLayer = GetOrCreateLayer(doc, fcName);
            if (fcLayer == null) throw new InvalidOperationException("FC_LAYER_CREATE_FAILED");

            TrySetLayerUnlockedVisible(fcLayer);
            TrySetLayerNonPrintable(fcLayer);
            TrySetLayerColorGreen(fcLayer);
            TryMoveLayerBelow(fcLayer, baseLayer);

            int movedCount = 0;
            int styledCount = 0;
            var shapes = new List<object>(selCount);
            // The selection is indexed from 1 and copied first, so the styling loop runs over a
            // fixed list.
            for (int idx = 1; idx <= selCount; idx++)
            {
                try
                {
                    shapes.Add(sel[idx]);
                }
                catch (Exception ex)
                {
                    PanelLauncherLog.Warn("FC selection snapshot skipped: " + ex.Message);
                }
            }

            foreach (dynamic shape in shapes)
            {
                try
                {
                    styledCount += ApplyFcStyleRecursive(shape, spotColor, outlineWidth);
                    if (TryMoveShapeToLayer(shape, fcLayer))
                        movedCount++;
                }
                catch (Exception ex)
                {
                    PanelLauncherLog.Warn("FC shape skipped: " + ex.Message);
                }
            }

            // Shapes may already be styled when this throws, because at least one move must
            // succeed.
            if (movedCount <= 0) throw new InvalidOperationException("FC_MOVE_FAILED");

            // Both spot flags can be true here, since the probe checks above throw otherwise.
            var result = new FcLayerProbeResult
            {
                LayerName = SafeString(() => (string)fcLayer.Name, fcName),
                MovedCount = movedCount,
                StyledCount = styledCount,
                OutlineWidthMm = 0.2,
                SpotAttempted = true,
                SpotApplied = true,
            };
            result.Notes = "Selection moved below the base layer with no fill, no print layer and mirevik spot outline via " + spot.Method + ".";
            return result;
        }
    }
}
