using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Nts;
using GcsX.Models;

namespace GcsX.Views;

// ADS-B 오버레이 트랙 상태(AdsbTrack, TrailPoint)와 설정 대화상자용 입력 헬퍼.
internal sealed partial class MapController
{
    /// <summary>
    /// ADS-B 항공기 한 대의 지도 피처, 최신 관측치, 트레일 상태.
    /// </summary>
    private sealed class AdsbTrack
    {
        public required PointFeature Feature;
        public required AdsbVehicle Fix;
        /// <summary>
        /// Whenever Trail changes, set TrailDirty so the cached TrailFeature is rebuilt and does
        /// not show stale points.
        /// </summary>
        public List<MPoint> Trail { get; } = new();
        // 캐시된 트레일 피처
        public GeometryFeature? TrailFeature;
        // 트레일에 변동이 있어 캐시 재계산 필요 여부
        public bool TrailDirty;
        // 마지막으로 적용한 라벨/방위
        public string StyledText = "";
        public double StyledHeading;
    }

    // 트레일 점: 투영 좌표, 직전 점과의 구간 길이(m), 시각(s), 위경도.
    private readonly record struct TrailPoint(double X, double Y, double SegmentMeters, double TimeS, double Lat, double Lon);

    /// <summary>
    /// Builds a whole-number spinner: Increment 1 and FormatString "0" step and display integers
    /// only, and min and max set the range the control keeps Value within.
    /// </summary>
    internal static Avalonia.Controls.NumericUpDown CreateNumberInput(decimal value, decimal min, decimal max)
    {
        return new Avalonia.Controls.NumericUpDown
        {
            Value = value,
            Minimum = min,
            Maximum = max,
            Increment = 1,
            FormatString = "0",
            Height = 30,
            FontSize = 12,
            Margin = new Thickness(10, 3, 0, 3),
        };
    }

    /// <summary>
    /// Puts the label in column 0 and the input in column 1 of the same row. The caller must define
    /// at least two columns and the given row on the grid beforehand.
    /// </summary>
    internal static void AddLabeledRow(Avalonia.Controls.Grid grid, int row, string label, Avalonia.Controls.Control input)
    {
        var lbl = new Avalonia.Controls.TextBlock
        {
            Text = label,
            FontSize = 12,
            Foreground = Brush.Parse("#8E8E9F"),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        Avalonia.Controls.Grid.SetRow(lbl, row);
        Avalonia.Controls.Grid.SetColumn(lbl, 0);
        Avalonia.Controls.Grid.SetRow(input, row);
        Avalonia.Controls.Grid.SetColumn(input, 1);
        grid.Children.Add(lbl);
        grid.Children.Add(input);
    }
}
