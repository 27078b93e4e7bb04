using System;

namespace GcsX.Utils;

/// <summary>
/// 구면 모델(반지름 6,371 km)로 계산하는 지구 위 거리, 방위각, 목적지 좌표.
/// </summary>
public static class GeoUtils
{
    /// <summary>
    /// 하버사인 공식으로 구하는 두 WGS84 좌표(도 단위) 사이의 지표면 거리(미터).
    /// 지구를 반지름 6,371 km의 완전한 구로 가정하므로 타원체 모델과 약간의 오차가 있고,
    /// 고도는 반영하지 않는다.
    /// </summary>
    public static double HaversineMeters(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = (lat2 - lat1) * Math.PI / 180;
        double dLon = (lon2 - lon1) * Math.PI / 180;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                 + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180)
                 * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Atan2 stays stable when points are nearly antipodal, where a near 1 would make
        // asin-based forms lose precision.
        return 6371000.0 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    // 출발 지점에서 도착 지점을 향하는 초기 방위각(북=0°, 동=90°, 시계 방향, 0–360°).
    public static double BearingDegrees(double lat1, double lon1, double lat2, double lon2)
    {
        double phi1 = lat1 * Math.PI / 180;
        double phi2 = lat2 * Math.PI / 180;
        double dLon = (lon2 - lon1) * Math.PI / 180;
        double y = Math.Sin(dLon) * Math.Cos(phi2);
        double x = Math.Cos(phi1) * Math.Sin(phi2) - Math.Sin(phi1) * Math.Cos(phi2) * Math.Cos(dLon);
        // Atan2 yields -180..180; adding 360 and taking the remainder maps -90 to 270.
        return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
    }

    /// <summary>
    /// 출발 지점(도 단위)에서 <paramref name="bearingDeg"/> 방향으로 <paramref name="distanceM"/>
    /// (미터)만큼 떨어진 지점의 좌표(도 단위)를 되돌린다 — 같은 구 모델 기준.
    /// </summary>
    public static (double Lat, double Lon) DestinationPoint(double lat, double lon, double bearingDeg, double distanceM)
    {
        // Angular distance in radians; 6371 km is the same radius used by HaversineMeters.
        double angDist = distanceM / 6371000.0;
        double theta = bearingDeg * Math.PI / 180;
        double phi1 = lat * Math.PI / 180;
        double lambda1 = lon * Math.PI / 180;
        double phi2 = Math.Asin(Math.Sin(phi1) * Math.Cos(angDist) + Math.Cos(phi1) * Math.Sin(angDist) * Math.Cos(theta));
        double lambda2 = lambda1 + Math.Atan2(Math.Sin(theta) * Math.Sin(angDist) * Math.Cos(phi1), Math.Cos(angDist) - Math.Sin(phi1) * Math.Sin(phi2));
        // Normalizes longitude into [-180, 180); for example 190° becomes -170°. Latitude needs no
        // wrap because Asin already returns ±90°.
        return (phi2 * 180 / Math.PI, ((lambda2 * 180 / Math.PI + 540) % 360) - 180);
    }
}
