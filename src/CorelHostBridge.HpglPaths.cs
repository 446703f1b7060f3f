/*
 * Turns Corel curve and ellipse geometry into HPGL pen-up/pen-down strings. Each sub-path becomes
 * a "PU" move to its first point, then one "PD" command listing the remaining points, then a
 * closing "PU;". Coordinates are formatted by HpglPoint using the page box and document unit.
 * CountHpglCommand counts how often a command appears in the text these methods produce.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private static string CurveNodesToHpgl(PageBox page, int docUnit, dynamic curve)
        {
            dynamic subPaths = curve.SubPaths;
            int subPathCount = (int)subPaths.Count;

            if (subPathCount <= 0)
            {
                return null;
            }

            StringBuilder hpgl = new StringBuilder();

            // The loop runs from 1 to Count, so the collection is indexed from 1; sub-paths that
            // yield null or empty text are skipped, and null is returned if none remain.
            for (int i = 1; i <= subPathCount; i++)
            {
                dynamic subPath = subPaths[i];
                string subPathHpgl = SubPathNodesToHpgl(page, docUnit, subPath);

                if (!string.IsNullOrEmpty(subPathHpgl))
                {
                    hpgl.Append(subPathHpgl);
                }
            }

            return hpgl.Length > 0 ? hpgl.ToString() : null;
        }

        private static string SubPathNodesToHpgl(PageBox page, int docUnit, dynamic subPath)
        {
            dynamic nodes = subPath.Nodes;
            int nodeCount = (int)nodes.Count;

            // A single node cannot form a segment, so sub-paths with fewer than two nodes produce
            // no output.
            if (nodeCount < 2)
            {
                return null;
            }

            var points = new List<string>(nodeCount + 1);

            for (int i = 1; i <= nodeCount; i++)
            {
                dynamic node = nodes[i];
                points.Add(HpglPoint(
                    page,
                    docUnit,
                    (double)node.PositionX,
                    (double)node.PositionY));
            }

            bool closed = false;

            // If reading Closed throws, the sub-path is treated as open.
            try
            {
                closed = (bool)subPath.Closed;
            }
            catch
            {
            }

            // The comparison uses the formatted strings, so the first point is appended only when
            // the last point prints differently from it.
            if (closed && points.Count > 0 && points[points.Count - 1] != points[0])
            {
                points.Add(points[0]);
            }

            if (points.Count < 2)
            {
                return null;
            }

            StringBuilder hpgl = new StringBuilder();
            hpgl.Append("PU").Append(points[0]).Append(";");

            hpgl.Append("PD");

            for (int i = 1; i < points.Count; i++)
            {
                if (i > 1)
                {
                    hpgl.Append(",");
                }

                hpgl.Append(points[i]);
            }

            hpgl.Append(";PU;");

            return hpgl.ToString();
        }

        /// <summary>
        /// The search resumes after each match, so matches do not overlap: "PU1,2;PD3,4;PU;"
        /// counted for "PU" gives 2.
        /// </summary>
        private static int CountHpglCommand(string hpgl, string command)
        {
            if (string.IsNullOrEmpty(hpgl) || string.IsNullOrEmpty(command))
            {
                return 0;
            }

            int count = 0;
            int index = 0;
            while ((index = hpgl.IndexOf(command, index, StringComparison.Ordinal)) >= 0)
            {
                count++;
                index += command.Length;
            }

            return count;
        }

        private static string EllipseToHpgl(PageBox page, int docUnit, ShapeBox box, int steps)
        {
            double centerX = (box.Left + box.Right) / 2.0;
            double centerY = (box.Bottom + box.Top) / 2.0;
            double radiusX = Math.Abs(box.Right - box.Left) / 2.0;
            double radiusY = Math.Abs(box.Top - box.Bottom) / 2.0;

            // There are steps + 1 points because angle 2π repeats angle 0 and closes the outline;
            // with steps = 4 the points are (cx+rx, cy), (cx, cy+ry), (cx−rx, cy), (cx, cy−ry),
            // then (cx+rx, cy) again.
            string[] points = new string[steps + 1];

            for (int i = 0; i <= steps; i++)
            {
                double angle = 2.0 * Math.PI * i / steps;
                double x = centerX + Math.Cos(angle) * radiusX;
                double y = centerY + Math.Sin(angle) * radiusY;

                points[i] = HpglPoint(page, docUnit, x, y);
            }

            StringBuilder hpgl = new StringBuilder();
            hpgl.Append("PU").Append(points[0]).Append(";");

            hpgl.Append("PD");

            for (int i = 1; i < points.Length; i++)
            {
                if (i > 1) hpgl.Append(",");
                hpgl.Append(points[i]);
            }

            hpgl.Append(";PU;");

            return hpgl.ToString();
        }
    }
}
