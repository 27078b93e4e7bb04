/*
 * Part of the MainView user control. It holds static resources built in code: the chat and
 * font-size converters, factories that create each setup card only when invoked, a slim
 * ProgressBar template, and an item template that trims long text. It also has pointer handlers
 * that only mark events handled. AttachWheelSensitivityDrag turns presses and drags on a slider
 * into a MouseWheelSensitivity value on the MainViewModel. The three handlers share one dragging
 * flag, so a drag must begin with a left-button press.
 */
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using GcsX.Models;
using GcsX.Utils;
using GcsX.ViewModels;
using SkiaSharp;
using GcsX.Views;

namespace GcsX.Views;

public partial class MainView : UserControl
{
    // Converters for the chat bubbles and the font size selector.
    private static readonly ChatAlignmentConverter ChatAlignment = new();
    private static readonly ChatBgConverter ChatBackground = new();
    private static readonly ChatBorderConverter ChatBorder = new();
    private static readonly ChatSenderColorConverter ChatSenderColor = new();
    private static readonly FontSizeRadioConverter FontSizeRadio = new();

    // Setup cards, each created when it is needed.
    private static readonly Func<Control>[] SetupCardFactories =
    {
        () => new HardwareIdCardView(),
        () => new GeoFenceCardView(),
        () => new EscCalibView(),
        () => new FailsafeView(),
        () => new FlightModesView(),
        () => new CompassView(),
        () => new FrameTypeView(),
        () => new RadioCalibView(),
        () => new AccelCalibView(),
        () => new PidTuningCardView(),
        () => new MotorTestCardView(),
        () => new BatteryMonitorCardView(),
        () => new ServoOutputCardView(),
        () => new JoystickCardView(),
        () => new GimbalCardView(),
        () => new CompassMotCardView(),
        () => new SitlSimulationCardView(),
        () => new NtripRtkCardView(),
        () => new AntennaCardView(),
        () => new InsPositionCardView(),
        () => new SerialPortsCardView(),
    };

    // Slim progress bar: track and indicator clipped to the rounded corners.
    private static readonly FuncControlTemplate<ProgressBar> SlimProgressBarTemplate = new((_, scope) =>
    {
        // The track and indicator use the template part names that ProgressBar looks up. The track
        // takes its colour from Background and the indicator takes its colour from Foreground.
        var track = new Border { Name = "PART_Track" };
        scope.Register("PART_Track", track);
        track.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        track.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

        var indicator = new Border { Name = "PART_Indicator" };
        scope.Register("PART_Indicator", indicator);
        indicator.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
        indicator.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
        // The indicator is left-aligned, so a partial value fills from the left edge. It stretches
        // vertically to the full bar height.
        indicator.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, BindingPriority.Template);
        indicator.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);

        var templateRoot = new Panel { Name = "TemplateRoot" };
        scope.Register("TemplateRoot", templateRoot);
        templateRoot.Children.Add(track);
        templateRoot.Children.Add(indicator);

        // The outer border clips to its bounds and takes the control's CornerRadius. This keeps
        // the indicator from drawing past the rounded ends. It also passes the control's Height
        // through to the template.
        var root = new Border { Child = templateRoot };
        root.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
        root.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);
        root.Bind(Layoutable.HeightProperty, new TemplateBinding(Layoutable.HeightProperty));
        return root;
    });

    // Item text, trimmed with an ellipsis when it is too long.
    private static readonly FuncDataTemplate<object> TrimmedItemTemplate = new((_, _) =>
    {
        var text = new TextBlock
        {
            MaxWidth = 160,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A Binding with no path binds Text to the item itself, not to a property of it.
        text.Bind(TextBlock.TextProperty, new Binding());
        return text;
    });

    /// <summary>
    /// Marking the press handled stops it from bubbling to ancestors, unless their handlers are
    /// registered to see handled events.
    /// </summary>
    private static void SwallowPointerPressed(object? sender, PointerPressedEventArgs e) => e.Handled = true;

    private static void SwallowPointerReleased(object? sender, PointerReleasedEventArgs e) => e.Handled = true;

    // Clicking or dragging on the slider sets the wheel sensitivity (1..20) from the pointer position.
    private void AttachWheelSensitivityDrag(Slider wheelSensSlider)
    {
        // Maps x linearly onto 1..20 and rounds. For example, on a 200-wide slider, x = 100 gives
        // fraction 0.5, then 1 + 9.5 = 10.5, which rounds to 10 because Math.Round rounds half to
        // even. Positions outside the slider clamp to 1 or 20.
        void SetSensitivityFromX(double x)
        {
            if (DataContext is not MainViewModel vm) return;
            double width = wheelSensSlider.Bounds.Width;
            // Before layout, Bounds.Width can be 0. Dividing by it would give a meaningless
            // fraction, so nothing is set until the slider has a real width.
            if (width <= 1) return;
            double fraction = Math.Clamp(x / width, 0, 1);
            vm.MouseWheelSensitivity = (int)Math.Round(1 + fraction * 19);
        }

        // Captured by the three handlers below, so each slider passed in keeps its own drag state.
        bool sliderDragging = false;

        wheelSensSlider.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(wheelSensSlider).Properties.IsLeftButtonPressed) return;
            sliderDragging = true;
            // Capturing the pointer keeps move and release events coming to the slider even when
            // the pointer leaves it. Without the capture, a drag could end with the flag still
            // set.
            e.Pointer.Capture(wheelSensSlider);
            SetSensitivityFromX(e.GetPosition(wheelSensSlider).X);
            e.Handled = true;
        };

        wheelSensSlider.PointerMoved += (_, e) =>
        {
            if (!sliderDragging) return;
            SetSensitivityFromX(e.GetPosition(wheelSensSlider).X);
            e.Handled = true;
        };

        wheelSensSlider.PointerReleased += (_, e) =>
        {
            if (!sliderDragging) return;
            sliderDragging = false;
            // Releases the capture taken on press so other controls get pointer input again.
            e.Pointer.Capture(null);
            e.Handled = true;
        };
    }
}
