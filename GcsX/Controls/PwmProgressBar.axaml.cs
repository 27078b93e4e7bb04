using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace GcsX.Controls;

/// <summary>
/// Per-PWM-output progress bar. <see cref="Value"/> is the current
/// microseconds value; fill fraction = (Value − Minimum) / (Maximum − Minimum),
/// clamped to 0..1 and linear (1500 µs on a 1000/2000 bar reads as 50%); text shows
/// the raw integer µs.
/// A 15% baseline guarantees a non-invisible fill even for Value == <see cref="Minimum"/>
/// (e.g. all unrouted channels reading at 1000 µs). The baseline is the one
/// place where the bar is *not* the strict linear interp; it buys readability
/// when the operator looks at a row of 16 channels with most idle.
/// Per-value border flash: every change to <see cref="Value"/> shows a white
/// overlay border for ~1 s, then hides it again.
/// </summary>
public partial class PwmProgressBar : UserControl
{
    public static readonly StyledProperty<ushort> ValueProperty =
        AvaloniaProperty.Register<PwmProgressBar, ushort>(nameof(Value), defaultValue: 1000);

    /// <summary>
    /// Lower bound for the visible range. At this value the fill sits at the
    /// baseline fraction; a Value of 0 (or a range with Maximum &lt;= Minimum)
    /// gives an empty bar.
    /// </summary>
    public static readonly StyledProperty<double> MinimumProperty =
        AvaloniaProperty.Register<PwmProgressBar, double>(nameof(Minimum), defaultValue: 1000.0);

    /// <summary>
    /// Upper bound for the visible range. The bar's fill is 1.0 at this value;
    /// values above it clamp to the same 1.0 fill.
    /// </summary>
    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<PwmProgressBar, double>(nameof(Maximum), defaultValue: 2000.0);

    /// <summary>
    /// Computed in <see cref="UpdateFill"/> from <see cref="Value"/>. The fill
    /// portion of the bar is a full-width Border whose ScaleTransform.ScaleX is
    /// bound to <see cref="FillFraction"/>, scaled from its left edge — that way
    /// the fill grows as a smooth rectangle filling left-to-right.
    /// </summary>
    public static readonly StyledProperty<double> FillFractionProperty =
        AvaloniaProperty.Register<PwmProgressBar, double>(nameof(FillFraction), defaultValue: 0.0);

    /// <summary>
    /// This is true only during the post-update flash window and drives the visibility of the white
    /// overlay border.
    /// </summary>
    public static readonly StyledProperty<bool> IsFlashingProperty =
        AvaloniaProperty.Register<PwmProgressBar, bool>(nameof(IsFlashing), defaultValue: false);

    /// <summary>
    /// Lower fill-fraction floor so a channel parked at <see cref="Minimum"/>
    /// (the canonical "PWM not yet driven" state for unrouted channels) still
    /// reads as a non-invisible bar instead of an empty track.
    /// </summary>
    private const double BaselineFraction = 0.15;

    private DispatcherTimer? _flashTimer;

    public ushort Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Minimum
    {
        get => GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double FillFraction
    {
        get => GetValue(FillFractionProperty);
        // This is set only by UpdateFill and always stays within 0..1 for the ScaleX binding.
        private set => SetValue(FillFractionProperty, value);
    }

    public bool IsFlashing
    {
        get => GetValue(IsFlashingProperty);
        private set => SetValue(IsFlashingProperty, value);
    }

    static PwmProgressBar()
    {
        // Give the bar rounded corners by default — the layout's borders bind their
        // CornerRadius to this control's CornerRadius, whose stock default is empty.
        CornerRadiusProperty.OverrideDefaultValue<PwmProgressBar>(new CornerRadius(4));

        // A Value change both refits the fill and flashes the border. Range changes only refit the
        // fill, so editing Minimum or Maximum never flashes.
        ValueProperty.Changed.AddClassHandler<PwmProgressBar>((o, _) => o.OnValueChangedInternal());
        MinimumProperty.Changed.AddClassHandler<PwmProgressBar>((o, _) => o.UpdateFill());
        MaximumProperty.Changed.AddClassHandler<PwmProgressBar>((o, _) => o.UpdateFill());
    }

    public PwmProgressBar()
    {
        InitializeComponent();
        // This runs once at construction so the default 1000 µs shows the baseline fill before any
        // Value is set.
        UpdateFill();
    }

    private void OnValueChangedInternal()
    {
        UpdateFill();
        FlashBorder();
    }

    private void UpdateFill()
    {
        double min = Minimum;
        double max = Maximum;
        // A Value of 0 or an inverted or zero-width range gives an empty bar and skips the
        // baseline. The guard also keeps max − min from being zero in the division below.
        if (max <= min || Value <= 0)
        {
            FillFraction = 0.0;
            return;
        }
        double fraction = (Value - min) / (max - min);
        fraction = Math.Clamp(fraction, 0.0, 1.0);
        // Raising after the clamp means any Value at or below Minimum still shows 15%. On the
        // 1000/2000 defaults, 1100 µs gives 0.10, which draws as 0.15, while 1200 µs gives 0.20
        // and draws as is.
        if (fraction < BaselineFraction) fraction = BaselineFraction;
        FillFraction = fraction;
    }

    private void FlashBorder()
    {
        IsFlashing = true;
        if (_flashTimer is null)
        {
            // The timer is created once and reused, so repeated changes never stack up extra Tick
            // handlers.
            _flashTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _flashTimer.Tick += (_, _) =>
            {
                IsFlashing = false;
                // The timer is stopped inside its own Tick so the flash fires once rather than
                // toggling IsFlashing off every second.
                _flashTimer!.Stop();
            };
        }
        // Stopping before starting restarts the one-second window, so a stream of updates keeps
        // the border lit and it hides one second after the last change.
        _flashTimer.Stop();
        _flashTimer.Start();
    }
}
