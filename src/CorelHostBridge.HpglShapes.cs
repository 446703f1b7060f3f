/*
 * Turns a shape tree from a late-bound object model into HPGL text. AppendShapeToHpgl recurses
 * through each shape's Shapes collection, and only shapes without children add output of their
 * own. A leaf is drawn from its curves when possible; otherwise its bounding box becomes an
 * ellipse or a rectangle. Two helpers swallow exceptions from directory deletion and dynamic
 * access.
 */
using System;
using System.IO;
using System.Text;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        /// <summary>
        /// Deletes recursively, and any failure is ignored, so the directory may still exist
        /// afterwards.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null whether f throws or f itself returns null, so callers cannot tell these
        /// cases apart.
        /// </summary>
        private static object SafeDynamic(Func<object> f)
        {
            try
            {
                return f();
            }
            catch
            {
                return null;
            }
        }

        private static void AppendShapeToHpgl(StringBuilder hpgl, PageBox page, int docUnit, dynamic shape, int depth, double curveTolerance = 0)
        {
            // Depths above 16 end the recursion, which bounds deeply nested groups.
            if (shape == null || depth > 16)
            {
                return;
            }

            // A shape with a non-empty Shapes collection counts as a container, so only its
            // children are emitted and its own outline is not.
            if (TryAppendChildShapes(hpgl, page, docUnit, shape, depth, curveTolerance))
            {
                return;
            }
            string appended = ShapeToHpgl(page, docUnit, shape, curveTolerance);
            if (!string.IsNullOrEmpty(appended))
            {
                hpgl.Append(appended);
            }
        }

        private static bool TryAppendChildShapes(StringBuilder hpgl, PageBox page, int docUnit, dynamic shape, int depth, double curveTolerance)
        {
            dynamic shapes = null;
            try
            {
                shapes = shape.Shapes;
            }
            catch
            {
                // Not all shape types support Shapes.
            }

            if (shapes == null)
            {
                return false;
            }

            int count = 0;
            try
            {
                count = (int)shapes.Count;
            }
            catch
            {
                count = 0;
            }

            if (count <= 0)
            {
                return false;
            }

            // The collection is walked from 1 to Count. A failing child is logged and skipped so
            // that its siblings are still emitted.
            for (int i = 1; i <= count; i++)
            {
                try
                {
                    AppendShapeToHpgl(hpgl, page, docUnit, shapes[i], depth + 1, curveTolerance);
                }
                catch (Exception ex)
                {
                    PanelLauncherLog.Warn("Append child shape skipped: " + ex.Message);
                }
            }

            // Returns true even if every child failed, so the parent's box is not drawn in their
            // place.
            return true;
        }

        private static string ShapeToHpgl(PageBox page, int docUnit, dynamic shape, double curveTolerance)
        {
            try
            {
                string curveHpgl = ShapeCurveToHpgl(page, docUnit, shape, curveTolerance);
                if (!string.IsNullOrEmpty(curveHpgl))
                {
                    return curveHpgl;
                }
            }
            catch (Exception ex)
            {
                PanelLauncherLog.Warn("ShapeCurveToHpgl fallback: " + ex.Message);
            }

            ShapeBox box = GetShapeBox(shape);
            return ShapeBoxToHpgl(page, docUnit, box);
        }

        private static string ShapeBoxToHpgl(PageBox page, int docUnit, ShapeBox box)
        {
            double width = Math.Abs(box.Right - box.Left);
            double height = Math.Abs(box.Top - box.Bottom);
            double max = Math.Max(width, height);
            // A box of 100 by 95 gives 5/100 = 0.05, which is under 0.08, so it becomes an
            // ellipse. A box of 100 by 90 gives 0.10 and becomes a rectangle, as does a zero-size
            // box.
            if (max > 0 && Math.Abs(width - height) / max < 0.08)
            {
                return EllipseToHpgl(page, docUnit, box, 32);
            }
            return RectToHpgl(page, docUnit, box.Left, box.Bottom, box.Right, box.Top);
        }
    }
}
