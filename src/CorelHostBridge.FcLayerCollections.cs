/*
 * Collects or picks layers with a positive FC layer number from a dynamic Corel document, scanning
 * the document's layers and then the active page's layers, recursing into each layer's own
 * sublayers.
 */
using System.Collections.Generic;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private static object FindLatestFcLayer(dynamic doc)
        {
            // bestIndex and latest are passed by ref into both scans, so the page scan continues
            // from the best found in the document scan.
            int bestIndex = 0;
            object latest = null;
            FindLatestFcLayerInCollection(SafeDynamic(() => doc.Layers), ref bestIndex, ref latest);
            FindLatestFcLayerInCollection(SafeDynamic(() => doc.ActivePage.Layers), ref bestIndex, ref latest);
            return latest;
        }

        private static List<object> CollectFcLayers(dynamic doc)
        {
            List<object> result = new List<object>();
            CollectFcLayersFromCollection(SafeDynamic(() => doc.Layers), result);
            CollectFcLayersFromCollection(SafeDynamic(() => doc.ActivePage.Layers), result);
            return result;
        }

        private static void CollectFcLayersFromCollection(dynamic layers, List<object> result)
        {
            // A null collection ends that branch of the recursion silently.
            if (layers == null || result == null)
            {
                return;
            }
            try
            {
                foreach (dynamic layer in layers)
                {
                    AddFcLayerIfNeeded(layer, result);
                    CollectFcLayersFromCollection(SafeDynamic(() => layer.Layers), result);
                }
            }
            catch
            {
                // If foreach throws partway, indexing restarts from 1, so layers added before the
                // failure can be added again.
                int count = 0;
                try { count = (int)layers.Count; }
                catch { count = 0; }
                // Indexing is 1-based; an unreadable Count becomes 0 and skips the loop.
                for (int i = 1; i <= count; i++)
                {
                    dynamic layer = null;
                    // A failed fetch leaves layer null, which is still passed on.
                    try { layer = layers[i]; }
                    catch { }
                    AddFcLayerIfNeeded(layer, result);
                    CollectFcLayersFromCollection(SafeDynamic(() => layer.Layers), result);
                }
            }
        }

        private static void AddFcLayerIfNeeded(dynamic layer, List<object> result)
        {
            // Zero or negative numbers are skipped.
            if (GetFcLayerNumber(layer) > 0) result.Add(layer);
        }
    }
}
