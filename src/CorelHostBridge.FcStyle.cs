/*
 * Holds two helpers for the host bridge that work on dynamic host objects. One puts a layer
 * beneath a base layer. The other walks a shape tree, passes each leaf shape to TryApplyNoFill and
 * TryApplyOutline, and returns how many leaves it reached. Errors from member access and child
 * recursion are caught, not rethrown.
 */
using System;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private static void TryMoveLayerBelow(dynamic layer, dynamic baseLayer)
        {
            if (layer == null || baseLayer == null) return;

            // A layer compared with itself needs no move.
            try { if (ReferenceEquals(layer, baseLayer)) return; } catch { }
            try { layer.MoveBelow(baseLayer); }
            catch
            {
                // If MoveBelow fails, moving the base layer above gives the same order. If that
                // also fails, the order stays unchanged.
                try { baseLayer.MoveAbove(layer); } catch { }
            }
        }

        private static int ApplyFcStyleRecursive(dynamic shape, dynamic strokeColor, double outlineWidthDoc)
        {
            if (shape == null) return 0;

            int count = 0;

            dynamic shapes = SafeDynamic(() => shape.Shapes);
            if (shapes != null)
            {
                int childCount = 0;
                // An unreadable Count counts as zero, so the shape is styled as a leaf.
                try { childCount = (int)shapes.Count; } catch { childCount = 0; }
                if (childCount > 0)
                {
                    // The host collection is indexed from 1.
                    for (int i = 1; i <= childCount; i++)
                    {
                        try
                        {
                            count += ApplyFcStyleRecursive(shapes[i], strokeColor, outlineWidthDoc);
                        }
                        catch (Exception ex)
                        {
                            // A failing child is skipped and adds nothing to the count, and its
                            // siblings are still processed.
                            PanelLauncherLog.Warn("FC child style skipped: " + ex.Message);
                        }
                    }
                    return count; // Parent groups: child shapes carry visible fills/outlines
                }
            }

            TryApplyNoFill(shape);
            TryApplyOutline(shape, strokeColor, outlineWidthDoc);
            // Each leaf adds one, so a group with three leaf children returns 3.
            return 1;
        }
    }
}
