using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GcsX.ViewModels;
using Mapsui.UI.Avalonia;

namespace GcsX.Views;

/// <summary>
/// The members MainWindow and the controllers reach on MainView: controller wiring, the lazily
/// built parameters area and setup cards, map settings, column widths and the menu handlers.
/// </summary>
public partial class MainView : UserControl
{
    // Section key of each entry of SetupCardFactories, in the same order.
    private static readonly string[] SetupCardSections =
    {
        "HardwareId", "GeoFence", "EscCalib", "Failsafe", "FlightModes", "Compass", "FrameType", "RadioCalib",
        "AccelCalib", "PidTuning", "MotorTest", "Battery", "ServoOutput", "Joystick", "Gimbal", "CompassMot",
        "SITL", "NtripRtk", "Antenna", "InsPosition", "SerialPorts",
    };

    // The card view model each entry of SetupCardFactories shows, in the same order.
    private static readonly Func<SetupViewModel, object>[] SetupCardModels =
    {
        s => s.HardwareIdCard, s => s.GeoFenceCard, s => s.EscCalibCard, s => s.FailsafeCard, s => s.FlightModesCard,
        s => s.CompassCard, s => s.FrameTypeCard, s => s.RadioCalibCard, s => s.AccelCalibCard, s => s.PidTuningCard,
        s => s.MotorTestCard, s => s.BatteryMonitorCard, s => s.ServoOutputCard, s => s.JoystickCard, s => s.GimbalCard,
        s => s.CompassMotCard, s => s.SitlCard, s => s.NtripRtkCard, s => s.AntennaCard, s => s.InsPositionCard,
        s => s.SerialPortsCard,
    };

    private readonly Control?[] _setupCards = new Control?[SetupCardFactories.Length];
    private readonly LayoutController _layoutController;
    private readonly LogController _logController;
    private readonly DialogController _dialogController;
    private readonly MapController _mapController;
    private readonly WindowDockingManager _docking = new();
    private MainViewModel? _viewModel;
    private MapAreaView? _mapAreaView;
    private PlanView? _planView;
    private ParametersView? _parametersView;
    private MiniMapWindow? _miniMap;
    private bool _mapInitialized;

    // ===== Members MainWindow reads and writes (settings.json) =====

    public double Column0Width { get => _layoutController.Column0Width; set => _layoutController.Column0Width = value; }
    public double Column2Width { get => _layoutController.Column2Width; set => _layoutController.Column2Width = value; }
    public double Column6Width { get => _layoutController.Column6Width; set => _layoutController.Column6Width = value; }
    public double[] DataGridColumnWidths { get => _layoutController.DataGridColumnWidths; set => _layoutController.DataGridColumnWidths = value; }
    public double TreeScrollPercent { get => _layoutController.TreeScrollPercent; set => _layoutController.TreeScrollPercent = value; }

    public bool ShowDebugInfo { get => _mapController.ShowDebugInfo; set => _mapController.ShowDebugInfo = value; }
    public int MapFpsLimit { get => _mapController.MapFpsLimit; set => _mapController.MapFpsLimit = value; }
    public string CurrentProviderName => _mapController.CurrentProviderName;
    public string CurrentLayerName => _mapController.CurrentLayerName;

    public void RestoreMapSettings(double centerX, double centerY, double resolution, string providerName, string layerName)
        => _mapController.RestoreMapSettings(centerX, centerY, resolution, providerName, layerName);

    /// <summary>The one map control; it stays registered in MapAreaView's names wherever it is moved.</summary>
    public MapControl? GetMapControl() => _mapAreaView?.FindControl<MapControl>("MapControl");

    // ===== Wiring =====

    /// <summary>Called from the constructor once the markup is loaded.</summary>
    private void InitializeMembers()
    {
        _mapAreaView = this.FindControl<MapAreaView>("MapAreaPanel");
        _planView = this.FindControl<PlanView>("PlanView");

        if (this.FindControl<Slider>("WheelSensitivitySlider") is { } wheelSlider)
            AttachWheelSensitivityDrag(wheelSlider);

        MissionElevationProfileControl.ProfileHoverLocationChanged += SetDroneLocation;
        DataContextChanged += (_, _) => AttachViewModel(DataContext as MainViewModel);
        Loaded += (_, _) =>
        {
            InitializeMapOnce();
            OnWindowLoaded();
        };
        Unloaded += (_, _) => MissionElevationProfileControl.ProfileHoverLocationChanged -= SetDroneLocation;
    }

