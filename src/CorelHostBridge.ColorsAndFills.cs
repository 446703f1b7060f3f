/*
 * Builds CMYK or RGB color objects through the host application and applies them to late-bound
 * shapes by trying several member forms in turn. Exceptions are swallowed throughout, so a failed
 * color comes back as null. A separate helper appends shapes to a barcode group, creating its item
 * list on first use.
 */
using System.Collections.Generic;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private static void AddShapeToBarcodeGroup(BarcodeGroup group, dynamic shape)
        {
            if (group == null || shape == null) return;
            if (group.Items == null) group.Items = new List<object>();
            group.Items.Add(shape);
        }

        private object CreateCmykColor(int c, int m, int y, int k)
        {
            // Any exception from the host becomes null, and TryApplyFill then treats it as nothing
            // to apply.
            try { return _app.CreateCMYKColor(c, m, y, k); }
            catch { return null; }
        }

        private object CreateRgbColor(int r, int g, int b)
        {
            try { return _app.CreateRGBColor(r, g, b); }
            catch { return null; }
        }

        private static void TryApplyFill(dynamic shape, dynamic color)
        {
            if (shape == null || color == null) return;
            // Each attempt returns on success, so a later form runs only after every earlier one
            // has thrown.
            try { shape.Fill.ApplyUniformFill(color); return; }
            catch { }
            try { shape.Fill.Color = color; return; }
            catch { }
            try { shape.Fill = color; } catch { }
        }

        private static void TryApplyOutlineAnySpot(dynamic shape, dynamic color, double width)
        {
            dynamic outline = SafeDynamic(() => shape.Outline);
            if (outline == null) return;
            // Unlike the fill path, each step runs whatever the earlier ones did, so width and
            // color may be set several times.
            try { outline.Width = width; } catch { }
            try { outline.Color = color; } catch { }
            try { outline.SetProperties(width, null, color); } catch { }
            try { outline.SetProperties(width, color); } catch { }
        }
    }
}
