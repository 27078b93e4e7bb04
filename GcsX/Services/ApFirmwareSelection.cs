using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GcsX.Models;
using MAVLink;

namespace GcsX.Services
{
    /// <summary>
    /// 펌웨어 선별 순수 로직 — UI를 제외한 부분을 테스트 가능한 정적 메서드로 분리.
    /// Channel→ReleaseType 매핑은 호환 키 "OFFICIAL"을 유지한다.
    /// </summary>
    public static class ApFirmwareSelection
    {
        public static readonly IReadOnlyDictionary<string, string> ReleaseMap =
            new Dictionary<string, string>
            {
                ["Stable"] = "OFFICIAL",
                ["Beta"] = "BETA",
                ["Dev"] = "DEV",
            };

        /// <summary>선택된 채널과 펌웨어의 ReleaseType이 일치하는지. ReleaseType이 없으면 false다.</summary>
        public static bool MatchesChannel(ApFirmwareInfo f, string channel)
        {
            var rt = f.ReleaseType;
            if (string.IsNullOrEmpty(rt))
                return false;
            // A null or unknown channel falls back to "OFFICIAL", so an unrecognised channel name
            // behaves like Stable.
            string target = ReleaseMap.TryGetValue(channel ?? "Stable", out var v) ? v : "OFFICIAL";
            // ArduPilot 매니페스트는 Stable 채널을 "STABLE-<major>.<minor>.<patch>"로 표기할 수 있다
            // (예: "STABLE-4.6.3") — "OFFICIAL" 채널은 이 항목들도 포함한다.
            if (string.Equals(rt, target, StringComparison.OrdinalIgnoreCase))
                return true;
            // Only the Stable mapping accepts "STABLE-" prefixes; Beta and Dev need an exact
            // case-insensitive match.
            return target == "OFFICIAL" && rt.StartsWith("STABLE-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>ReleaseType이 매핑된 릴리스 타입이거나 "STABLE-"로 시작하는지.</summary>
        public static bool IsSelectableRelease(ApFirmwareInfo f) =>
            f.ReleaseType is { } rt && (Contains(ReleaseMap, rt) || rt.StartsWith("STABLE-", StringComparison.OrdinalIgnoreCase));

        private static bool Contains(IReadOnlyDictionary<string, string> map, string value)
        {
            // The values are compared ordinal and case-sensitive, unlike MatchesChannel, so "beta"
            // is not selectable while it would match the Beta channel.
            foreach (var v in map.Values)
                if (v == value)
                    return true;
            return false;
        }

        /// <summary>VersionStr, Version, ReleaseType 순으로 처음 파싱되는 정렬 키. 실패 시 (0,0) — 항상 맨 뒤.</summary>
        public static Version VersionKey(ApFirmwareInfo f)
        {
            foreach (var s in new[] { f.VersionStr, f.Version, f.ReleaseType })
            {
                var v = ParseVersion(s);
                // The first field that parses above 0.0 wins; a later field is never consulted
                // once an earlier one yields a version.
                if (v > NoVersion) return v;
            }
            return NoVersion;
        }

        public static readonly Version NoVersion = new(0, 0);

        /// <summary>펌웨어 식별자(동일 항목 판단용) — CompanyBuild가 있으면 버전 + 빌드 번호,
        /// 없으면 MavType + 버전, 버전도 없으면 Url 또는 ReleaseType(둘 다 없으면 고유 값).</summary>
        public static string DedupeKey(ApFirmwareInfo f)
        {
            var v = VersionKey(f);
            // A build number makes two entries with the same version distinct: 4.6.3 with builds 7
            // and 8 give "4.6.3#7" and "4.6.3#8".
            if (f.CompanyBuild is int build)
                return $"{v}#{build}";
            // Without a version, Url or ReleaseType decide; when both are null a fresh Guid makes
            // the entry unique, so it is never removed as a duplicate.
            return v > NoVersion ? $"{f.MavType}|{v}" : f.Url ?? f.ReleaseType ?? Guid.NewGuid().ToString();
        }

        /// <summary>MAV_TYPE → 차량별 필터 그룹명.</summary>
        public static string VehicleGroupFor(MAV_TYPE type) => type switch
        {
            MAV_TYPE.HELICOPTER => "Heli",
            MAV_TYPE.QUADROTOR or MAV_TYPE.COAXIAL or MAV_TYPE.HEXAROTOR or MAV_TYPE.OCTOROTOR or MAV_TYPE.TRICOPTER or MAV_TYPE.DODECAROTOR => "Copter",
            MAV_TYPE.FIXED_WING or MAV_TYPE.VTOL_DUOROTOR or MAV_TYPE.VTOL_QUADROTOR or MAV_TYPE.VTOL_TILTROTOR => "Plane",
            MAV_TYPE.GROUND_ROVER or MAV_TYPE.SURFACE_BOAT => "Rover",
            MAV_TYPE.SUBMARINE => "Sub",
            MAV_TYPE.ANTENNA_TRACKER => "AntennaTracker",
            MAV_TYPE.AIRSHIP => "Blimp",
            _ => null
        };

        /// <summary>항목 집합을 CompanyBuild 유무로 나눠 각각 정렬·중복제거한 뒤,
        /// 버전 내림차순으로 병합한 리스트를 반환한다(같은 버전이면 CompanyBuild 항목이 먼저).</summary>
        public static List<ApFirmwareInfo> OrderForList(IEnumerable<ApFirmwareInfo> entries)
        {
            var src = entries.ToList();
            // Sorting before DistinctBy decides which duplicate survives: the first in order is
            // kept, so here an entry with Latest set beats an otherwise equal one.
            var noButton = src.Where(f => (f.CompanyBuild == null)).OrderByDescending(VersionKey).ThenByDescending(f => f.Latest).DistinctBy(DedupeKey).ToList();
            var withButton = src.Where(f => f.CompanyBuild != null).OrderByDescending(VersionKey).ThenByDescending(f => f.CompanyBuild).DistinctBy(DedupeKey).ToList();
            var merged = new List<ApFirmwareInfo>(noButton.Count + withButton.Count);
            int i = 0, j = 0;
            static Version max(IList<ApFirmwareInfo> list, int idx) => idx < list.Count ? VersionKey(list[idx]) : NoVersion;
            while (i < noButton.Count || j < withButton.Count)
            {
                // Using >= puts a CompanyBuild entry ahead of a non-build entry of equal version;
                // the merge assumes both lists are already in descending version order.
                if (j < withButton.Count && (i >= noButton.Count || max(withButton, j) >= max(noButton, i)))
                    merged.Add(withButton[j++]);
                else
                    merged.Add(noButton[i++]);
            }
            return merged;
        }

        /// <summary>느슨한 버전 파싱 — 문자열 안의 첫 "숫자.숫자[.숫자[.숫자]]"를 찾는다
        /// ("4.7.0-dev" 같은 접미사, 빈 값 대응).</summary>
        public static Version ParseVersion(string s)
        {
            if (!string.IsNullOrWhiteSpace(s))
            {
                // One to three dot groups are accepted, so "4.7.0-dev" yields 4.7.0 and a bare "4"
                // does not match and gives 0.0.
                var m = Regex.Match(s, @"\d+(?:\.\d+){1,3}");
                if (m.Success && Version.TryParse(m.Value, out var v))
                    return v;
            }
            return new Version(0, 0);
        }
    }
}