    private void AttachViewModel(MainViewModel? vm)
    {
        if (_viewModel == vm) return;
        if (_viewModel != null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.MavLinkMessages.CollectionChanged -= OnMavLinkMessagesChanged;
            _viewModel.RtspCamera.Sessions.CollectionChanged -= OnRtspSessionsChanged;
        }
        _viewModel = vm;
        _dialogController.ViewModel = vm;
        _layoutController.ViewModel = vm;
        _mapController.ViewModel = vm;
        _logController.ViewModel = vm!;
        if (vm == null) return;

        vm.PropertyChanged += OnViewModelPropertyChanged;
        vm.MavLinkMessages.CollectionChanged += OnMavLinkMessagesChanged;
        vm.RtspCamera.Sessions.CollectionChanged += OnRtspSessionsChanged;
        vm.RequestMapCaptureBase64 = async () => (await CaptureMapImageBase64())!;
        vm.QueryMapViewportBounds = () => GetMapViewportBoundsText()!;
        vm.CaptureMainWindowPng = CaptureMainWindowPng;

        if (vm.ShowParameterColumns) EnsureParametersArea();
        ShowSetupCard();
        // UpdateMapHost gives the map the controller's context menu, which is none until InitializeMap
        // has kept the markup's; so before the map is initialized InitializeMapOnce does the refresh.
        if (_mapInitialized) RefreshMapStatus();
    }

