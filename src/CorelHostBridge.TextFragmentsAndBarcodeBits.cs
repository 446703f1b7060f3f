using System;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        // Corel automation drifts a little between CorelDRAW builds. This helper tries the known text-fragment
        // fill APIs in turn, preferring Fill.ApplyUniformFill over the plain Color properties.
        private static bool TryApplyTextFragmentFill(dynamic fragment, dynamic color)
        {
            if (fragment == null || color == null)
            {
                return false;
            }

            // Returns false only when every signature throws. Failures are swallowed, not
            // reported.
            try
            {
                fragment.Fill.ApplyUniformFill(color);
                return true;
            }
            catch
            {
                // try the next known signature
            }

            try
            {
                fragment.Color = color;
                return true;
            }
            catch
            {
                // try the next known signature
            }

            try
            {
                fragment.Fill.Color = color;
                return true;
            }
            catch
            {
                // try the fill of the fragment's story
            }

            try
            {
                fragment.Text.Story.Fill.ApplyUniformFill(color);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Move by delta when supported; fall back to position assignment for other Corel automation surfaces.
        private static void TryMoveShapeBy(dynamic shape, double dx, double dy)
        {
            if (shape == null)
            {
                return;
            }

            try
            {
                shape.Move(dx, dy);
                return;
            }
            catch
            {
                // try next known API
            }

            try
            {
                shape.Translate(dx, dy);
                return;
            }
            catch
            {
                // try next known API
            }

            try
            {
                // X is written before Y is read. If only the Y write fails, the shape has moved
                // horizontally only.
                shape.PositionX = ((double)shape.PositionX) + dx;
                shape.PositionY = ((double)shape.PositionY) + dy;
            }
            catch
            {
                // CorelDRAW did not allow this low-level movement
            }
        }

        private static int PopCount32(int value)
        {
            uint x = (uint)value;
            int count = 0;
            while (x != 0)
            {
                count += (int)(x & 1);
                x >>= 1;
            }
            return count;
        }

        private static string OrientBits(int id, string side)
        {
            // The side is first remapped into the designer's working frame; the orientation bits then
            // depend on that side and on the parity of the id's set bits.
            side = RemapBarcodeSideForCorelFrame(side);
            // The cast to uint in PopCount32 makes the shift logical, so negative ids still end
            // the loop.
            bool odd = (PopCount32(id) % 2) == 1;

            if (!odd) // even bit count
            {
                if (side == "BOTTOM") return "000";
                if (side == "LEFT") return "011";
                if (side == "TOP") return "110";
                if (side == "RIGHT") return "101";
            }
            else // odd bit count
            {
                if (side == "BOTTOM") return "100";
                if (side == "LEFT") return "111";
                if (side == "TOP") return "010";
                if (side == "RIGHT") return "001";
            }

            // An unknown side falls through to "000" whatever the parity.
            return "000";
        }

        private static string RemapBarcodeSideForCorelFrame(string side)
        {
            if (side == "TOP") return "RIGHT";
            if (side == "RIGHT") return "BOTTOM";
            if (side == "BOTTOM") return "LEFT";
            if (side == "LEFT") return "TOP";
            return side;
        }

        private static bool ShouldDrawBarcodeSlot(int slot, int id, string side)
        {
            // Slots run 0 to 25 counted from the other end. Slots 25, 1 and 0 (indexes 0, 24, 25)
            // are always drawn. Any slot outside 0 to 25 gives false.
            int index = 25 - slot;
            if (index == 0 || index == 24 || index == 25)
            {
                return true;
            }

            string orient = OrientBits(id, side);
            if (index >= 1 && index <= 3)
            {
                // Slots 24 to 22 show the three orientation characters in order.
                return orient[index - 1] == '1';
            }

            if (index >= 4 && index <= 23)
            {
                // Indexes 4 to 23 carry id bits 19 down to 0, most significant first, so index 4
                // reads bit 19 and index 23 reads bit 0. Higher id bits never appear.
                return ((id >> (23 - index)) & 1) == 1;
            }

            return false;
        }

        private static string DateString()
        {
            // Uses local time, not UTC.
            return DateTime.Now.ToString("dd.MM.yy", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string ShortName(string name)
        {
            // Only the last extension is removed, so "a.b.txt" becomes "a.b". Null becomes empty.
            string clean = System.Text.RegularExpressions.Regex.Replace(name ?? string.Empty, "\\.[^\\.]+$", string.Empty);
            return clean.Length <= 15 ? clean : clean.Substring(0, 15);
        }

        private static string FormatHeight(double mm)
        {
            double rounded = Math.Round(mm * 100.0) / 100.0;
            // Whole values drop the decimals: 12.004 rounds to 12 and gives "12мм". Other values
            // keep up to two decimals with a comma: 12.345 gives "12,35мм".
            string text = rounded == Math.Round(mm)
                ? Math.Round(mm).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : rounded.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
            return text + "мм";
        }
    }
}
