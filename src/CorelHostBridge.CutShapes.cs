/*
 * Gathers into the caller's list each leaf shape whose outline colour passes IsMirevikSpotColor,
 * descending recursively into grouped shapes; a failure reading a count or an item skips that
 * collection or item.
 */
using System.Collections.Generic;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private static void CollectMirevikCutShapes(dynamic shapes, List<object> result, int depth)
        {
            // A call with depth above 16 returns at once, which bounds how deeply nested groups
            // are followed.
            if (shapes == null || result == null || depth > 16) return;

            int cnt = 0;
            try
            {
                cnt = (int)shapes.Count;
            }
            catch
            {
                cnt = 0;
            }

            // Items are indexed from 1 through Count inclusive.
            for (int n = 1; n <= cnt; n++)
            {
                dynamic shape = null;
                try { shape = shapes[n]; }
                catch { }
                if (shape == null) continue;

                dynamic inner = SafeDynamic(() => shape.Shapes);
                int innerCnt = 0;
                try
                {
                    if (inner != null)
                        innerCnt = (int)inner.Count;
                }
                catch { innerCnt = 0; }

                // A shape with a non-empty inner Shapes collection is treated as a group: only its
                // children are tested, and the group itself is never added.
                if (innerCnt > 0)
                {
                    CollectMirevikCutShapes(inner, result, depth + 1);
                    continue;
                }

                if (ShapeHasMirevikOutline(shape))
                    result.Add(shape);
            }
        }

        private static bool ShapeHasMirevikOutline(dynamic shape)
        {
            dynamic outline = SafeDynamic(() => shape.Outline);
            // A shape with no outline is never collected.
            if (outline == null) return false;
            if (IsMirevikSpotColor(SafeDynamic(() => outline.Color))) return true;
            return false;
        }
    }
}
