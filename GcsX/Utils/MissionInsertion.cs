using System;
using System.Collections.Generic;
using GcsX.Models;

namespace GcsX.Utils
{
    /// <summary>
    /// 미션 목록에서 항목을 넣을 자리를 정하는 도우미.
    /// </summary>
    public static class MissionInsertion
    {
        /// <summary>
        /// 새 항목을 넣을 인덱스.
        /// 마지막 항목이 RETURN_TO_LAUNCH / RTL / LAND이면 그 바로 앞, 아니면 목록 끝이다.
        /// </summary>
        public static int IndexBeforeTrailingReturn(IList<WaypointItem> items)
        {
            if (items.Count == 0) return 0;
            var last = items[items.Count - 1].Command;
            // Only the very last item is checked, ignoring case. A return or land earlier in the
            // list does not move the index.
            bool trailing = string.Equals(last, "RETURN_TO_LAUNCH", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(last, "RTL", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(last, "LAND", StringComparison.OrdinalIgnoreCase);
            // Three items ending in RTL give 2, so the new item lands before the return. Without a
            // trailing return it lands at the end.
            return trailing ? items.Count - 1 : items.Count;
        }

        /// <summary>
        /// 첫 TAKEOFF 항목을 인덱스 0으로 옮긴다. 없으면 defaultAltitude로 새로 만들어 맨 앞에 넣는다.
        /// TAKEOFF의 위도·경도는 0으로 둔다.
        /// 반환 = 인덱스 0에 있는 TAKEOFF.
        /// </summary>
        public static WaypointItem PlaceTakeoffFirst(IList<WaypointItem> items, double defaultAltitude)
        {
            WaypointItem? takeoff = null;
            int takeoffIdx = -1;
            for (int i = 0; i < items.Count; i++)
            {
                // Only the first TAKEOFF is moved. Any later TAKEOFF items stay where they are.
                if (string.Equals(items[i].Command, "TAKEOFF", StringComparison.OrdinalIgnoreCase))
                {
                    takeoff = items[i];
                    takeoffIdx = i;
                    break;
                }
            }
            var t = takeoff ?? new WaypointItem { Command = "TAKEOFF", Altitude = defaultAltitude };
            // This also overwrites the coordinates of an existing TAKEOFF item in the caller's
            // list.
            t.Latitude = 0; t.Longitude = 0;
            // An index of -1 means a new item goes to the front. Above 0, the item is removed and
            // reinserted. At 0, nothing moves.
            if (takeoffIdx > 0) items.RemoveAt(takeoffIdx);
            if (takeoffIdx != 0) items.Insert(0, t);
            return t;
        }
    }
}
