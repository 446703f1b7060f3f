/*
 * Tests different ways of creating a spot colour and writes a small palette file. TrySpotMethod
 * and TryNamedSpotMethod each run a colour factory, check the result with IsAnySpotColor or
 * IsNamedSpotColor, and append one entry to a shared StringBuilder. They then return a
 * SpotColorProbe. Exceptions are turned into failed probes rather than being rethrown.
 * EnsureMirevikSpotPaletteFile writes a fixed XML palette and returns its path.
 */
using System;
using System.IO;
using System.Text;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        /// <summary>
        /// The caller's detail builder is shared across calls, and each call adds one
        /// "method=result; " entry. Detail copies the whole builder so far, so after "a=ok; " a
        /// second probe reports "a=ok; b=notSpot(...); ".
        /// </summary>
        private static SpotColorProbe TrySpotMethod(string method, StringBuilder detail, Func<object> create, bool requireMirevik)
        {
            try
            {
                var color = create();
                // The dynamic casts choose the overloads of DescribeColor and the checks from the
                // color's runtime type. A binding failure here throws and is handled by the catch
                // below.
                string description = DescribeColor((dynamic)color);
                bool anySpot = IsAnySpotColor((dynamic)color);
                bool mirevik = IsMirevikSpotColor((dynamic)color);
                // With requireMirevik, the attempt only succeeds for the "mirevik" ink;
                // otherwise any spot ink is enough.
                var applied = requireMirevik ? mirevik : anySpot;
                detail.Append(method).Append("=").Append(applied ? "ok" : "notSpot(" + description + ")").Append("; ");
                return new SpotColorProbe { Color = color, Applied = applied, IsMirevik = mirevik, Method = method, Detail = detail.ToString() };
            }
            catch (Exception ex)
            {
                // This covers exceptions from create or from any of the checks. If create
                // succeeded but a check failed, the created color is dropped and Color is null.
                detail.Append(method).Append("=").Append(ex.Message).Append("; ");
                return new SpotColorProbe { Color = null, Applied = false, IsMirevik = false, Method = method, Detail = detail.ToString() };
            }
        }

        /// <summary>
        /// Like TrySpotMethod, but success needs the spot ink named colorName; IsMirevik is still
        /// reported separately.
        /// </summary>
        private static SpotColorProbe TryNamedSpotMethod(string method, StringBuilder detail, Func<object> create, string colorName)
        {
            try
            {
                var color = create();
                string description = DescribeColor((dynamic)color);
                bool applied = IsNamedSpotColor((dynamic)color, colorName);
                detail.Append(method).Append("=").Append(applied ? "ok" : "notSpot(" + description + ")").Append("; ");
                // IsMirevik is checked on its own, so a probe can fail for colorName yet still
                // report the "mirevik" ink. When colorName is "mirevik", both values agree.
                return new SpotColorProbe { Color = color, Applied = applied, IsMirevik = IsMirevikSpotColor((dynamic)color), Method = method, Detail = detail.ToString() };
            }
            catch (Exception ex)
            {
                detail.Append(method).Append("=").Append(ex.Message).Append("; ");
                return new SpotColorProbe { Color = null, Applied = false, IsMirevik = false, Method = method, Detail = detail.ToString() };
            }
        }

        private static string EnsureMirevikSpotPaletteFile()
        {
            // CreateDirectory does nothing if the folder already exists, so repeated calls are
            // fine.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirevik", "CorelPanel");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "mirevik_spot.xml");
            var xml = "<?xml version=\"1.0\"?>\r\n" +
                      "<palette guid=\"d7a3d21a-4737-4a69-98d3-6f617a57dc01\" name=\"MIREVIK\" prefix=\"\">\r\n" +
                      "\t<colorspaces>\r\n" +
                      "\t\t<cs name=\"mirevik\" fixedID=\"0\" version=\"2440\">\r\n" +
                      "\t\t\t<color cs=\"CMYK\" tints=\"0,1,1,0\"/>\r\n" +
                      "\t\t</cs>\r\n" +
                      "\t\t<cs name=\"MimakiFCRM\" fixedID=\"1\" version=\"2440\">\r\n" +
                      "\t\t\t<color cs=\"CMYK\" tints=\"1,1,1,1\"/>\r\n" +
                      "\t\t</cs>\r\n" +
                      "\t</colorspaces>\r\n" +
                      "\t<colors>\r\n" +
                      "\t\t<page>\r\n" +
                      "\t\t\t<color cs=\"mirevik\" name=\"mirevik\" tints=\"1\"/>\r\n" +
                      "\t\t\t<color cs=\"MimakiFCRM\" name=\"MimakiFCRM\" tints=\"1\"/>\r\n" +
                      "\t\t</page>\r\n" +
                      "\t</colors>\r\n" +
                      "</palette>\r\n";
            // The file is rewritten on every call, replacing any earlier contents.
            // UTF8Encoding(false) writes no byte-order mark, which matches the bare XML
            // declaration.
            File.WriteAllText(file, xml, new UTF8Encoding(false));
            return file;
        }

        private static bool IsMirevikSpotColor(dynamic color)
        {
            return IsNamedSpotColor(color, "mirevik");
        }

        private static bool IsNamedSpotColor(dynamic color, string expectedName)
        {
            // Colors that are not spot colors return false before any name is read.
            if (!IsAnySpotColor(color))
            {
                return false;
            }

            // SpotColorName is used first. Name is read only when it gives null or empty, and
            // SafeString is passed null as its fallback value.
            var inkName = SafeString(() => (string)color.SpotColorName, null);
            if (string.IsNullOrEmpty(inkName))
            {
                inkName = SafeString(() => (string)color.Name, null);
            }

            // The match ignores case, so "MIREVIK" and "mirevik" are treated alike; a null name
            // never equals a non-null expected name.
            return string.Equals(inkName, expectedName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