    private void InitializeMapOnce()
    {
        if (_mapInitialized || GetMapControl() == null) return;
        _mapInitialized = true;
        _mapController.InitializeMap();
        _mapController.UpdateButtonStyles();
        _mapController.UpdateFpsMenuCheckedState();
        _logController.SetupLogAutoClear();
        RefreshMapStatus();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.IsPlanView):
            case nameof(MainViewModel.IsFlightView):
            case nameof(MainViewModel.IsFirmwareView):
                RefreshMapStatus();
                break;
            case nameof(MainViewModel.IsSetupView):
            case nameof(MainViewModel.CurrentSetupSection):
                ShowSetupCard();
                RefreshMapStatus();
                break;
            case nameof(MainViewModel.ShowParameterColumns):
                if (_viewModel?.ShowParameterColumns == true) EnsureParametersArea();
                break;
        }
    }

    private void OnMavLinkMessagesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => Dispatcher.UIThread.Post(_logController.UpdateMavLinkSelectableText);

    // The video band's row opens with the first docked camera and closes after the last.
    private void OnRtspSessionsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => RefreshMapStatus();

    /// <summary>
    /// Looks a name up in this view's names, then in the nested views' own name scopes
    /// (ParametersControl, MapStatusView).
    /// </summary>
    private Control? FindNamedDescendant(string name)
        => this.FindControl<Control>(name)
           ?? this.GetVisualDescendants().OfType<Control>().FirstOrDefault(c => c.Name == name);

    // ===== Parameters area and setup cards =====

    /// <summary>Builds the parameters area on first use; it is heavy, so it waits until it is shown.</summary>
    private void EnsureParametersArea()
    {
        if (_parametersView != null) return;
        if (this.FindControl<ContentControl>("ParametersHost") is not { } host) return;
        _parametersView = new ParametersView();
        host.Content = _parametersView;
    }

    /// <summary>Shows the card of the current setup section, creating the view the first time.</summary>
    private void ShowSetupCard()
    {
        if (_viewModel == null || this.FindControl<ContentControl>("SetupCardHost") is not { } host) return;
        int index = _viewModel.IsSetupView ? Array.IndexOf(SetupCardSections, _viewModel.CurrentSetupSection) : -1;
        if (index < 0)
        {
            host.Content = null;
            return;
        }
        var card = _setupCards[index] ??= SetupCardFactories[index]();
        card.DataContext = SetupCardModels[index](_viewModel.Setup);
        host.Content = card;
    }

    /// <summary>Briefly flashes the active filter markers of the parameter grid.</summary>
    private void BlinkActiveFilters()
    {
        if (_parametersView == null) return;
        var markers = _parametersView.GetVisualDescendants().OfType<Avalonia.Controls.Border>()
            .Where(b => b.Classes.Contains("filter-on")).ToList();
        if (markers.Count == 0) return;
        int tick = 0;
        // Six ticks: dim, bright, dim, bright, dim, bright; the markers end fully visible.
        DispatcherTimer.Run(() =>
        {
            foreach (var marker in markers) marker.Opacity = tick % 2 == 0 ? 0.2 : 1.0;
            return ++tick < 6;
        }, TimeSpan.FromMilliseconds(150));
    }

    private static bool MatchesHotkey(KeyEventArgs e, string hotkey) => GlobalHotkeys.Matches(e, hotkey);

    // ===== Menu handlers =====

    private async void OnRebootVehicleClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is not { IsConnected: true } vm) return;
        if (await _dialogController.ShowConfirmAsync("Reboot Autopilot", "기체(오토파일럿)를 재부팅합니다. 계속할까요?", "재부팅"))
            vm.SendRebootToVehicle(false);
    }

    private void OnProviderMenuClick(object? sender, RoutedEventArgs e) => _mapController.OnProviderMenuClick(sender!, e);

    private void OnFpsLimitMenuClick(object? sender, RoutedEventArgs e) => _mapController.OnFpsLimitMenuClick(sender!, e);

    private void OnShowDebugInfoClick(object? sender, RoutedEventArgs e) => ShowDebugInfo = !ShowDebugInfo;

    // The caches are measured each time their menu opens, so the sizes follow the downloads since.
    private async void OnCachesSubmenuOpened(object? sender, RoutedEventArgs e)
    {
        if (_viewModel != null) await _viewModel.RefreshCacheItemsAsync();
    }

    private void OnMiniMapClick(object? sender, RoutedEventArgs e)
    {
        // The map control moves into the mini window and back to the same slot on restore.
        if (_miniMap != null || GetMapControl() is not { Parent: Panel host } map) return;
        int index = host.Children.IndexOf(map);
        host.Children.Remove(map);
        var window = new MiniMapWindow();
        var container = window.FindControl<ContentControl>("MiniMapContainer")!;
        container.Content = map;
        _miniMap = window;
        void Restore()
        {
            if (_miniMap != window) return;
            _miniMap = null;
            container.Content = null;
            host.Children.Insert(Math.Min(index, host.Children.Count), map);
            window.Close();
        }
        window.OnRestoreRequested = Restore;
        window.Closed += (_, _) => Restore();
        if (TopLevel.GetTopLevel(this) is Window owner) window.Show(owner); else window.Show();
    }

    private void OnMascotClick(object? sender, RoutedEventArgs e)
        => _docking.ToggleMascot(this, message => _dialogController.ShowMessageAsync("3D", message));

    private void OnModelPreviewClick(object? sender, RoutedEventArgs e) => _docking.Show3DModelPreview(this);

    private void OnDeleteModelClick(object? sender, RoutedEventArgs e) => _docking.DeleteMascotModel(this);

    private async void OnHotkeysClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is not { } vm || TopLevel.GetTopLevel(this) is not Window owner) return;
        var window = new HotkeysWindow(vm.WriteAllHotkey, vm.RebootHotkey, vm.SearchHotkey, vm.OpenFileHotkey, vm.ResetDefaultsHotkey);
        var result = await window.ShowDialog<(string WriteAll, string Reboot, string Search, string OpenFile, string ResetDefaults)?>(owner);
        if (result is not { } keys) return;
        vm.WriteAllHotkey = keys.WriteAll;
        vm.RebootHotkey = keys.Reboot;
        vm.SearchHotkey = keys.Search;
        vm.OpenFileHotkey = keys.OpenFile;
        vm.ResetDefaultsHotkey = keys.ResetDefaults;
        vm.SaveAppConfigCommand.Execute(null);
    }

    private async void OnAboutClick(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is Window owner)
            await UpdateCheckDialog.ShowAsync(owner);
    }

    /// <summary>PNG of the whole window, for the external control channel's screenshot.</summary>
    private byte[] CaptureMainWindowPng()
    {
        var root = (Visual?)TopLevel.GetTopLevel(this) ?? this;
        var size = new PixelSize(Math.Max(1, (int)root.Bounds.Width), Math.Max(1, (int)root.Bounds.Height));
        using var bitmap = new RenderTargetBitmap(size, new Vector(96, 96));
        bitmap.Render(root);
        using var stream = new MemoryStream();
        bitmap.Save(stream);
        return stream.ToArray();
    }
}
