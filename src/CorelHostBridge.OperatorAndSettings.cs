/*
 * Patches per-ID HPGL job files in a DT folder and holds the helpers for settings, ID reservation
 * and input parsing. ExecuteOperator and ResetActiveOperator parse the ID, take the DT folder from
 * the argument or DefaultDtPath, find the file at dtPath/id/id, rewrite its first JR0 command
 * through ReplaceFirstJr0, and save it through WriteTextFileAtomic. ReserveId takes lastId from a
 * dictionary read by LoadSettingsIni, pulls it into the allowed range and searches the DT folder
 * for an ID that has no job folder yet. SaveSettingsIni writes such a dictionary back as sorted
 * key=value lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        /// <summary>
        /// All three numbers are checked before any disk access, so a bad copy count fails with no
        /// file touched. Unlike the reset, a missing DT folder or HPGL file throws here.
        /// </summary>
        public OperatorPatchResult ExecuteOperator(string operatorId, string copiesCyan, string copiesRed, string dtPath)
        {
            int id = ParsePositiveInt(operatorId, "Номер ID");
            int cyan = ParsePositiveInt(copiesCyan, "Количество копий");
            int red = ParsePositiveInt(copiesRed, "Количество копий");
            string resolvedPath = TrimOrDefault(dtPath, DefaultDtPath);
            if (!Directory.Exists(resolvedPath))
            {
                throw new InvalidOperationException("Папка DT не найдена");
            }

            string hpgl = HpglFileForId(resolvedPath, id);
            if (!File.Exists(hpgl))
            {
                throw new InvalidOperationException("ID не найден");
            }

            // Red goes before cyan in the JR0 command: red 2 and cyan 3 turn "JR0,1,1;" into
            // "JR0,2,3;". If the file has no JR0 command this throws before anything is written.
            string content = ReplaceFirstJr0(File.ReadAllText(hpgl, Encoding.UTF8), red, cyan);
            WriteTextFileAtomic(hpgl, content);
            return new OperatorPatchResult
            {
                Id = id,
                HpglPath = hpgl,
                CopiesRed = red,
                CopiesCyan = cyan,
                Reset = false,
                Skipped = false
            };
        }

        /// <summary>
        /// The DT folder is not checked here. A missing HPGL file returns Skipped=true instead of
        /// throwing, so resetting an ID whose job is gone changes nothing. A bad ID, or a file with
        /// no JR0 command, still throws.
        /// </summary>
        public OperatorPatchResult ResetActiveOperator(string operatorId, string dtPath)
        {
            int id = ParsePositiveInt(operatorId, "Номер ID");
            string resolvedPath = TrimOrDefault(dtPath, DefaultDtPath);
            string hpgl = HpglFileForId(resolvedPath, id);
            if (!File.Exists(hpgl))
            {
                return new OperatorPatchResult { Id = id, HpglPath = hpgl, CopiesRed = 1, CopiesCyan = 1, Reset = false, Skipped = true };
            }

            string content = ReplaceFirstJr0(File.ReadAllText(hpgl, Encoding.UTF8), 1, 1);
            WriteTextFileAtomic(hpgl, content);
            return new OperatorPatchResult { Id = id, HpglPath = hpgl, CopiesRed = 1, CopiesCyan = 1, Reset = true, Skipped = false };
        }

        /// <summary>
        /// Returns the first non-empty range from ActiveSelectionRange, then SelectionRange.
        /// Exceptions from either property are swallowed, and null means nothing is selected.
        /// </summary>
        private static dynamic GetSelectionRange(dynamic doc)
        {
            try
            {
                dynamic range = doc.ActiveSelectionRange;
                if (range != null && (int)range.Count > 0)
                {
                    return range;
                }
            }
            catch
            {
                // Compatibility fallback below.
            }

            try
            {
                dynamic range = doc.SelectionRange;
                if (range != null && (int)range.Count > 0)
                {
                    return range;
                }
            }
            catch
            {
                // No selection.
            }

            return null;
        }

        private static string SettingsFilePath()
        {
            // The folder is created on every call, so callers can write settings.ini without
            // checking that it exists.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mimaki_IDCut");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "settings.ini");
        }

        private static Dictionary<string, string> LoadSettingsIni(string path)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            // A null or empty path, or a missing file, yields an empty dictionary rather than an
            // error.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return values;
            }

            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            foreach (string item in lines)
            {
                // The lazy key stops at the first '=' and is trimmed, and the value is the rest of
                // the line. Lines with no '=' or with an empty key are skipped. A repeated key
                // keeps its last value, and keys are case-sensitive.
                Match match = Regex.Match(item ?? string.Empty, @"^\s*([^=]+?)\s*=\s*(.*)\s*$");
                if (match.Success)
                {
                    values[match.Groups[1].Value] = match.Groups[2].Value;
                }
            }

            return values;
        }

        private static void SaveSettingsIni(string path, Dictionary<string, string> values)
        {
            List<string> keys = new List<string>(values.Keys);
            keys.Sort(StringComparer.Ordinal);
            List<string> lines = new List<string>(keys.Count);
            foreach (string key in keys)
            {
                lines.Add(key + "=" + values[key]);
            }

            // The whole file is rewritten with keys in ordinal order, joined by "\n" with no
            // trailing newline, as UTF-8 without a BOM.
            File.WriteAllText(path, string.Join("\n", lines), new UTF8Encoding(false));
        }

        private static string GetSetting(Dictionary<string, string> values, string key)
        {
            string value;
            // Gives null when the dictionary is null, the key is empty or the key is absent.
            return values != null && !string.IsNullOrEmpty(key) && values.TryGetValue(key, out value) ? value : null;
        }

        private static int ReserveId(Dictionary<string, string> settings, int rangeStart, int rangeEnd, string dtPath)
        {
            // A missing or unparsable lastId falls back to rangeStart - 1, which makes rangeStart the
            // first candidate.
            int last = NormalizeCounterLast(ParseIntOrDefault(GetSetting(settings, "lastId"), rangeStart - 1), rangeStart, rangeEnd);
            // Nothing is written back to lastId here. Example: with range 100–199 and lastId "150"
            // the search starts at 151. A lastId of "250" becomes 99, so the search starts at 100.
            return FindNextAvailableId(last, rangeStart, rangeEnd, dtPath);
        }

        private static int NormalizeCounterLast(int last, int rangeStart, int rangeEnd)
        {
            return last < rangeStart || last > rangeEnd ? rangeStart - 1 : last;
        }

        /// <summary>
        /// Scans upward from last+1 to rangeEnd, then downward from rangeEnd to rangeStart, and
        /// returns the first ID with no job folder. Example: range 1–5, last 4, folder 5 present:
        /// the upward pass finds 5 taken, the downward pass skips 5 and returns 4. It throws only
        /// when every ID in the range has a folder.
        /// </summary>
        private static int FindNextAvailableId(int last, int rangeStart, int rangeEnd, string dtPath)
        {
            if (string.IsNullOrEmpty(dtPath) || !Directory.Exists(dtPath))
            {
                throw new InvalidOperationException("Папка DT не найдена: " + dtPath);
            }

            for (int id = last + 1; id <= rangeEnd; id++)
            {
                if (!DtJobExists(dtPath, id))
                {
                    return id;
                }
            }

            for (int id = rangeEnd; id >= rangeStart; id--)
            {
                if (!DtJobExists(dtPath, id))
                {
                    return id;
                }
            }

            throw new InvalidOperationException("[RANGE_EXCEEDED] Диапазон исчерпан");
        }

        private static bool DtJobExists(string dtPath, int id)
        {
            // A job counts as present when its folder exists, whether or not the HPGL file inside
            // it does.
            return Directory.Exists(Path.Combine(dtPath, id.ToString(CultureInfo.InvariantCulture)));
        }

        private static string HpglFileForId(string dtPath, int id)
        {
            string value = id.ToString(CultureInfo.InvariantCulture);
            // Example: id 42 under D:\DT gives D:\DT\42\42, a folder and a file both named by the
            // ID, with no extension.
            return Path.Combine(dtPath, value, value);
        }

        private static string ReplaceFirstJr0(string content, int redCopies, int cyanCopies)
        {
            // Matches JR0, then two unsigned integers separated by commas with optional
            // whitespace, then a semicolon, in any letter case. The replace below changes only the
            // first match.
            Regex regex = new Regex(@"JR0\s*,\s*\d+\s*,\s*\d+\s*;", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!regex.IsMatch(content ?? string.Empty))
            {
                throw new InvalidOperationException("Отредактировать невозможно.");
            }

            return regex.Replace(content, "JR0," + redCopies.ToString(CultureInfo.InvariantCulture) + "," + cyanCopies.ToString(CultureInfo.InvariantCulture) + ";", 1);
        }

        private static void WriteTextFileAtomic(string path, string content)
        {
            // The content is written in full to path.tmp first, so a failure while writing leaves
            // the original file as it was. An old .tmp left from an earlier run is overwritten.
            string tempPath = path + ".tmp";
            File.WriteAllText(tempPath, content, new UTF8Encoding(false));
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(tempPath, path);
        }

        private static int ParseRangeStart(string value)
        {
            // int.MinValue as the fallback makes text that does not parse fail the 1..MaxId check.
            int parsed = ParseIntOrDefault(value, int.MinValue);
            if (parsed < 1 || parsed > MaxId)
            {
                throw new InvalidOperationException("Неверное начало диапазона ID");
            }

            return parsed;
        }

        private static int ParseRangeEnd(string value, int rangeStart)
        {
            int parsed = ParseIntOrDefault(value, int.MinValue);
            // The end may equal the start, which gives a range of one ID.
            if (parsed < rangeStart || parsed > MaxId)
            {
                throw new InvalidOperationException("Неверный конец диапазона ID");
            }

            return parsed;
        }

        private static int ParsePositiveInt(string value, string label)
        {
            string trimmed = StringTrim(value);
            // The digit-only check rejects signs, inner spaces and decimals that int.TryParse
            // alone would accept, such as "+5" or "-1". TryParse then catches zero and values
            // above int.MaxValue.
            if (!Regex.IsMatch(trimmed, @"^\d+$"))
            {
                throw new InvalidOperationException(label + ": введите целое число >= 1");
            }

            int parsed;
            if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) || parsed < 1)
            {
                throw new InvalidOperationException(label + ": введите целое число >= 1");
            }

            return parsed;
        }

        private static int ParseIntOrDefault(string value, int fallback)
        {
            int parsed;
            return int.TryParse(StringTrim(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }

        private static double ParseMm(string value, string error)
        {
            double parsed;
            // Commas become dots, so "12,5" and "12.5" both parse as 12.5. NumberStyles.Float also
            // allows an exponent but no thousands separators.
            if (!double.TryParse(StringTrim(value).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                throw new InvalidOperationException(error);
            }

            return parsed;
        }

        private static string TrimOrDefault(string value, string fallback)
        {
            string trimmed = StringTrim(value);
            // Null, empty or whitespace-only input gives the fallback.
            return trimmed.Length > 0 ? trimmed : fallback;
        }

        private static string StringTrim(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        private string NextFcLayerName(dynamic doc)
        {
            int max = 0;
            // ScanFcLayerNumbers may only raise max through the ref. If it reports 3 the name ends
            // in FC4, and if nothing is found it ends in FC1.
            ScanFcLayerNumbers(doc, ref max);
            return "Слой резки FC" + (max + 1).ToString(CultureInfo.InvariantCulture);
        }
    }
}
