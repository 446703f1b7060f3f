/*
 * Reads and resets an ID counter kept in a settings INI file and bounded by a parsed start and
 * end. GetCounter only reads the settings and searches for the next ID. ResetCounter writes the
 * range, an optional path and lastId back, so a later GetCounter reads lastId as start - 1.
 */
using System.Globalization;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        public CounterResult GetCounter(string dtPath, string rangeStart, string rangeEnd)
        {
            var start = ParseRangeStart(rangeStart);
            var end = ParseRangeEnd(rangeEnd, start);
            var settings = LoadSettingsIni(SettingsFilePath());
            // The default passed for a missing stored lastId is start - 1; for example, start 100
            // gives 99.
            var last = NormalizeCounterLast(ParseIntOrDefault(GetSetting(settings, "lastId"), start - 1), start, end);
            // The argument path takes priority over the stored dtPath, which takes priority over
            // DefaultDtPath.
            var resolvedDtPath = TrimOrDefault(dtPath, TrimOrDefault(GetSetting(settings, "dtPath"), DefaultDtPath));
            var nextId = FindNextAvailableId(last, start, end, resolvedDtPath);
            // LastId is derived from nextId, so the pair is always consecutive; for example,
            // NextId 105 gives LastId 104.
            return new CounterResult
            {
                LastId = nextId - 1,
                NextId = nextId,
            };
        }

        public CounterResult ResetCounter(string dtPath, string rangeStart, string rangeEnd)
        {
            var start = ParseRangeStart(rangeStart);
            var end = ParseRangeEnd(rangeEnd, start);
            var settings = LoadSettingsIni(SettingsFilePath());
            settings["rangeStart"] = start.ToString(CultureInfo.InvariantCulture);
            settings["rangeEnd"] = end.ToString(CultureInfo.InvariantCulture);
            // A null or empty dtPath keeps any stored path.
            if (!string.IsNullOrEmpty(dtPath))
            {
                settings["dtPath"] = dtPath;
            }

            // Storing start - 1 matches the returned NextId of start.
            settings["lastId"] = (start - 1).ToString(CultureInfo.InvariantCulture);
            SaveSettingsIni(SettingsFilePath(), settings);
            return new CounterResult
            {
                LastId = start - 1,
                NextId = start,
            };
        }
    }
}
