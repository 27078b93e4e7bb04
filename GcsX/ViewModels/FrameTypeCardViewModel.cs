/*
 * Shows and edits the vehicle's FRAME_CLASS and FRAME_TYPE parameters, which live in
 * MainViewModel.Parameters, and draws a motor layout preview for them. Setters write through
 * SetParameterDirect only while connected, then NotifyFrameProperties refreshes every derived flag
 * and rebuilds the preview. The preview gets the layout for the current class and type from
 * MotorLayoutService, scales the motors' roll and pitch offsets onto the 170x170 canvas, and
 * spreads apart motors that share a spot. Button commands and the "other" pickers all go through
 * the same two setters.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Models;
using GcsX.Services;
using Avalonia;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace GcsX.ViewModels;

public partial class FrameTypeCardViewModel : CardViewModelBase
{
    // The preview canvas is 170x170 with the vehicle centered at 85,85.
    private const double PreviewCenter = 85.0;
    /// <summary>
    /// The outermost motor centre lands this far from the middle: 85 + 54 + 11 (half a marker) =
    /// 150, which stays inside the 170-unit canvas.
    /// </summary>
    private const double PreviewRadius = 54.0;
    private const double MotorDiameter = 22.0;

    public float FrameClass
    {
        // A missing parameter reads as -1. That matches no selection flag and makes
        // UpdateMotorPreview skip the layout lookup.
        get => MainViewModel.Parameters.TryGetValue("FRAME_CLASS", out var val) ? val : -1f;
        set
        {
            // While disconnected the write is dropped and no notification is raised, so bindings
            // keep showing the stored value.
            if (!MainViewModel.IsConnected) return;
            MainViewModel.SetParameterDirect("FRAME_CLASS", value);

            NotifyFrameProperties();
        }
    }

    public float FrameType
    {
        get => MainViewModel.Parameters.TryGetValue("FRAME_TYPE", out var val) ? val : -1f;
        set
        {
            if (!MainViewModel.IsConnected) return;
            MainViewModel.SetParameterDirect("FRAME_TYPE", value);

            NotifyFrameProperties();
        }
    }

    public bool HasFrameClassParam => MainViewModel.Parameters.ContainsKey("FRAME_CLASS");
    public bool HasFrameTypeParam => MainViewModel.Parameters.ContainsKey("FRAME_TYPE");

    public bool IsQuadClassSelected => FrameClass == 1f;
    public bool IsHexaClassSelected => FrameClass == 2f;
    public bool IsOctaClassSelected => FrameClass == 3f;
    public bool IsY6ClassSelected => FrameClass == 5f;
    public bool IsTriClassSelected => FrameClass == 7f;
    /// <summary>
    /// This overlaps IsHexaClassSelected: with class 2 and type 13, both flags are true.
    /// </summary>
    public bool IsRockRoboticsED1Selected => FrameClass == 2f && FrameType == 13f;

    public bool IsPlusTypeSelected => FrameType == 0f;
    public bool IsXTypeSelected => FrameType == 1f;
    public bool IsVTypeSelected => FrameType == 2f;
    public bool IsHTypeSelected => FrameType == 3f;
    public bool IsVTailTypeSelected => FrameType == 4f;

    /// <summary>
    /// An exact float comparison against the list values; the -1 sentinel matches none of them.
    /// </summary>
    public bool IsOtherClassSelected => OtherFrameClasses.Any(o => o.Value == FrameClass);
    public bool IsOtherTypeSelected => OtherFrameTypes.Any(o => o.Value == FrameType);

    public override string Title => "Frame Type";
    public override string Description => "Select the physical frame layout and configuration of your vehicle.";
    public override string Icon => "🛸";
    public ObservableCollection<FrameOption> OtherFrameClasses { get; } = new()
    {
        new FrameOption(4, "OctaQuad (8)"),
        new FrameOption(6, "Heli (전통형 헬리)"),
        new FrameOption(8, "Single Copter"),
        new FrameOption(9, "Coax Copter"),
        new FrameOption(10, "BiCopter"),
        new FrameOption(11, "Heli Dual"),
        new FrameOption(12, "DodecaHexa (12)"),
        new FrameOption(13, "HeliQuad"),
        new FrameOption(14, "Deca (10)")
    };

    public ObservableCollection<FrameOption> OtherFrameTypes { get; } = new()
    {
        new FrameOption(5, "A-Tail"),
        new FrameOption(10, "Y6B"),
        new FrameOption(11, "Y6F"),
        new FrameOption(12, "BetaFlight X"),
        new FrameOption(13, "DJI X"),
        new FrameOption(14, "Clockwise X"),
        new FrameOption(15, "I"),
        new FrameOption(18, "BetaFlight X Reversed"),
        new FrameOption(19, "Y4")
    };

    public FrameTypeCardViewModel(MainViewModel mainViewModel) : base(mainViewModel)
    {
        // Builds the preview at construction, so a card created after parameters are loaded shows
        // the layout at once.
        UpdateMotorPreview();
    }

    // ——— Motor preview ———

    public ObservableCollection<MotorMarker> MotorMarkers { get; } = new();

    [ObservableProperty]
    private string _motorPreviewTitle = "";

    /// <summary>
    /// MotorMarkers changes do not notify this property, so UpdateMotorPreview raises it by hand on
    /// every path.
    /// </summary>
    public bool HasMotorPreview => MotorMarkers.Count > 0;

    /// <summary>
    /// Creates a new brush on each call; any rotation other than "CCW" or "CW" is drawn grey.
    /// </summary>
    private static IBrush MotorBrush(string rotation) => rotation switch
    {
        "CCW" => new SolidColorBrush(Color.Parse("#00FFC2")),
        "CW" => new SolidColorBrush(Color.Parse("#FF4D4D")),
        _ => new SolidColorBrush(Color.Parse("#8E8E9F"))
    };

    /// <summary>
    /// Rebuild the marker list for the current FRAME_CLASS/FRAME_TYPE.
    /// </summary>
    public void UpdateMotorPreview()
    {
        // Clearing first means the early return below leaves an empty list and HasMotorPreview
        // false.
        MotorMarkers.Clear();

        int fc = (int)FrameClass;
        int ft = (int)FrameType;
        // Negative values, such as the -1 missing-parameter sentinel, skip the service call and
        // are treated as having no layout.
        var layout = fc < 0 || ft < 0
            ? (FrameName: null, Motors: null)
            : MotorLayoutService.GetLayout(fc, ft);

        if (layout.Motors == null || layout.Motors.Count == 0)
        {
            MotorPreviewTitle = "";
            OnPropertyChanged(nameof(HasMotorPreview));
            return;
        }

        // Scales by the largest absolute roll or pitch so the farthest motor sits PreviewRadius
        // from the centre. For example, an extent of 0.5 gives a scale of 108, so roll -0.5 maps
        // to cx = 85 + 54 = 139.
        double maxExtent = layout.Motors.Max(m => Math.Max(Math.Abs(m.Roll), Math.Abs(m.Pitch)));
        // If every motor is at the origin, this avoids dividing by zero.
        if (maxExtent <= 0) maxExtent = 1;
        double scale = PreviewRadius / maxExtent;

        int count = layout.Motors.Count;
        var cx = new double[count];
        var cy = new double[count];
        for (int i = 0; i < count; i++)
        {
            // Positive roll moves left and positive pitch moves up, because canvas y grows
            // downward.
            cx[i] = PreviewCenter - layout.Motors[i].Roll * scale;
            cy[i] = PreviewCenter - layout.Motors[i].Pitch * scale;
        }

        // Co-located motors (dual-yaw frames): spread them horizontally, one motor
        // diameter plus a small gap apart, so each stays visible.
        var groups = new Dictionary<(double x, double y), List<int>>();
        for (int i = 0; i < count; i++)
        {
            // Positions are rounded to whole canvas units, so motors within rounding distance of
            // each other fall into one group.
            var key = (Math.Round(cx[i]), Math.Round(cy[i]));
            if (!groups.TryGetValue(key, out var list))
                groups[key] = list = new List<int>();
            list.Add(i);
        }
        foreach (var group in groups.Values)
        {
            if (group.Count < 2) continue;
            for (int k = 0; k < group.Count; k++)
            {
                int idx = group[k];
                // Offsets are centred on the shared spot and step by 24 units. For two motors, k=0
                // gives -12 and k=1 gives +12. Only x is shifted.
                double offset = (k - (group.Count - 1) / 2.0) * (MotorDiameter + 2.0);
                cx[idx] += offset;
            }
        }

        // Arms run from the centre to each motor's shifted position, so stacked motors get
        // separate arms.
        var center = new Point(PreviewCenter, PreviewCenter);
        for (int i = 0; i < count; i++)
        {
            // Left and top are the marker's top-left corner, which is why half the diameter is
            // subtracted from the centre.
            MotorMarkers.Add(new MotorMarker
            {
                Number = layout.Motors[i].Number.ToString(),
                Size = MotorDiameter,
                LeftCanvas = cx[i] - MotorDiameter / 2.0,
                TopCanvas = cy[i] - MotorDiameter / 2.0,
                ArmStart = center,
                ArmEnd = new Point(cx[i], cy[i]),
                FillBrush = MotorBrush(layout.Motors[i].Rotation),
                Rotation = layout.Motors[i].Rotation
            });
        }

        MotorPreviewTitle = layout.FrameName ?? "";
        OnPropertyChanged(nameof(HasMotorPreview));
    }

    public FrameOption? SelectedOtherFrameClass
    {
        // Returns null when the current class is one of the dedicated buttons or is unknown.
        get => OtherFrameClasses.FirstOrDefault(o => o.Value == FrameClass);
        set
        {
            // A null selection leaves the parameter unchanged instead of clearing it.
            if (value != null)
                FrameClass = value.Value;
        }
    }

    public FrameOption? SelectedOtherFrameType
    {
        get => OtherFrameTypes.FirstOrDefault(o => o.Value == FrameType);
        set
        {
            if (value != null)
                FrameType = value.Value;
        }
    }

    public void NotifyFrameProperties()
    {
        OnPropertyChanged(nameof(FrameClass));
        OnPropertyChanged(nameof(FrameType));
        OnPropertyChanged(nameof(IsQuadClassSelected));
        OnPropertyChanged(nameof(IsHexaClassSelected));
        OnPropertyChanged(nameof(IsOctaClassSelected));
        OnPropertyChanged(nameof(IsY6ClassSelected));
        OnPropertyChanged(nameof(IsTriClassSelected));
        OnPropertyChanged(nameof(IsPlusTypeSelected));
        OnPropertyChanged(nameof(IsXTypeSelected));
        OnPropertyChanged(nameof(IsVTypeSelected));
        OnPropertyChanged(nameof(IsHTypeSelected));
        OnPropertyChanged(nameof(IsVTailTypeSelected));
        OnPropertyChanged(nameof(IsRockRoboticsED1Selected));
        OnPropertyChanged(nameof(IsOtherClassSelected));
        OnPropertyChanged(nameof(IsOtherTypeSelected));
        OnPropertyChanged(nameof(SelectedOtherFrameClass));
        OnPropertyChanged(nameof(SelectedOtherFrameType));
        OnPropertyChanged(nameof(HasFrameClassParam));
        OnPropertyChanged(nameof(HasFrameTypeParam));

        // The preview is rebuilt after the notifications and reads the same getters.
        UpdateMotorPreview();
    }

    public void NotifyPropertiesChanged()
    {
        // Adds an IsConnected notification on top of the full frame refresh.
        OnPropertyChanged(nameof(IsConnected));
        NotifyFrameProperties();
    }

    [RelayCommand]
    private void SelectFrameClass(object? classVal)
    {
        // Going through ToString accepts both string and numeric command parameters. The invariant
        // culture keeps '.' as the decimal separator whatever the system locale. A null or
        // unparsable value changes nothing.
        if (classVal != null && float.TryParse(classVal.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out float val))
        {
            FrameClass = val;
        }
    }

    [RelayCommand]
    private void SelectFrameType(object? typeVal)
    {
        if (typeVal != null && float.TryParse(typeVal.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out float val))
        {
            FrameType = val;
        }
    }

    [RelayCommand]
    private void SelectRockRoboticsED1()
    {
        // Class is written first. Each setter notifies and rebuilds the preview, so the preview
        // briefly shows class 2 with the old type. When disconnected, both writes are dropped.
        FrameClass = 2f;
        FrameType = 13f;
    }
}
