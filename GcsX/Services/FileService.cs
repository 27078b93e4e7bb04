/*
 * Reads and writes plain-text parameter files of name/value lines, leaving out calibration,
 * identity, statistics and device-id parameters in both directions. GetExclusionReason holds the
 * name rules, and ShouldExclude adds an optional read-only check from the metadata service. Both
 * SaveParameters and LoadParametersDetailed call ShouldExclude, so excluded names are neither
 * exported nor imported. Saving writes comment headers, including an optional identity header and
 * incomplete marker, which loading recognizes and reports in ParamLoadResult rather than applying.
 * Loading accepts plain, comma-separated and five-column lines and records dropped lines,
 * duplicates and decimal-comma repairs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GcsX.Models;

namespace GcsX.Services
{
    public sealed record ParamFileHeader(string? Vehicle, string? Firmware, string? Board)
    {
        /// <summary>
        /// Matches the line written by Format: FW and Board are optional but must follow Vehicle in
        /// that order, and each value is one non-space token.
        /// </summary>
        private static readonly Regex Line = new(
            @"^#\s*Vehicle:\s*(?<v>\S+)(?:\s+FW:\s*(?<f>\S+))?(?:\s+Board:\s*(?<b>\S+))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Unknown fields are written as "?", which TryParse maps back to null, so nulls survive a
        /// save and load.
        /// </summary>
        public string Format() => $"# Vehicle: {Vehicle ?? "?"} FW: {Firmware ?? "?"} Board: {Board ?? "?"}";

        public static ParamFileHeader? TryParse(string line)
        {
            var m = Line.Match(line);
            if (!m.Success) return null;
            // A group that did not match and a literal "?" both become null.
            static string? G(Group g) => g.Success && g.Value != "?" ? g.Value : null;
            return new ParamFileHeader(G(m.Groups["v"]), G(m.Groups["f"]), G(m.Groups["b"]));
        }

        /// <summary>연결된 비행체와 어긋나는 축.</summary>
        public IReadOnlyList<string> Mismatches(ParamFileHeader connected)
        {
            var result = new List<string>();
            // An axis is reported only when both sides are known and differ ignoring case; a null
            // on either side never counts. Example: a file Board of "?" parses to null, so no
            // Board entry is added whatever the vehicle reports.
            static void One(string label, string? file, string? live, List<string> into)
            {
                if (file != null && live != null && !string.Equals(file, live, StringComparison.OrdinalIgnoreCase))
                    into.Add($"{label}: file {file} / vehicle {live}");
            }
            One("Vehicle", Vehicle, connected.Vehicle, result);
            One("Firmware", Firmware, connected.Firmware, result);
            One("Board", Board, connected.Board, result);
            return result;
        }
    }

    /// <summary>
    /// .param 불러오기 결과 + 전체 진단(N건은 조용히 빼지 않고 보고).
    /// </summary>
    public sealed class ParamLoadResult
    {
        /// <summary>
        /// Keys compare case-insensitively, so "RATE" and "rate" share one entry and the second one
        /// counts as a duplicate.
        /// </summary>
        public Dictionary<string, float> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> SkippedLines { get; } = new();
        public List<string> Duplicates { get; } = new();
        public int CommaDecimalLines { get; set; }
        public int ExcludedCount { get; set; }
        public ParamFileHeader? Header { get; set; }
        public string? IncompleteMarker { get; set; }
    }

    public class FileService
    {
        /// <summary>
        /// Any name starting with one of these is excluded; GetExclusionReason checks this list
        /// before the patterns.
        /// </summary>
        private static readonly string[] ExcludedPrefixes = new[] {
            "STAT_", "SYSID_", "INS_ACCOFFS_", "INS_GYROFFS_", "INS_ACC2OFFS_", "INS_GYR2OFFS_", "INS_ACC3OFFS_", "INS_GYR3OFFS_",
            "COMPASS_OFS_", "COMPASS_OFS2_", "COMPASS_OFS3_"
        };

        private static readonly (Regex Pattern, string Reason)[] ExcludedPatterns = new[]
        {
            (new Regex(@"^INS_(ACC|GYR)\d?OFFS_", RegexOptions.IgnoreCase | RegexOptions.Compiled), "IMU offset calibration"),
            (new Regex(@"^INS_ACC\d?SCAL_", RegexOptions.IgnoreCase | RegexOptions.Compiled), "accelerometer scale calibration"),
            (new Regex(@"^INS_TCAL", RegexOptions.IgnoreCase | RegexOptions.Compiled), "IMU temperature calibration"),
            (new Regex(@"^INS_\w*CALTEMP", RegexOptions.IgnoreCase | RegexOptions.Compiled), "IMU calibration temperature"),
            (new Regex(@"^INS_(ACC|GYR)\d?_ID$", RegexOptions.IgnoreCase | RegexOptions.Compiled), "IMU device id"),
            (new Regex(@"^COMPASS_DIA\d?_", RegexOptions.IgnoreCase | RegexOptions.Compiled), "compass diagonal calibration"),
            (new Regex(@"^COMPASS_ODI\d?_", RegexOptions.IgnoreCase | RegexOptions.Compiled), "compass off-diagonal calibration"),
            (new Regex(@"^COMPASS_MOT\d?_", RegexOptions.IgnoreCase | RegexOptions.Compiled), "compass motor compensation"),
            (new Regex(@"^COMPASS_DEV_ID\d*$", RegexOptions.IgnoreCase | RegexOptions.Compiled), "compass device id"),
            (new Regex(@"^COMPASS_PRIO\d_ID$", RegexOptions.IgnoreCase | RegexOptions.Compiled), "compass priority device id"),
            (new Regex(@"_DEV_?ID\d*$", RegexOptions.IgnoreCase | RegexOptions.Compiled), "device id (BARO*_DEVID, ARSPD*_DEVID, ...)"),
        };

        public static string? GetExclusionReason(string name)
        {
            // A prefix hit picks only among three reasons: STAT_, SYSID_, and every other prefix
            // in the list as sensor offset calibration.
            if (ExcludedPrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                return name.StartsWith("STAT_", StringComparison.OrdinalIgnoreCase) ? "flight statistics" :
                       name.StartsWith("SYSID_", StringComparison.OrdinalIgnoreCase) ? "vehicle identity" : "sensor offset calibration";

            // Patterns are tried in order and the first match gives the reason. The last one
            // catches any name ending in _DEVID or _DEV_ID with optional digits, e.g. BARO2_DEVID.
            foreach (var (pattern, reason) in ExcludedPatterns)
            {
                if (pattern.IsMatch(name))
                {
                    return reason;
                }
            }
            return null;
        }

        /// <summary>
        /// Name rules are checked first. Metadata is consulted only when a service is given, and a
        /// name without metadata is kept.
        /// </summary>
        public static bool ShouldExclude(string name, ParameterMetadataService? metadataService = null)
        {
            if (GetExclusionReason(name) != null) return true;

            if (metadataService != null)
            {
                var meta = metadataService.GetMetadata(name);
                if (meta != null && meta.IsReadOnly) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the number of parameter lines written, which leaves out filtered names and so
        /// can be less than parameters.Count. Disposing the writer at the end also closes the given
        /// stream.
        /// </summary>
        public int SaveParameters(Stream stream, IDictionary<string, float> parameters, ParameterMetadataService? metadataService = null,
                                  ParamFileHeader? header = null, string? incompleteMarker = null)
        {
            using var writer = new StreamWriter(stream);
            writer.WriteLine("# GCS X Parameter Export");
            writer.WriteLine($"# Saved: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

            // 식별 헤더 — 비교/진단 기준.
            if (header != null) writer.WriteLine(header.Format());
            // Written as a comment line; LoadParametersDetailed reads the text after "#
            // INCOMPLETE" back into IncompleteMarker.
            if (incompleteMarker != null) writer.WriteLine("# INCOMPLETE " + incompleteMarker);
            
            int count = 0;
            foreach (var kvp in parameters.OrderBy(k => k.Key))
            {
                if (ShouldExclude(kvp.Key, metadataService)) continue;
                
                // The name is left-aligned in 16 columns, and invariant culture keeps a dot as the
                // decimal separator, e.g. "0.05".
                writer.WriteLine($"{kvp.Key,-16} {kvp.Value.ToString(CultureInfo.InvariantCulture)}");
                count++;
            }
            return count;
        }

        public Dictionary<string, float> LoadParameters(Stream stream, ParameterMetadataService? metadataService = null)
            => LoadParametersDetailed(stream, metadataService).Values;

        /// <summary>
        /// Lines are counted from 1 for the diagnostics. Comment lines are checked only for the
        /// identity header and incomplete marker, and a later header replaces an earlier one.
        /// </summary>
        public ParamLoadResult LoadParametersDetailed(Stream stream, ParameterMetadataService? metadataService = null)
        {
            var r = new ParamLoadResult();
            using var reader = new StreamReader(stream);
            string? line;
            int lineNo = 0;
            
            while ((line = reader.ReadLine()) != null)
            {
                lineNo++;
                string trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;

                if (trimmed.StartsWith('#'))
                {
                    // 우리 헤더(# Vehicle: ... FW: ... Board: ...) — 계산하지 않고 보고만.
                    var h = ParamFileHeader.TryParse(trimmed);
                    if (h != null) r.Header = h;
                    else if (trimmed.StartsWith("# INCOMPLETE", StringComparison.OrdinalIgnoreCase))
                        r.IncompleteMarker = trimmed.Substring("# INCOMPLETE".Length).Trim();
                    continue;
                }

                // MP 스타일 인라인 주석 제거.
                int hash = trimmed.IndexOf('#');
                // An inline '#' cuts off the rest of the line, so "RATE 4 # note" becomes "RATE
                // 4".
                if (hash >= 0) trimmed = trimmed.Substring(0, hash).Trim();
                if (trimmed.Length == 0) continue;
                var parts = trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // Splits a comma-joined first token into name and value: "RATE,4" becomes ["RATE",
                // "4"]. "RATE," keeps only the name, so the next whitespace token, if any, becomes
                // the value.
                if (parts[0].Contains(','))
                {
                    var comma = parts[0].Split(new[] { ',' }, 2);
                    parts.RemoveAt(0);
                    parts.Insert(0, comma[0]);
                    if (comma[1].Length > 0) parts.Insert(1, comma[1]);   // 후반부는 값
                }

                string name, valStr;
                // Five or more tokens that start with two integers are read as columns, with name
                // and value in the third and fourth tokens, e.g. "1 1 RATE 4 9" gives RATE = 4.
                // Otherwise the first two tokens are used, and a lone token is recorded as
                // skipped.
                if (parts.Count >= 5 && IsInteger(parts[0]) && IsInteger(parts[1]))
                {
                    name = parts[2];
                    valStr = parts[3];
                }
                else if (parts.Count >= 2)
                {
                    name = parts[0];
                    valStr = parts[1];
                }
                else
                {
                    r.SkippedLines.Add($"line {lineNo}: {line.Trim()}");
                    continue;
                }

                // Excluded names are only counted, not listed. The check runs before parsing, so
                // an excluded line with a bad value is never reported as skipped.
                if (ShouldExclude(name, metadataService)) { r.ExcludedCount++; continue; }

                // Invariant parsing comes first. The comma fallback applies only to a value with
                // exactly one comma and no dot, so "0,05" becomes 0.05, while "1,000.5" and
                // "1,2,3" are skipped.
                if (!float.TryParse(valStr, NumberStyles.Float, CultureInfo.InvariantCulture, out float val))
                {
                    // "0,05"는 조용히 한 줄을 잃지 않는다 — 명확한 한 가지 형태만 1회 정규화.
                    if (IsLoneDecimalComma(valStr) &&
                        float.TryParse(valStr.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out val))
                    {
                        r.CommaDecimalLines++;
                        // 아래로 내려가 정상 처리
                    }
                    else
                    {
                        r.SkippedLines.Add($"line {lineNo}: {line.Trim()}");
                        continue;
                    }
                }
                // "NaN" and "Infinity" parse successfully under invariant culture, so they are
                // rejected here and listed as skipped.
                if (float.IsNaN(val) || float.IsInfinity(val)) { r.SkippedLines.Add($"line {lineNo}: {line.Trim()}"); continue; }
                // Each repeat of a name is recorded and the last value wins, so three lines for
                // one name give two Duplicates entries.
                if (r.Values.ContainsKey(name)) r.Duplicates.Add(name);  // 마지막 값이 우선
                r.Values[name] = val;
            }
            return r;
        }

        /// <summary>
        /// NumberStyles.None rejects signs, spaces and decimals, so only plain digit strings like
        /// "12" count for the column check.
        /// </summary>
        private static bool IsInteger(string s) => int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out _);

        /// <summary>
        /// True only for exactly one comma and no dot: "0,05" passes, while "1,234,5" and "1,5.0"
        /// do not.
        /// </summary>
        private static bool IsLoneDecimalComma(string s)
        {
            int first = s.IndexOf(',');
            return first >= 0 && first == s.LastIndexOf(',') && !s.Contains('.');
        }
    }
}
