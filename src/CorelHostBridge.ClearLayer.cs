/*
 * Recursively empties a dynamic layer object by deleting its shapes, then clearing each child
 * layer the same way, swallowing per-item failures.
 */
namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private static void ClearLayer(dynamic layer)
        {
            if (layer == null)
            {
                return;
            }

            dynamic shapes = SafeDynamic(() => layer.Shapes);
            if (shapes != null)
            {
                int count = 0;
                try { count = (int)shapes.Count; } catch { count = 0; }
                // Iterates from the last index down to 1 so each deletion doesn't shift the
                // indexes still to be visited.
                for (int i = count; i >= 1; i--)
                {
                    try { shapes[i].Delete(); } catch { }
                }
            }

            dynamic children = SafeDynamic(() => layer.Layers);
            if (children != null)
            {
                int childCount = 0;
                try { childCount = (int)children.Count; } catch { childCount = 0; }
                // Child layers are only emptied, not removed, so ascending order is fine here.
                for (int i = 1; i <= childCount; i++)
                {
                    try { ClearLayer(children[i]); } catch { }
                }
            }
        }
    }
}
