/*
 * Draws lines and double triangular flags onto a host layer through late-bound calls. A line first
 * tries a native line segment with no fill and an outline. If that throws, it falls back to a thin
 * filled rectangle. A double flag adds two triangles to a barcode group, one behind the other
 * along the given direction.
 */
using System;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private void DrawLine(dynamic layer, double x1, double y1, double x2, double y2, double width, dynamic color)
        {
            try
            {
                dynamic line = layer.CreateLineSegment(x1, y1, x2, y2);
                TryApplyNoFill(line);
                TryApplyOutlineAnySpot(line, color, width);
                return;
            }
            catch
            {
            }

            // The fallback only spans axis-aligned extents. A line whose x difference is under
            // 0.0001 becomes a vertical bar centred on x. Any other line becomes a horizontal bar
            // centred on the higher y.
            double left = Math.Min(x1, x2);
            double right = Math.Max(x1, x2);
            double bottom = Math.Min(y1, y2);
            double top = Math.Max(y1, y2);
            if (Math.Abs(right - left) < 0.0001)
            {
                CreateFilledRect(layer, left - width / 2.0, top, width, top - bottom, color);
                return;
            }

            CreateFilledRect(layer, left, top + width / 2.0, right - left, width, color);
        }

        private object CreateFilledRect(dynamic layer, double left, double top, double width, double height, dynamic color)
        {
            // Height is subtracted from top, so callers pass the upper edge.
            dynamic rect = layer.CreateRectangle(left, top, left + width, top - height);
            TryRemoveOutline(rect);
            TryApplyFill(rect, color);
            return rect;
        }

        private void DrawDoubleFlag(BarcodeGroup group, double baseX, double baseY, double dirX, double dirY, double depth, double span, dynamic color, int docUnit)
        {
            // The gap is 1 mm in document units, capped at 35% of depth. For example, a depth of 2
            // mm gives a gap of 0.7 mm. The second triangle starts depth plus gap further along
            // the direction.
            double gap = Math.Min(ConvertMmToDocUnit(1d, docUnit), depth * 0.35);
            AddShapeToBarcodeGroup(group, DrawTriangle(group.Layer, baseX, baseY, dirX, dirY, depth, span, color));
            AddShapeToBarcodeGroup(group, DrawTriangle(group.Layer, baseX + dirX * (depth + gap), baseY + dirY * (depth + gap), dirX, dirY, depth, span, color));
        }
    }
}
