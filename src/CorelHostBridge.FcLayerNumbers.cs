/*
 * Finds the largest number GetFcLayerNumber returns for any layer of a document, scanning the
 * document's layers and the active page's layers, including nested sub-layers. The maximum is
 * passed by ref through every call, so the caller seeds it and reads it afterwards.
 */
using System.Collections;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private static void ScanFcLayerNumbers(dynamic doc, ref int max)
        {
            TryScanLayerCollection(SafeDynamic(() => doc.Layers), ref max);
            TryScanLayerCollection(SafeDynamic(() => doc.ActivePage.Layers), ref max);
        }
        private static void TryScanLayerCollection(dynamic layers, ref int max)
        {
            // A null collection ends the recursion here.
            if (layers == null) return;
            // First as a collection (foreach)
            try
            {
                foreach (dynamic layer in (IEnumerable)layers)
                {
                    TryExtractFcNumber(layer, ref max);
                    TryScanLayerCollection(SafeDynamic(() => layer.Layers), ref max); // sub-layers
                }
            }
            catch
            {
                // Then by Count and index
                int count = 0;
                // If enumeration fails partway, layers are rescanned by 1-based index, which
                // cannot lower max; an unreadable Count means no loop.
                try { count = (int)layers.Count; } catch { count = 0; }
                for (int i = 1; i <= count; i++)
                {
                    dynamic layer = null;
                    try { layer = layers[i]; } catch { }
                    TryExtractFcNumber(layer, ref max);
                    TryScanLayerCollection(SafeDynamic(() => layer.Layers), ref max); // sub-layers
                }
            }
        }
        private static void TryExtractFcNumber(dynamic layer, ref int max)
        {
            if (layer == null) return;
            int n = GetFcLayerNumber(layer);
            // Only a larger number replaces max.
            if (n > max) max = n;
        }
    }
}
