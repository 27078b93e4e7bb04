/*
 * Serialises a time-ordered list of GeoPoints into KML or GPX text by appending fixed XML to a
 * StringBuilder; nothing is written to disk here. Both formats share Num, which prints coordinates
 * and altitudes in invariant culture, and Escape, which makes the track name safe as element text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using GcsX.ViewModels;

namespace GcsX.Utils;

/// <summary>
/// 비행 궤적 내보내기.
/// KML(LineString)과 GPX(트랙포인트). KML 좌표는 (경도, 위도, 고도) 순서 — 경도가 먼저다.
/// 시간 순서(이륙→착륙)로 받는다.
/// </summary>
public static class FlightTrackExporter
{
    public static string ToKml(IReadOnlyList<GeoPoint> path, string name)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<kml xmlns=\"http://www.opengis.net/kml/2.2\">");
        sb.AppendLine("  <Document>");
        sb.AppendLine($"    <name>{Escape(name)}</name>");
        sb.AppendLine("    <Style id=\"track\">");
        sb.AppendLine("      <LineStyle><color>ffffe500</color><width>3</width></LineStyle>");
        sb.AppendLine("    </Style>");
        sb.AppendLine("    <Placemark>");
        sb.AppendLine($"      <name>{Escape(name)}</name>");
        sb.AppendLine("      <styleUrl>#track</styleUrl>");
        sb.AppendLine("      <LineString>");
        // absolute places AltM relative to sea level, not to the terrain under the track.
        sb.AppendLine("        <altitudeMode>absolute</altitudeMode>");
        sb.AppendLine("        <tessellate>1</tessellate>");
        // Each tuple is written as lon,lat,alt and followed by a space, which leaves a trailing
        // space before the closing tag. An empty path gives an empty coordinates element.
        sb.Append("        <coordinates>"); // 경도,위도,고도
        foreach (var p in path)
            sb.Append(Num(p.Lon)).Append(',').Append(Num(p.Lat)).Append(',').Append(Num(p.AltM)).Append(' ');
        sb.AppendLine("</coordinates>");
        sb.AppendLine("      </LineString>");
        sb.AppendLine("    </Placemark>");
        sb.AppendLine("  </Document>");
        sb.AppendLine("</kml>");
        return sb.ToString();
    }

    public static string ToGpx(IReadOnlyList<GeoPoint> path, string name, DateTime startUtc)
    {
        // A startUtc that is not later than the cutoff built here means no wall clock is known, so
        // every time element is left out. A default DateTime falls into this case.
        bool hasTime = startUtc > new DateTime(2000, 1, 1);
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<gpx version=\"1.1\" creator=\"GCS X\" xmlns=\"http://www.topografix.com/GPX/1/1\">");
        sb.AppendLine("  <trk>");
        sb.AppendLine($"    <name>{Escape(name)}</name>");
        sb.AppendLine("    <trkseg>");
        foreach (var p in path)
        {
            // GPX puts lat before lon as attributes, the reverse of the KML tuple order.
            sb.Append("      <trkpt lat=\"").Append(Num(p.Lat)).Append("\" lon=\"").Append(Num(p.Lon)).Append("\">");
            sb.Append("<ele>").Append(Num(p.AltM)).Append("</ele>");
            if (hasTime)
            {
                // startUtc is the wall time at log time 0, so TimeS is added as it is. Example:
                // start 12:00:00 UTC, TimeS 5.0 then 65.0 gives 12:00:05 and 12:01:05.
                var t = startUtc.AddSeconds(p.TimeS);
                // The Z suffix is written literally and the value is not converted, so startUtc
                // must already be in UTC.
                sb.Append("<time>").Append(t.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)).Append("</time>");
            }
            sb.AppendLine("</trkpt>");
        }
        sb.AppendLine("    </trkseg>");
        sb.AppendLine("  </trk>");
        sb.AppendLine("</gpx>");
        return sb.ToString();
    }

    /// <summary>
    /// Up to seven decimals with trailing zeros dropped and always a dot separator: 37.56650001
    /// gives 37.5665, and 12.0 gives 12.
    /// </summary>
    private static string Num(double v) => v.ToString("0.#######", CultureInfo.InvariantCulture);

    private static string Escape(string s) => XmlEscape(s);

    // KML/GPX는 XML — 이름에 특수 문자(&, < 등)가 있어도 태그 구조가 깨지지 않도록
    // 이스케이프한다. XML에서 허용되지 않는 문자(제어문자 등)는 제거한다.
    private static string XmlEscape(string s)
    {
        // A null or empty name yields an empty name element.
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            switch (c)
            {
                case '&': sb.Append("&amp;"); break;
                case '<': sb.Append("&lt;"); break;
                case '>': sb.Append("&gt;"); break;
                case '"': sb.Append("&quot;"); break;
                case '\'': sb.Append("&apos;"); break;
                default:
                    // Characters that XML cannot hold are dropped without notice. This includes
                    // each half of a surrogate pair, so characters outside the Basic Multilingual
                    // Plane vanish from the name.
                    if (XmlConvert.IsXmlChar(c))
                        sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }
}
