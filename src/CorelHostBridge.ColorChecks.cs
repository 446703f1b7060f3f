/*
 * Inspects late-bound host color and selection objects without letting property failures escape.
 * It covers spot-color detection, a one-line diagnostic summary of a color, and the layer of a
 * selection's item at index 1. Each member reads dynamic properties inside guarded calls, so a
 * missing or failing property gives a default value instead of an exception.
 */
using System.Globalization;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private static bool IsAnySpotColor(dynamic color)
        {
            if (color == null)
            {
                return false;
            }

            var isSpotColor = false;
            try
            {
                isSpotColor = (bool)color.IsSpot;
            }
            catch
            {
            }

            // The Type-code check runs only when IsSpot was false or could not be read, so a true
            // IsSpot skips it.
            if (!isSpotColor)
            {
                try
                {
                    var type = (int)color.Type;
                    isSpotColor = type == 25 || type == 1 || type == 99;
                }
                catch
                {
                }
            }

            return isSpotColor;
        }

        private static string DescribeColor(dynamic color)
        {
            if (color == null)
            {
                return "null";
            }

            var name = SafeString(() => (string)color.Name, "");
            var spotName = SafeString(() => (string)color.SpotColorName, "");
            var spot = SafeString(() => ((bool)color.IsSpot).ToString(), "?");
            var type = SafeString(() => ((int)color.Type).ToString(CultureInfo.InvariantCulture), "?");
            return "name=" + name + ",spotName=" + spotName + ",isSpot=" + spot + ",type=" + type;
        }

        private static object GetSelectionBaseLayer(dynamic range)
        {
            try
            {
                // Count is read before indexing, so a null or empty range returns null without
                // touching range[1].
                if (range != null && (int)range.Count > 0)
                {
                    return range[1].Layer;
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
