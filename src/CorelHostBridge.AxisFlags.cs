/*
 * Draws four marker flags just inside a rectangle: cyan ones on the top and bottom edges, red ones
 * on the right and left edges. Each flag sits the same derived distance from its corner, and
 * opposite flags mirror each other in position and in the signed axis pair passed to
 * DrawDoubleFlag.
 */
namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        /// <summary>
        /// The rectangle edges are already in document units, while heightMm and thickMm are
        /// millimetres converted below with docUnit.
        /// </summary>
        private void DrawAxisFlags(BarcodeLayers layers, double left, double top, double right, double bottom, double heightMm, double thickMm, int docUnit)
        {
            // Only this length is scaled by PitchMultiplier, and each flag sits 25 of these past
            // its corner inset, so the multiplier moves all four flags along their edges.
            var thickUnit = ConvertMmToDocUnit(thickMm * PitchMultiplier, docUnit);
            var flagHeightUnit = ConvertMmToDocUnit(heightMm, docUnit);
            var flagWidthUnit = ConvertMmToDocUnit(thickMm, docUnit);
            // The corner inset grows with the flag height.
            var cornerOffset = ConvertMmToDocUnit(heightMm + ExtraInsetMm, docUnit);
            var flagPortionLength = ConvertMmToDocUnit(10d, docUnit);
            var flagMarkerWidth = ConvertMmToDocUnit(3d, docUnit);
            var cyan = CreateCmykColor(100, 0, 0, 0);
            var red = CreateCmykColor(0, 100, 100, 0);

            // Top-left flag
            DrawDoubleFlag(layers.FlagCyan, left + cornerOffset + 25d * thickUnit + flagWidthUnit / 2 + flagPortionLength, top - flagHeightUnit / 2, 1, 0, flagMarkerWidth, flagHeightUnit, cyan, docUnit);
            // Bottom-right flag
            DrawDoubleFlag(layers.FlagCyan, right - cornerOffset - 25d * thickUnit - flagWidthUnit / 2 - flagPortionLength, bottom + flagHeightUnit / 2, -1, 0, flagMarkerWidth, flagHeightUnit, cyan, docUnit);
            // Top-right flag
            DrawDoubleFlag(layers.FlagRed, right - flagHeightUnit / 2, top - cornerOffset - 25d * thickUnit - flagWidthUnit / 2 - flagPortionLength, 0, -1, flagMarkerWidth, flagHeightUnit, red, docUnit);
            // Bottom-left flag
            DrawDoubleFlag(layers.FlagRed, left + flagHeightUnit / 2, bottom + cornerOffset + 25d * thickUnit + flagWidthUnit / 2 + flagPortionLength, 0, 1, flagMarkerWidth, flagHeightUnit, red, docUnit);
        }
    }
}
