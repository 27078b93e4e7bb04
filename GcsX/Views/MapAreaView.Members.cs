using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GcsX.ViewModels;

namespace GcsX.Views;

/// <summary>
/// Constructor, camera hooks and the markup's handlers. Map actions go to the MapController of the
/// enclosing MainView.
/// </summary>
public partial class MapAreaView : UserControl
{
    // One window per camera taken out of the video band.
    private readonly Dictionary<RtspCameraSession, RtspCameraWindow> _undockedWindows = new();
    private MainViewModel? _viewModel;
    private bool _replayScrubbing;

    public MapAreaView()
    {
        InitializeComponent();
        VideoBandItems.ItemsPanel = new FuncTemplate<Panel?>(CreateVideoBandPanel);
        DataContextChanged += (_, _) => Attach(DataContext as MainViewModel);
        // The slider handles its own presses, so the scrub start and end are taken on the way down.
        ReplaySlider.AddHandler(PointerPressedEvent, OnReplaySliderPointerPressed, RoutingStrategies.Tunnel);
        ReplaySlider.AddHandler(PointerReleasedEvent, OnReplaySliderPointerReleased, RoutingStrategies.Tunnel);
    }

    private void Attach(MainViewModel? vm)
    {
        if (_viewModel?.RtspCamera is { } old)
        {
            old.OnUndockChanged = null;
            old.OnSwapChanged = null;
            old.GetParentBounds = null;
        }
        _viewModel = vm;
        if (vm?.RtspCamera is { } rtsp)
        {
            rtsp.OnUndockChanged = OnUndockRequested;
            rtsp.OnSwapChanged = session => OnActiveMapCameraChanged(vm, session);
            rtsp.GetParentBounds = GetVideoAreaSize;
            // Cameras saved as undocked get their windows back.
            foreach (var session in rtsp.Sessions.Where(s => s.IsUndocked)) OnUndockRequested(session, true);
        }
    }

    private MapController? Controller => this.FindAncestorOfType<MainView>()?.MapController;

    /// <summary>Takes the map control out of whichever slot holds it.</summary>
    private void DetachMapControl()
    {
        switch (MapControl.Parent)
        {
            case Panel panel: panel.Children.Remove(MapControl); break;
            case ContentControl slot: slot.Content = null; break;
        }
    }

    /// <summary>The map slot of the given camera in the video band, once its item is laid out.</summary>
    private ContentControl? FindBandMapSlot(RtspCameraSession session) =>
        VideoBand.GetVisualDescendants().OfType<ContentControl>()
            .FirstOrDefault(c => c.Classes.Contains("band-map-slot") && c.DataContext == session);

    private void OnRestoreMapClick(object? sender, RoutedEventArgs e)
    {
        // Swapping the swapped camera again puts the map back in its cell.
        if (_viewModel?.RtspCamera is { SwappedSession: { } session } rtsp)
            rtsp.ToggleSwap(session);
    }

    private void OnFlyToHereContextClick(object? sender, RoutedEventArgs e) => Controller?.OnFlyToHereContextClick(sender!, e);
    private void OnTakeOffContextClick(object? sender, RoutedEventArgs e) => Controller?.OnTakeOffContextClick(sender!, e);
    private void OnSetHomeHereContextClick(object? sender, RoutedEventArgs e) => Controller?.OnSetHomeHereContextClick(sender!, e);
    private void OnTriggerCameraNowContextClick(object? sender, RoutedEventArgs e) => Controller?.OnTriggerCameraNowContextClick(sender!, e);
    private void OnStreetLayerClick(object? sender, RoutedEventArgs e) => Controller?.OnStreetLayerClick(sender!, e);
    private void OnSatelliteLayerClick(object? sender, RoutedEventArgs e) => Controller?.OnSatelliteLayerClick(sender!, e);
    private void OnHybridLayerClick(object? sender, RoutedEventArgs e) => Controller?.OnHybridLayerClick(sender!, e);
    private void OnCenterDroneClick(object? sender, RoutedEventArgs e) => Controller?.OnCenterDroneClick(sender!, e);

    private void OnNfzLayerToggleClick(object? sender, RoutedEventArgs e)
        => Controller?.ToggleAirspaceLayer((sender as ToggleButton)?.IsChecked == true);

    private void OnAdsbLayerToggleClick(object? sender, RoutedEventArgs e)
        => Controller?.SetAdsbEnabled((sender as ToggleButton)?.IsChecked == true);

    private void OnReplaySliderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _replayScrubbing = true;
        _viewModel?.Replay.BeginScrub();
    }

    private void OnReplaySliderPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_replayScrubbing) return;
        _replayScrubbing = false;
        _viewModel?.Replay.EndScrub(ReplaySlider.Value);
    }

    private void OnReplaySliderValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        // Only the user's drag seeks; position updates from playback move the slider too.
        if (_replayScrubbing)
            _viewModel?.Replay.ScrubTo(e.NewValue);
    }
}
