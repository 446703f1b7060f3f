/*
 * Draws black bars in up to 26 slots along each side of a rectangle. A bar is drawn only when
 * ShouldDrawBarcodeSlot accepts the slot index, id and side name. Each bar is added to that side's
 * group, and the slots run clockwise from the top-left corner.
 */
namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private void DrawBarcodes(BarcodeLayers layers, int id, double left, double top, double right, double bottom, double heightMm, double thickMm, int docUnit)
        {
            // Millimetre sizes are converted to the document unit once, before the loop. The
            // margin keeps the first slot one bar height plus ExtraInsetMm away from its corner.
            double step = ConvertMmToDocUnit(PitchMultiplier * thickMm, docUnit);
            double barHeight = ConvertMmToDocUnit(heightMm, docUnit);
            double barWidth = ConvertMmToDocUnit(thickMm, docUnit);
            double margin = ConvertMmToDocUnit(heightMm + ExtraInsetMm, docUnit);
            dynamic black = CreateCmykColor(100, 100, 100, 100);

            // Slot i is centred margin + i*step from its starting corner. With margin 10 and step
            // 2, slot 3 sits 16 units in, and the barWidth/2 shift centres the bar there.
            for (int i = 0; i < 26; i++)
            {
                if (ShouldDrawBarcodeSlot(i, id, "TOP"))
                {
                    AddShapeToBarcodeGroup(layers.BarCodeTop, CreateFilledRect(layers.Root,
                        left + margin + i * step - barWidth / 2.0,
                        top,
                        barWidth,
                        barHeight,
                        black));
                }

                if (ShouldDrawBarcodeSlot(i, id, "RIGHT"))
                {
                    // Side bars swap width and height so they lie across their edge.
                    AddShapeToBarcodeGroup(layers.BarCodeRight, CreateFilledRect(layers.Root,
                        right - barHeight,
                        top - margin - i * step + barWidth / 2.0,
                        barHeight,
                        barWidth,
                        black));
                }

                if (ShouldDrawBarcodeSlot(i, id, "BOTTOM"))
                {
                    AddShapeToBarcodeGroup(layers.BarCodeBottom, CreateFilledRect(layers.Root,
                        right - margin - i * step - barWidth / 2.0,
                        bottom + barHeight,
                        barWidth,
                        barHeight,
                        black));
                }

                if (ShouldDrawBarcodeSlot(i, id, "LEFT"))
                {
                    AddShapeToBarcodeGroup(layers.BarCodeLeft, CreateFilledRect(layers.Root,
                        left,
                        bottom + margin + i * step + barWidth / 2.0,
                        barHeight,
                        barWidth,
                        black));
                }
            }
        }
    }
}
