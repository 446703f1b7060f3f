/*
 * Applies fill, outline and layer placement to a shape through late-bound dynamic calls, trying
 * several member forms in turn and swallowing each failure. Fill removal and layer moves stop at
 * the first call that succeeds. Outline styling runs every variant, then checks the resulting
 * color with IsMirevikSpotColor and throws if the check fails.
 */
using System;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private static void TryApplyNoFill(dynamic shape)
        {
            try
            {
                // Each fallback runs only if the one before it threw. If the last one also fails,
                // the method returns without any error.
                shape.Fill.ApplyNoFill();
                return;
            }
            catch
            {
            }

            try
            {
                shape.Fill.Type = 0;
                return;
            }
            catch
            {
            }

            try
            {
                shape.Fill = null;
            }
            catch
            {
            }
        }

        private static void TryApplyOutline(dynamic shape, object color, double width)
        {
            dynamic outline = SafeDynamic(delegate
            {
                return shape.Outline;
            });
            if (outline == null)
            {
                return;
            }
            try
            {
                outline.Width = width;
            }
            catch
            {
            }
            if (color != null)
            {
                try
                {
                    outline.Color = color;
                }
                catch
                {
                }
            }
            // These attempts do not return on success, so every SetProperties form runs after the
            // direct assignments.
            try
            {
                outline.SetProperties(width, null, color);
            }
            catch
            {
            }
            try
            {
                outline.SetProperties(width, color);
            }
            catch
            {
            }
            try
            {
                outline.SetProperties(width);
            }
            catch
            {
            }
            // Only the color is verified, not the width. A null color still passes if the
            // outline's existing color satisfies the check.
            if (!IsMirevikSpotColor(SafeDynamic(delegate
            {
                return outline.Color;
            })))
            {
                throw new InvalidOperationException("SPOT_OUTLINE_APPLY_FAILED");
            }
        }

        private static bool TryMoveShapeToLayer(dynamic shape, dynamic layer)
        {
            try
            {
                shape.MoveToLayer(layer);
                return true;
            }
            catch
            {
            }
            try
            {
                shape.Layer = layer;
                return true;
            }
            catch
            {
            }
            // The method returns false only when all three attempts have thrown.
            try
            {
                shape.Move(layer);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
