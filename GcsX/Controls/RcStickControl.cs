using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GcsX.Controls;

/// <summary>
/// Two transmitter sticks drawn from RC input PWM (Mode 2): the left box is throttle (up) and
/// yaw (right), the right box is pitch and roll (right). 1000–2000 µs spans the box; pitch is
/// drawn inverted as ArduPilot reads it, so a low pitch PWM (stick pushed, nose down) puts the
/// dot at the top. A PWM of 0 means no RC input and leaves that axis' dot out.
/// </summary>
public class RcStickControl : Control
{
    public static readonly StyledProperty<double> RollPwmProperty = AvaloniaProperty.Register<RcStickControl, double>(nameof(RollPwm));
    public static readonly StyledProperty<double> PitchPwmProperty = AvaloniaProperty.Register<RcStickControl, double>(nameof(PitchPwm));
    public static readonly StyledProperty<double> ThrottlePwmProperty = AvaloniaProperty.Register<RcStickControl, double>(nameof(ThrottlePwm));
    public static readonly StyledProperty<double> YawPwmProperty = AvaloniaProperty.Register<RcStickControl, double>(nameof(YawPwm));

    public double RollPwm { get => GetValue(RollPwmProperty); set => SetValue(RollPwmProperty, value); }
    public double PitchPwm { get => GetValue(PitchPwmProperty); set => SetValue(PitchPwmProperty, value); }
    public double ThrottlePwm { get => GetValue(ThrottlePwmProperty); set => SetValue(ThrottlePwmProperty, value); }
    public double YawPwm { get => GetValue(YawPwmProperty); set => SetValue(YawPwmProperty, value); }

    private const double BoxSize = 52;
    private const double Gap = 10;

    private static readonly IBrush BoxBrush = new ImmutableSolidColorBrush(0xFF1E1E22);
    private static readonly IPen BoxPen = new ImmutablePen(new ImmutableSolidColorBrush(0xFF4A4A55), 1);
    private static readonly IPen CrossPen = new ImmutablePen(new ImmutableSolidColorBrush(0x668E8E9F), 1);
    private static readonly IBrush DotBrush = new ImmutableSolidColorBrush(0xFF00E5FF);

    static RcStickControl()
    {
        AffectsRender<RcStickControl>(RollPwmProperty, PitchPwmProperty, ThrottlePwmProperty, YawPwmProperty);
    }

    protected override Size MeasureOverride(Size availableSize) => new(BoxSize * 2 + Gap, BoxSize);

    public override void Render(DrawingContext context)
    {
        // Left: yaw across, throttle up. Right: roll across, pitch inverted.
        DrawStick(context, new Rect(0, 0, BoxSize, BoxSize), YawPwm, ThrottlePwm, invertY: false);
        DrawStick(context, new Rect(BoxSize + Gap, 0, BoxSize, BoxSize), RollPwm, PitchPwm, invertY: true);
    }

    private static void DrawStick(DrawingContext context, Rect box, double xPwm, double yPwm, bool invertY)
    {
        context.DrawRectangle(BoxBrush, BoxPen, box, 4, 4);
        context.DrawLine(CrossPen, new Point(box.Center.X, box.Top + 4), new Point(box.Center.X, box.Bottom - 4));
        context.DrawLine(CrossPen, new Point(box.Left + 4, box.Center.Y), new Point(box.Right - 4, box.Center.Y));

        if (!HasSignal(xPwm) && !HasSignal(yPwm)) return;
        double half = box.Width / 2 - 6;
        // An axis without signal stays centred while the other one moves.
        double x = box.Center.X + Normalise(xPwm) * half;
        double yNorm = Normalise(yPwm);
        double y = box.Center.Y + (invertY ? yNorm : -yNorm) * half;
        context.DrawEllipse(DotBrush, null, new Point(x, y), 4, 4);
    }

    private static bool HasSignal(double pwm) => double.IsFinite(pwm) && pwm > 0;

    /// <summary>1000 µs gives -1, 1500 gives 0, 2000 gives +1; values outside are clamped.</summary>
    private static double Normalise(double pwm) => HasSignal(pwm) ? Math.Clamp((pwm - 1500) / 500, -1, 1) : 0;
}
