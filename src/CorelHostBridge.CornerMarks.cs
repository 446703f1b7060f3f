/*
 * Draws a mark at each of the four corners of a rectangle, with top as the larger y, so steps
 * inward subtract from top and add to bottom. heightMm and thickMm are first converted to document
 * units. markShape 2 draws notch paths, 3 draws filled squares, and any other value draws corner
 * brackets.
 */
namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private void DrawCornerMarks(
            object layer,
            double left,
            double top,
            double right,
            double bottom,
            double heightMm,
            double thickMm,
            int markShape,
            int docUnit,
            object color)
        {
            // margin is both the arm length of each L path and the side of each square.
            double margin = ConvertMmToDocUnit(heightMm, docUnit);
            double halfStroke = ConvertMmToDocUnit(thickMm, docUnit) / 2.0;
            double outlineWidth = ConvertMmToDocUnit(thickMm, docUnit);

            // Each notch starts on the horizontal edge margin in from the side. It drops margin
            // inward, then runs out to the side edge, cutting off a margin-by-margin corner.
            if (markShape == 2)
            {
                DrawLPath(layer, left + margin, top, left + margin, top - margin, left, top - margin, outlineWidth, color);
                DrawLPath(layer, right - margin, top, right - margin, top - margin, right, top - margin, outlineWidth, color);
                DrawLPath(layer, left + margin, bottom, left + margin, bottom + margin, left, bottom + margin, outlineWidth, color);
                DrawLPath(layer, right - margin, bottom, right - margin, bottom + margin, right, bottom + margin, outlineWidth, color);
                return;
            }

            if (markShape == 3)
            {
                CreateFilledRect(layer, left, top, margin, margin, color);
                CreateFilledRect(layer, right - margin, top, margin, margin, color);
                // The lower squares are given bottom + margin, one square height above the edge,
                // while the upper squares are given top itself.
                CreateFilledRect(layer, left, bottom + margin, margin, margin, color);
                CreateFilledRect(layer, right - margin, bottom + margin, margin, margin, color);
                return;
            }

            // The elbow of each bracket sits at its corner, inset by halfStroke so the outer edge
            // of the stroke lies on the rectangle edge. For example, thickMm 0.5 gives a 0.25 mm
            // inset.
            DrawLPath(layer, left + halfStroke, top - halfStroke - margin, left + halfStroke, top - halfStroke, left + halfStroke + margin, top - halfStroke, outlineWidth, color);
            DrawLPath(layer, right - halfStroke - margin, top - halfStroke, right - halfStroke, top - halfStroke, right - halfStroke, top - halfStroke - margin, outlineWidth, color);
            DrawLPath(layer, left + halfStroke, bottom + halfStroke + margin, left + halfStroke, bottom + halfStroke, left + halfStroke + margin, bottom + halfStroke, outlineWidth, color);
            DrawLPath(layer, right - halfStroke - margin, bottom + halfStroke, right - halfStroke, bottom + halfStroke, right - halfStroke, bottom + halfStroke + margin, outlineWidth, color);
        }
    }
}
