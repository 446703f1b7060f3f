/*
 * Draws filled triangles on a layer through late-bound calls into the host application, and turns
 * collected barcode shape lists into named groups on their target layers. If building the triangle
 * curve fails, a filled rectangle covering the triangle's bounds is drawn instead. Group
 * finalization handles six fixed groups in order: for each it builds a shape range, adds the
 * items, groups them, names the group and moves it to its layer. Failing to create the range or
 * the group throws, while failing to add a single item only logs a warning.
 */
using System;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private object DrawTriangle(dynamic layer, double baseX, double baseY, double dirX, double dirY, double depth, double span, dynamic color)
        {
            // The direction is rotated a quarter turn and scaled by half the span to give the base
            // corners p1 and p3; p2 is the apex at depth along the direction. Example: base (0,0),
            // dir (0,1), depth 2 and span 4 give p1 (-2,0), apex (0,2) and p3 (2,0).
            double vx = -dirY * span / 2;
            double vy = dirX * span / 2;
            double p1x = baseX + vx;
            double p1y = baseY + vy;
            double p2x = baseX + dirX * depth;
            double p2y = baseY + dirY * depth;
            double p3x = baseX - vx;
            double p3y = baseY - vy;
            try
            {
                dynamic curve = null;
                try
                {
                    // The document-bound overload is tried first, and any exception falls back to
                    // the parameterless one.
                    curve = _app.CreateCurve(_app.ActiveDocument);
                }
                catch
                {
                    curve = _app.CreateCurve();
                }
                dynamic subpath = curve.CreateSubPath(p1x, p1y);
                subpath.AppendLineSegment(p2x, p2y);
                subpath.AppendLineSegment(p3x, p3y);
                // Closing the subpath is best-effort, and a failure here is ignored.
                try { subpath.Closed = true; } catch { }
                dynamic shape = layer.CreateCurve(curve);
                TryRemoveOutline(shape);
                TryApplyFill(shape, color);
                return shape;
            }
            catch (Exception ex)
            {
                PanelLauncherLog.Warn("DrawTriangle fallback: " + ex.Message);
            }

            // The fallback passes the left edge and maxY with the extents. For the example above,
            // that is x -2, y 2, width 4 and height 2.
            double minX = Math.Min(p1x, Math.Min(p2x, p3x));
            double maxX = Math.Max(p1x, Math.Max(p2x, p3x));
            double minY = Math.Min(p1y, Math.Min(p2y, p3y));
            double maxY = Math.Max(p1y, Math.Max(p2y, p3y));
            return CreateFilledRect(layer, minX, maxY, maxX - minX, maxY - minY, color);
        }

        private void FinalizeBarcodeGroups(BarcodeLayers layers)
        {
            if (layers == null) return;
            FinalizeBarcodeGroup(layers.BarCodeTop);
            FinalizeBarcodeGroup(layers.BarCodeRight);
            FinalizeBarcodeGroup(layers.BarCodeBottom);
            FinalizeBarcodeGroup(layers.BarCodeLeft);
            FinalizeBarcodeGroup(layers.FlagCyan);
            FinalizeBarcodeGroup(layers.FlagRed);
        }

        private void FinalizeBarcodeGroup(BarcodeGroup group)
        {
            // Null or empty groups are skipped without creating a range.
            if (group == null || group.Items == null || group.Items.Count == 0) return;
            dynamic range = SafeDynamic(() => _app.CreateShapeRange());
            if (range == null)
            {
                throw new InvalidOperationException("BARCODE_GROUP_CREATE_FAILED: " + group.Name);
            }
            for (int index = 0; index < group.Items.Count; index++)
            {
                dynamic shape = group.Items[index];
                // An item that fails to add is logged and left out, so the group can hold fewer
                // shapes than Items.
                try { range.Add(shape); } catch (Exception ex) { PanelLauncherLog.Warn("Barcode group add " + group.Name + ": " + ex.Message); }
            }
            dynamic grouped = null;
            try { grouped = range.Group(); } catch (Exception ex) { throw new InvalidOperationException("BARCODE_GROUP_CREATE_FAILED: " + group.Name, ex); }
            if (grouped == null) throw new InvalidOperationException("BARCODE_GROUP_CREATE_FAILED: " + group.Name);
            // Naming is best-effort, and the group is still moved if it fails.
            try { grouped.Name = group.Name; } catch { }
            TryMoveShapeToLayer(grouped, group.Layer);
        }
    }
}
