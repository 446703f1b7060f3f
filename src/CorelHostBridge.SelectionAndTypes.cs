/*
 * Reads the selection count from a late-bound COM document, trying several accessors and falling
 * back between them. It also turns string getters and unit codes into text that never throws. It
 * declares plain holders for page bounds, shape edges and barcode layer groups. Those holders have
 * no initializers, so every field starts at its default.
 */
using System;
using System.Collections.Generic;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        /// <summary>
        /// Tries three accessors in turn and returns the first non-null count. Returns -1 with
        /// error set if none of them yields one.
        /// </summary>
        private static int TryGetSelectionCount(dynamic doc, out string error)
        {
            error = null;
            // Dynamic member access throws at runtime when the property is missing, so each
            // attempt gets its own try and a failure moves on to the next.
            try { dynamic sr = doc.ActiveSelectionRange;  if (sr != null) return (int)sr.Count; }
            catch { }
            try { dynamic sr = doc.SelectionRange;        if (sr != null) return (int)sr.Count; }
            catch { }
            try { dynamic s  = doc.ActiveSelection;
                  if (s != null) { dynamic sh = s.Shapes; if (sh != null) return (int)sh.Count; } }
            catch (Exception ex) { error = ex.Message; }
            // Only the third accessor records an exception message. If it simply returned null,
            // this generic text is used instead.
            if (error == null) error = "no selection accessor on Document (tried ActiveSelectionRange / SelectionRange / ActiveSelection)";
            return -1;
        }

        // Defensive accessor wrappers — Corel's COM enums sometimes reject
        // .ToString() and the surrounding scan should never fail on one bad
        // property. Strings come back as the fallback / "unit(N)" rather than exceptions.

        private static string SafeString(Func<string> f, string fallback = null)
        {
            // Both null and empty results map to the fallback, so callers test one value for
            // "nothing".
            try { string s = f(); return string.IsNullOrEmpty(s) ? fallback : s; }
            catch { return fallback; }
        }

        private static string FormatUnit(int cdrUnit)
        {
            // Anything unrecognised falls back to "unit(N)" so we still see the code.
            switch (cdrUnit)
            {
                // The codes are CorelDRAW's cdrUnit values.
                case 0:  return "tenth micron";
                case 1:  return "inch";
                case 2:  return "feet";
                case 3:  return "mm";
                case 4:  return "cm";
                case 5:  return "pixel";
                case 6:  return "mile";
                case 7:  return "m";
                case 8:  return "km";
                case 9:  return "didot";
                case 10: return "agate";
                case 11: return "yard";
                case 12: return "pica";
                case 13: return "cicero";
                case 14: return "points";
                // Example: 15 becomes "unit(15)".
                default: return "unit(" + cdrUnit + ")";
            }
        }

        /// <summary>
        /// Page bounds are held as origin plus size, while ShapeBox holds the four edge
        /// coordinates.
        /// </summary>
        private sealed class PageBox
        {
            public double X;
            public double Y;
            public double Width;
            public double Height;
        }

        private sealed class ShapeBox
        {
            public double Left;
            public double Bottom;
            public double Right;
            public double Top;
        }

        /// <summary>
        /// Holds a root plus one group for each side and two flag groups; each stays null until
        /// assigned.
        /// </summary>
        private sealed class BarcodeLayers
        {
            public dynamic Root;
            public BarcodeGroup BarCodeTop;
            public BarcodeGroup BarCodeRight;
            public BarcodeGroup BarCodeBottom;
            public BarcodeGroup BarCodeLeft;
            public BarcodeGroup FlagCyan;
            public BarcodeGroup FlagRed;
        }

        private sealed class BarcodeGroup
        {
            public dynamic Layer;
            public string Name;
            /// <summary>
            /// Items is null until assigned, so it must be created before adding to it.
            /// </summary>
            public List<dynamic> Items;
        }
    }
}
