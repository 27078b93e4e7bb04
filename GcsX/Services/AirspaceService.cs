/*
 * Holds a list of no-fly, restricted, control and protection zones, and tests positions and flight
 * legs against it. The constructor fills the list with circles and one polygon, in a fixed order
 * that later decides which zone counts as first. CheckViolations tests a point against every zone
 * and caches the last answer; the other query methods build on it. Leg checks go through
 * SegmentIntersectsZone, which uses great-circle distance for circles and plain lat/lon line
 * crossing for polygons.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GcsX.Services;

/// <summary>
/// 국토교통부 무인비행장치(UAS) 비행금지구역 및 제한구역 데이터베이스.
/// 현재 비행 자동 음영(GeoFence) 및 위반 판정을 수행합니다.
/// </summary>
public class AirspaceService
{
    /// <summary>
    /// Shared instance; the public constructor can still build more instances, each with its own
    /// zone list.
    /// </summary>
    public static AirspaceService Instance { get; } = new AirspaceService();
    /// <summary>
    /// Insertion order matters: CheckViolation returns the earliest match. For example, P-73A is
    /// added before P-73B at the same center, so a point inside both yields P-73A.
    /// </summary>
    public System.Collections.Generic.List<AirspaceZone> Zones { get; } = new System.Collections.Generic.List<AirspaceZone>();

    /// <summary>
    /// 가장 최근 (lat,lon) 판정 결과 — 같은 좌표를 거듭 질의해도 모든 구역 포함 판정을
    /// 다시 하지 않도록 캐시한다. 좌표가 바뀌면 즉시 다시 계산되므로 결과는 달라지지 않는다.
    /// </summary>
    private volatile QueryResult? _lastQuery;

    /// <summary>
    /// The zone list is complete as soon as construction ends, so queries need no separate setup
    /// call.
    /// </summary>
    public AirspaceService()
    {
        // 주요 전략 구역 하드코딩 (대통령 집무실, DMZ 등 샘플)
        InitializeKoreanAirspaceData();
    }

    /// <summary>
    /// Radii are nautical miles times 1852 m: 2 NM gives 3704 and 5 NM gives 9260.
    /// </summary>
    private void InitializeKoreanAirspaceData()
    {
        // 1. P-73A (대통령 집무실 반경 2NM 비행금지)
        Zones.Add(new AirspaceZone
        {
            Id = "P-73A",
            Name = "P-73A 용산 대통령 집무실 비행금지구역",
            Category = "Prohibited",
            Color = "#E53935",
            IsCircle = true,
            Center = (37.5326, 126.9810),
            RadiusMeters = 3704 // 2NM
        });

        // 2. P-73B (대통령 집무실 반경 5NM 비행제한)
        Zones.Add(new AirspaceZone
        {
            Id = "P-73B",
            Name = "P-73B 서울 수도권 비행제한구역",
            Category = "Restricted",
            Color = "#FB8C00",
            IsCircle = true,
            Center = (37.5326, 126.9810),
            RadiusMeters = 9260 // 5NM
        });

        // 3. 주요 공항 관제권 (Airport CTR)
        AddAirportCtr("RKSS", "김포국제공항 관제권", 37.5583, 126.7906);
        AddAirportCtr("RKSI", "인천국제공항 관제권", 37.4602, 126.4407);
        AddAirportCtr("RKSM", "서울공항(성남) 관제권", 37.4447, 127.1122);
        AddAirportCtr("RKSW", "수원공군기지 관제권", 37.2392, 127.0076);
        AddAirportCtr("RKSO", "오산공군기지 관제권", 37.0906, 127.0300);
        AddAirportCtr("RKTU", "청주국제공항 관제권", 36.7166, 127.4990);
        AddAirportCtr("RKTN", "대구공항 관제권", 35.8941, 128.6590);
        AddAirportCtr("RKPK", "김해국제공항 관제권", 35.1795, 128.9382);
        AddAirportCtr("RKPC", "제주국제공항 관제권", 33.5113, 126.4930);
        AddAirportCtr("RKJJ", "광주공항 관제권", 35.1264, 126.8089);

        // 4. 주요 원자력발전소 반경 10NM 보호구역
        AddNuclearZone("P-61", "고리 원자력발전소 비행금지구역", 35.3217, 129.2942);
        AddNuclearZone("P-62", "월성 원자력발전소 비행금지구역", 35.7144, 129.4758);
        AddNuclearZone("P-63", "영광 한빛원자력발전소 비행금지구역", 35.4058, 126.4178);
        AddNuclearZone("P-64", "울진 한울원자력발전소 비행금지구역", 37.0911, 129.3828);
        AddNuclearZone("P-65", "대전 한국원자력연구원 비행금지구역", 36.4258, 127.3736);

        // 5. DMZ (비무장지대 상공 보호 다각형)
        Zones.Add(new AirspaceZone
        {
            Id = "P-518",
            Name = "P-518 DMZ 휴전선 비행금지구역",
            Category = "Prohibited",
            Color = "#D32F2F",
            IsCircle = false,
            PolygonPoints = new System.Collections.Generic.List<(double lat, double lon)>
            {
                (38.25, 126.0),
                (38.35, 127.0),
                (38.6, 128.5),
                (38.3, 128.6),
                (38.0, 127.0),
                (37.9, 126.0)
            }
        });
    }

    /// <summary>
    /// Every control zone here is a 9260 m (5 NM) circle around the given point.
    /// </summary>
    private void AddAirportCtr(string id, string name, double lat, double lon)
    {
        Zones.Add(new AirspaceZone
        {
            Id = id,
            Name = name,
            Category = "ControlZone",
            Color = "#F57C00",
            IsCircle = true,
            Center = (lat, lon),
            RadiusMeters = 9260 // 5NM 기본 관제권 한계
        });
    }

    /// <summary>
    /// Nuclear zones are 18520 m (10 NM) circles, twice the control-zone radius.
    /// </summary>
    private void AddNuclearZone(string id, string name, double lat, double lon)
    {
        Zones.Add(new AirspaceZone
        {
            Id = id,
            Name = name,
            Category = "Nuclear",
            Color = "#FDD835",
            IsCircle = true,
            Center = (lat, lon),
            RadiusMeters = 18520 // 10NM
        });
    }

    /// <summary>좌표가 위반 중인 모든 구역 목록.</summary>
    public IReadOnlyList<AirspaceZone> CheckViolations(double lat, double lon)
    {
        // Reads the volatile field once into a local, so the coordinate check and the returned
        // array come from the same snapshot even if another thread replaces the cache meanwhile.
        var cached = _lastQuery;
        // A hit needs exact double equality; a position that differs in the last digit is computed
        // again.
        if (cached != null && cached.Lat == lat && cached.Lon == lon)
            return cached.Zones;

        var matches = new System.Collections.Generic.List<AirspaceZone>();
        foreach (var z in Zones)
            if (z.ContainsPoint(lat, lon)) matches.Add(z);
        // The array is both cached and returned, so callers that repeat the same point get the
        // same instance.
        var result = matches.ToArray();
        _lastQuery = new QueryResult(lat, lon, result);
        return result;
    }

    /// <summary>좌표가 속한 첫 번째 구역(구역 목록 순서 기준), 없으면 null.</summary>
    public AirspaceZone? CheckViolation(double lat, double lon)
    {
        // Goes through the cache, so a point-in-zone test is followed by a cheap lookup of the
        // first match.
        var list = CheckViolations(lat, lon);
        return list.Count > 0 ? list[0] : null;
    }

    /// <summary>미션 점검 — 각 웨이포인트마다 어느 구역을 침범하는지 상세 목록.</summary>
    public System.Collections.Generic.List<(int WaypointIndex1, double Lat, double Lon, AirspaceZone Zone)>
        CheckMissionViolations(System.Collections.Generic.IReadOnlyList<(double Lat, double Lon)> waypoints)
    {
        // Waypoint numbers in the result are 1-based. A first waypoint lying in two zones gives
        // two entries, both numbered 1.
        var results = new System.Collections.Generic.List<(int, double, double, AirspaceZone)>();
        for (int i = 0; i < waypoints.Count; i++)
        {
            foreach (var z in CheckViolations(waypoints[i].Lat, waypoints[i].Lon))
                results.Add((i + 1, waypoints[i].Lat, waypoints[i].Lon, z));
        }
        return results;
    }

    /// <summary>
    /// 웨이포인트 "사이 비행경로"까지 포함한 점검 — 출발/도착이 구역 밖이어도 직선이 구역을
    /// 가로지르면 침범으로 잡는다. PathCrossing이 true인 항목은 그 웨이포인트에서 다음
    /// 웨이포인트로 가는 구간 경로가 구역과 교차함을 뜻한다.
    /// </summary>
    public System.Collections.Generic.List<(int WaypointIndex1, double Lat, double Lon, AirspaceZone Zone, bool PathCrossing)>
        CheckMissionPathViolations(System.Collections.Generic.IReadOnlyList<(double Lat, double Lon)> waypoints)
    {
        var results = new System.Collections.Generic.List<(int, double, double, AirspaceZone, bool)>();
        // Point hits use keys like "3|P-73A" and leg hits use "leg3|P-73A". A waypoint inside a
        // zone and the leg leaving it both get reported, while zones that share an Id appear only
        // once per waypoint or leg.
        var reported = new System.Collections.Generic.HashSet<string>();

        for (int i = 0; i < waypoints.Count; i++)
        {
            foreach (var z in CheckViolations(waypoints[i].Lat, waypoints[i].Lon))
            {
                if (reported.Add($"{i + 1}|{z.Id}"))
                    results.Add((i + 1, waypoints[i].Lat, waypoints[i].Lon, z, false));
            }

            // The last waypoint has no outgoing leg, so only its point check runs.
            if (i + 1 < waypoints.Count)
            {
                var a = waypoints[i];
                var b = waypoints[i + 1];
                foreach (var z in Zones)
                {
                    // SegmentIntersectsZone also returns true when an endpoint is inside, so a leg
                    // that starts in a zone is reported again with PathCrossing true.
                    if (SegmentIntersectsZone(a, b, z))
                    {
                        string key = $"leg{i + 1}|{z.Id}";
                        if (reported.Add(key))
                            results.Add((i + 1, a.Lat, a.Lon, z, true));
                    }
                }
            }
        }
        return results;
    }

    /// <summary>
    /// 선분 A→B가 구역과 교차하는지 — 끝점이 안에 있거나, 원형 구역이면 선분-원 거리 ≤ 반경,
    /// 다각형이면 선분-경계 임의 변 교차를 검사한다.
    /// </summary>
    public static bool SegmentIntersectsZone((double Lat, double Lon) a, (double Lat, double Lon) b, AirspaceZone zone)
    {
        // Checking the endpoints first covers a leg lying wholly inside a zone, which crosses no
        // boundary.
        if (zone.ContainsPoint(a.Lat, a.Lon) || zone.ContainsPoint(b.Lat, b.Lon)) return true;

        if (zone.IsCircle)
            return MinDistanceToSegmentMeters(zone.Center, a, b) <= zone.RadiusMeters;

        var poly = zone.PolygonPoints;
        // A polygon with fewer than three points has no edges, so only the endpoint test can match
        // it.
        if (poly.Count < 3) return false;
        // The j = i++ pattern pairs each vertex with the previous one. The first pass pairs the
        // last vertex with the first, which closes the ring.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            if (SegmentsIntersect(a, b, poly[j], poly[i]))
                return true;
        }
        return false;
    }

    /// <summary>
    /// 점 c부터 선분 ab까지 최단 거리(미터). 선분 위 위치 매개변수에 대해 황금분할 탐색을 하고
    /// 양 끝점 거리와 비교해 최솟값을 구한다.
    /// </summary>
    private static double MinDistanceToSegmentMeters((double Lat, double Lon) c, (double Lat, double Lon) a, (double Lat, double Lon) b)
    {
        // Interpolates linearly in degrees, so s = 0.5 is the lat/lon midpoint, not the
        // great-circle midpoint.
        double PointOnSegment(double s) => DistanceMetersStatic(c.Lat, c.Lon, a.Lat + (b.Lat - a.Lat) * s, a.Lon + (b.Lon - a.Lon) * s);
        double lo = 0, hi = 1;
        double m1 = hi - 0.6180339887498949 * (hi - lo);
        double m2 = lo + 0.6180339887498949 * (hi - lo);
        double d1 = PointOnSegment(m1), d2 = PointOnSegment(m2);
        // Each step shrinks the bracket by a factor of about 0.618, so 80 steps leave roughly
        // 2e-17 of the segment.
        for (int i = 0; i < 80; i++)
        {
            if (d1 <= d2) { hi = m2; m2 = m1; d2 = d1; m1 = hi - 0.6180339887498949 * (hi - lo); d1 = PointOnSegment(m1); }
            else { lo = m1; m1 = m2; d1 = d2; m2 = lo + 0.6180339887498949 * (hi - lo); d2 = PointOnSegment(m2); }
        }
        // Compares against both endpoints as well, since the search never evaluates s = 0 or 1
        // exactly.
        return Math.Min(Math.Min(d1, d2), Math.Min(PointOnSegment(0), PointOnSegment(1)));
    }

    private static bool SegmentsIntersect((double Lat, double Lon) p1, (double Lat, double Lon) p2, (double Lat, double Lon) q1, (double Lat, double Lon) q2)
    {
        // Longitude is used as x and latitude as y on a flat plane, which is the same plane that
        // polygon vertices use.
        double d1 = Cross(q1, q2, p1);
        double d2 = Cross(q1, q2, p2);
        double d3 = Cross(p1, p2, q1);
        double d4 = Cross(p1, p2, q2);

        // A proper crossing needs each segment's endpoints strictly on opposite sides of the other
        // segment.
        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
            ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
            return true;

        // A zero cross product means the point is collinear; the bounding-box test then decides
        // whether it lies on the other segment, so touching or overlapping segments count.
        if (d1 == 0 && OnSegment(q1, p1, q2)) return true;
        if (d2 == 0 && OnSegment(q1, p2, q2)) return true;
        if (d3 == 0 && OnSegment(p1, q1, p2)) return true;
        if (d4 == 0 && OnSegment(p1, q2, p2)) return true;
        return false;
    }

    internal static double DistanceMetersStatic(double lat1, double lon1, double lat2, double lon2)
    {
        // This is the haversine formula on a 6371 km sphere. One degree of latitude comes out as
        // about 111195 m.
        double dLat = (lat2 - lat1) * Math.PI / 180.0;
        double dLon = (lon2 - lon1) * Math.PI / 180.0;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                   Math.Cos(lat1 * Math.PI / 180.0) * Math.Cos(lat2 * Math.PI / 180.0) *
                   Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        return 6371000.0 * c;
    }

    /// <summary>
    /// Positive when b lies counterclockwise of the ray o→a in the lon/lat plane, negative when
    /// clockwise, and zero when collinear.
    /// </summary>
    internal static double Cross((double Lat, double Lon) o, (double Lat, double Lon) a, (double Lat, double Lon) b) =>
        (a.Lon - o.Lon) * (b.Lat - o.Lat) - (a.Lat - o.Lat) * (b.Lon - o.Lon);

    /// <summary>
    /// Checks only the bounding box; this is enough because callers use it only after finding q
    /// collinear with p and r.
    /// </summary>
    internal static bool OnSegment((double Lat, double Lon) p, (double Lat, double Lon) q, (double Lat, double Lon) r) =>
        Math.Min(p.Lat, r.Lat) <= q.Lat && q.Lat <= Math.Max(p.Lat, r.Lat) &&
        Math.Min(p.Lon, r.Lon) <= q.Lon && q.Lon <= Math.Max(p.Lon, r.Lon);

    /// <summary>
    /// Immutable record, so a reader sees coordinates and zones replaced together.
    /// </summary>
    private sealed record QueryResult(double Lat, double Lon, AirspaceZone[] Zones);
}
