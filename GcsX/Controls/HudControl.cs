using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GcsX.Controls;

/// <summary>
/// Compact attitude indicator: sky and ground tilted by roll and shifted by pitch, a pitch
/// ladder every 10°, a fixed aircraft mark, the heading on top and airspeed / groundspeed (left),
/// altitude / climb rate (right) as text. Angles in degrees, speeds in m/s, altitude in m.
/// Drawn in code; without data (IsConnected false) it is drawn dimmed.
/// </summary>
public class HudControl : Control
{
    public static readonly StyledProperty<double> RollProperty = AvaloniaProperty.Register<HudControl, double>(nameof(Roll));
    public static readonly StyledProperty<double> PitchProperty = AvaloniaProperty.Register<HudControl, double>(nameof(Pitch));
    public static readonly StyledProperty<double> YawProperty = AvaloniaProperty.Register<HudControl, double>(nameof(Yaw));
    public static readonly StyledProperty<double> AltitudeProperty = AvaloniaProperty.Register<HudControl, double>(nameof(Altitude));
    public static readonly StyledProperty<double> GroundspeedProperty = AvaloniaProperty.Register<HudControl, double>(nameof(Groundspeed));
    public static readonly StyledProperty<double> AirspeedProperty = AvaloniaProperty.Register<HudControl, double>(nameof(Airspeed));
    public static readonly StyledProperty<double> ClimbRateProperty = AvaloniaProperty.Register<HudControl, double>(nameof(ClimbRate));
    public static readonly StyledProperty<bool> IsConnectedProperty = AvaloniaProperty.Register<HudControl, bool>(nameof(IsConnected));

    public double Roll { get => GetValue(RollProperty); set => SetValue(RollProperty, value); }
    public double Pitch { get => GetValue(PitchProperty); set => SetValue(PitchProperty, value); }
    public double Yaw { get => GetValue(YawProperty); set => SetValue(YawProperty, value); }
    public double Altitude { get => GetValue(AltitudeProperty); set => SetValue(AltitudeProperty, value); }
    public double Groundspeed { get => GetValue(GroundspeedProperty); set => SetValue(GroundspeedProperty, value); }
    public double Airspeed { get => GetValue(AirspeedProperty); set => SetValue(AirspeedProperty, value); }
    public double ClimbRate { get => GetValue(ClimbRateProperty); set => SetValue(ClimbRateProperty, value); }
    public bool IsConnected { get => GetValue(IsConnectedProperty); set => SetValue(IsConnectedProperty, value); }

    private static readonly IBrush SkyBrush = new ImmutableSolidColorBrush(0xFF2F7FC1);
    private static readonly IBrush GroundBrush = new ImmutableSolidColorBrush(0xFF7A5230);
    private static readonly IBrush TextBackBrush = new ImmutableSolidColorBrush(0x99000000);
    private static readonly IPen HorizonPen = new ImmutablePen(Brushes.White, 1.5);
    private static readonly IPen LadderPen = new ImmutablePen(new ImmutableSolidColorBrush(0xCCFFFFFF), 1);
    private static readonly IPen AircraftPen = new ImmutablePen(new ImmutableSolidColorBrush(0xFFFFD166), 2.5);
    private static readonly Typeface LabelTypeface = new(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold);

    /// <summary>Pitch range shown from the centre to the top or bottom edge.</summary>
    private const double VisiblePitchDeg = 30;

    static HudControl()
    {
        AffectsRender<HudControl>(RollProperty, PitchProperty, YawProperty, AltitudeProperty,
            GroundspeedProperty, AirspeedProperty, ClimbRateProperty, IsConnectedProperty);
        ClipToBoundsProperty.OverrideDefaultValue<HudControl>(true);
    }

    public override void Render(DrawingContext context)
    {
        double w = Bounds.Width, h = Bounds.Height;
        if (w <= 0 || h <= 0) return;

        using var dim = context.PushOpacity(IsConnected ? 1.0 : 0.4);
        using var clip = context.PushClip(new RoundedRect(new Rect(0, 0, w, h), 6));

        double cx = w / 2, cy = h / 2;
        double pxPerDeg = (h / 2) / VisiblePitchDeg;
        double roll = Finite(Roll), pitch = Finite(Pitch);
        // Large enough to cover the corners at any roll angle.
        double big = Math.Sqrt(w * w + h * h) * 2;

        // Horizon frame: origin at the centre, rotated against the roll, moved down by a nose-up
        // pitch so the sky grows.
        var horizon = Matrix.CreateTranslation(0, pitch * pxPerDeg)
                      * Matrix.CreateRotation(-roll * Math.PI / 180)
                      * Matrix.CreateTranslation(cx, cy);
        using (context.PushTransform(horizon))
        {
            context.FillRectangle(SkyBrush, new Rect(-big / 2, -big, big, big));
            context.FillRectangle(GroundBrush, new Rect(-big / 2, 0, big, big));
            context.DrawLine(HorizonPen, new Point(-big / 2, 0), new Point(big / 2, 0));

            for (int deg = -60; deg <= 60; deg += 10)
            {
                if (deg == 0) continue;
                double y = -deg * pxPerDeg;
                double half = deg % 20 == 0 ? w * 0.18 : w * 0.10;
                context.DrawLine(LadderPen, new Point(-half, y), new Point(half, y));
                if (deg % 20 == 0)
                    DrawLabel(context, Math.Abs(deg).ToString(CultureInfo.InvariantCulture), new Point(half + 2, y - 6), 8, false);
            }
        }

        // Fixed aircraft mark: two wings and a centre dot.
        double wing = w * 0.16;
        context.DrawLine(AircraftPen, new Point(cx - wing * 1.8, cy), new Point(cx - wing * 0.6, cy));
        context.DrawLine(AircraftPen, new Point(cx + wing * 0.6, cy), new Point(cx + wing * 1.8, cy));
        context.DrawEllipse(null, AircraftPen, new Point(cx, cy), 2, 2);

        double heading = (Finite(Yaw) % 360 + 360) % 360;
        DrawLabel(context, $"{heading:000}°", new Point(cx, 2), 10, true);
        DrawLabel(context, $"AS {Finite(Airspeed):0.0}", new Point(3, h - 28), 9, false);
        DrawLabel(context, $"GS {Finite(Groundspeed):0.0}", new Point(3, h - 15), 9, false);
        DrawLabel(context, $"{Finite(Altitude):0.0}m", new Point(w - 3, h - 28), 9, false, alignRight: true);
        DrawLabel(context, $"{Finite(ClimbRate):+0.0;-0.0;0.0}m/s", new Point(w - 3, h - 15), 9, false, alignRight: true);
    }

    private static double Finite(double v) => double.IsFinite(v) ? v : 0;

    /// <summary>White text on a dark plate so it stays readable over sky and ground.</summary>
    private static void DrawLabel(DrawingContext context, string text, Point at, double size, bool centred, bool alignRight = false)
    {
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, LabelTypeface, size, Brushes.White);
        double x = centred ? at.X - ft.Width / 2 : alignRight ? at.X - ft.Width : at.X;
        context.FillRectangle(TextBackBrush, new Rect(x - 2, at.Y - 1, ft.Width + 4, ft.Height + 2), 2);
        context.DrawText(ft, new Point(x, at.Y));
    }
}
