/*
 * Builds and maintains the Mapsui map. It swaps the base tile layer when the provider or layer
 * type changes, stacks the overlay layers, attaches view-model events, moves one map container
 * between the main and plan hosts, shows or hides debug logging, and picks between blinking the
 * drone marker and redrawing it on a timer. InitializeMap must run first: it fixes the navigator's
 * resolutions before UpdateMapLayer, the zoom clamps and the default centering read them. The
 * fields declared here hold the trail, survey, pin and interaction state that the rest of the
 * class reads and updates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using BruTile.Predefined;
using GcsX.Models;
using GcsX.Services;
using GcsX.ViewModels;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Tiling.Layers;
using Mapsui.UI.Avalonia;
using Mapsui.Widgets.InfoWidgets;

namespace GcsX.Views;

internal sealed partial class MapController
{
    /// <summary>
    /// Holds ADS-B tracks keyed by a uint value, so each key keeps at most one track.
    /// </summary>
    private readonly Dictionary<uint, AdsbTrack> _adsbTracks = new();
    private readonly OpenSkyAdsbClient _openSky = new();
    private bool _isAirspaceLayerVisible = true;
    /// <summary>
    /// Default redraw rate. StartFrameTimer turns it into a 100 ms interval, and it matches the
    /// item checked by UpdateFpsMenuCheckedState.
    /// </summary>
    private int _mapFpsLimit = 10;
    /// <summary>
    /// Created on first use in StartFrameTimer and stopped whenever the vehicle state is not live;
    /// null until then.
    /// </summary>
    private Avalonia.Threading.DispatcherTimer? _frameTimer;
    /// <summary>
    /// NaN in both coordinates means no pin is selected.
    /// </summary>
    private double _selectedPinLat = double.NaN;
    private double _selectedPinLon = double.NaN;
    /// <summary>
    /// MinValue means no interaction has been recorded yet; NotifyUserInteraction stores UTC times.
    /// </summary>
    private DateTime _lastUserInteractionTime = DateTime.MinValue;
    /// <summary>
    /// NaN until a pointer position has been recorded.
    /// </summary>
    private double _lastMouseLat = double.NaN;
    private double _lastMouseLon = double.NaN;
    private readonly MapPanProfiler _panProfiler = new();
    /// <summary>
    /// UpdateBlinkTimerState sets this back to true when live state resumes, so the drone marker is
    /// not left hidden mid-blink.
    /// </summary>
    private bool _blinkVisible = true;
    /// <summary>
    /// A set, so a waypoint item is recorded at most once however often subscriptions are synced.
    /// </summary>
    private readonly HashSet<WaypointItem> _subscribedWaypoints = new();

    /// <summary>
    /// Created with the controller rather than in InitializeMap, so it exists before the map does.
    /// InitializeMap adds it last. With Style null there is no layer-wide style, so only styles set
    /// on the features apply.
    /// </summary>
    public Mapsui.Layers.WritableLayer DroneLayer { get; } = new Mapsui.Layers.WritableLayer { Name = "Drone", Style = null };

    // Trail (flight path) — persistent polyline behind the drone.
    private readonly List<TrailPoint> _trailPoints = new();
    /// <summary>
    /// NaN means no trail point has been recorded yet.
    /// </summary>
    private double _trailLastLat = double.NaN;
    private double _trailLastLon = double.NaN;

    // Survey polygon
    private readonly List<(double lat, double lon)> _surveyVertices = new();

    /// <summary>
    /// Stores delegates rather than controls, so the map and named controls are looked up at each
    /// call and may not exist yet when the controller is built.
    /// </summary>
    public MapController(Func<MapControl> getMap, Func<bool> isAutoCenterEnabled, Func<string, Control> findControl)
    {
        _getMap = getMap;
        _isAutoCenterEnabled = isAutoCenterEnabled;
        _findControl = findControl;
    }

    /// <summary>
    /// Each of the three layer buttons passes its type to SetMapLayer.
    /// </summary>
    public void OnStreetLayerClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        SetMapLayer(MapLayerType.Street);
    }

    public void OnSatelliteLayerClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        SetMapLayer(MapLayerType.Satellite);
    }

    public void OnHybridLayerClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        SetMapLayer(MapLayerType.Hybrid);
    }

    /// <summary>
    /// Stores the choice and rebuilds the base layer. UpdateMapLayer may still force Street for
    /// providers other than Google, Bing, VWorld and Esri.
    /// </summary>
    public void SetMapLayer(MapLayerType type)
    {
        _currentLayerType = type;
        UpdateMapLayer();
    }

    /// <summary>
    /// Returns the minimum allowed zoom (resolution index) for the given provider.
    /// Index 0 = most zoomed out, higher index = more zoomed in.
    /// </summary>
    private static int ProviderMinZoom(MapProvider provider) => provider switch
    {
        MapProvider.VWorld => 6,
        _ => 0 // default: no restriction — allow all zoom levels
    };

    /// <summary>
    /// Clamps the current map resolution so the user cannot zoom out beyond the
    /// provider's supported range.
    /// </summary>
    private void ClampZoomToProviderRange(Mapsui.UI.Avalonia.MapControl mapControl)
    {
        // Example: with VWorld, minZoom is 6, so resolutions[6] becomes the coarsest resolution
        // allowed. Every other provider returns 0 and leaves here.
        int minZoom = ProviderMinZoom(_currentProvider);
        if (minZoom <= 0) return; // no restriction

        var navigator = mapControl.Map?.Navigator;
        var resolutions = navigator?.Resolutions;
        // The count check keeps resolutions[minZoom] in range when the navigator has too few
        // levels.
        if (navigator == null || resolutions == null || resolutions.Count <= minZoom) return;

        double maxResolution = resolutions[minZoom];
        // A larger resolution means more map units per pixel, that is, further out. The view is
        // re-zoomed about its current center, so it does not jump sideways.
        if (navigator.Viewport.Resolution > maxResolution)
        {
            navigator.CenterOnAndZoomTo(
                new Mapsui.MPoint(navigator.Viewport.CenterX, navigator.Viewport.CenterY),
                maxResolution);
        }
    }

    /// <summary>
    /// Works like ClampZoomToProviderRange but only computes the value without moving the map, so a
    /// target resolution can be clamped before navigating. The input comes back unchanged when
    /// there is no restriction or not enough resolutions.
    /// </summary>
    private double ClampResolutionToProvider(double resolution)
    {
        int minZoom = ProviderMinZoom(_currentProvider);
        var resolutions = _getMap()?.Map?.Navigator?.Resolutions;

        if (minZoom <= 0 || resolutions == null || resolutions.Count <= minZoom)
            return resolution;

        double maxResolution = resolutions[minZoom];
        // Example: if resolutions[6] is 2445.98 and 9783.94 is asked for, 2445.98 is returned;
        // 611.5 passes through unchanged.
        return resolution > maxResolution ? maxResolution : resolution;
    }

    /// <summary>
    /// Builds the new tile layer, swaps it in at the old layer's stack position, then clamps the
    /// zoom, restyles the buttons and redraws. It returns without changes when the map is missing
    /// or the provider yields no layer.
    /// </summary>
    public void UpdateMapLayer()
    {
        Mapsui.UI.Avalonia.MapControl? mapControl = _getMap();
        if (mapControl?.Map == null) return;

        // Ensure current selection is valid for the provider
        if (_currentProvider != MapProvider.Google && _currentProvider != MapProvider.Bing &&
            _currentProvider != MapProvider.VWorld && _currentProvider != MapProvider.Esri)
        {
            // Only these four providers offer Satellite and Hybrid, which matches the buttons
            // UpdateButtonStyles disables.
            _currentLayerType = MapLayerType.Street;
        }

        // Create the new tile layer BEFORE touching the map so the old tiles stay
        // visible while the new provider's tiles are being downloaded.
        var newTileLayer = MapTileSource.CreateLayer(_currentProvider, _currentLayerType);
        // A null layer leaves the old layer and _baseTileLayer as they are.
        if (newTileLayer == null) return;

        var layers = mapControl.Map.Layers;

        // Find the exact layer we added last time (safe — avoids touching other
        // overlay layers).  Fall back to the first unknown TileLayer for safety.
        var oldTileLayer = (_baseTileLayer != null && layers.Contains(_baseTileLayer))
            ? _baseTileLayer
            : layers.OfType<TileLayer>().FirstOrDefault(l =>
                l.Name != "Drone" && l.Name != "Target" && l.Name != "Waypoints" && l.Name != "WaypointPath");

        // The layer stored last time is preferred. The name filter only matters when that layer is
        // gone, and it skips tile layers carrying the overlay names.
        if (oldTileLayer != null)
        {
            // Replace in-place so tiles stay at the same render index — no blank gap.
            int insertIndex = 0;
            // Counts the layers ahead of the old one. Example: if it is the third layer,
            // insertIndex ends at 2 and the new layer takes that slot.
            foreach (var layer in layers)
            {
                if (layer == oldTileLayer) break;
                insertIndex++;
            }
            layers.Remove(oldTileLayer);
            layers.Insert(insertIndex, newTileLayer, 0);
        }
        else
        {
            // First time — insert at the bottom of the stack.
            layers.Insert(0, newTileLayer, 0);
        }

        // Stored so the next call finds this exact layer rather than searching by type and name.
        _baseTileLayer = newTileLayer;

        // Clamped after the swap, because the new provider may allow less zoom-out than the old
        // one.
        ClampZoomToProviderRange(mapControl);
        UpdateButtonStyles();
        mapControl.RefreshGraphics();
    }

    /// <summary>
    /// Syncs the three layer-type buttons and the provider menu checks with _currentProvider and
    /// _currentLayerType. Any control that is not found is skipped.
    /// </summary>
    public void UpdateButtonStyles()
    {
        MapAreaView? mapArea = _findControl("MapAreaPanel") as MapAreaView;
        var streetBtn = mapArea?.FindControl<Button>("StreetLayerBtn");
        var satelliteBtn = mapArea?.FindControl<Button>("SatelliteLayerBtn");
        var hybridBtn = mapArea?.FindControl<Button>("HybridLayerBtn");

        bool isCustomProvider = _currentProvider != MapProvider.Google &&
            _currentProvider != MapProvider.Bing &&
            _currentProvider != MapProvider.VWorld &&
            _currentProvider != MapProvider.Esri;

        if (streetBtn != null)
        {
            streetBtn.IsEnabled = true;
            SetButtonActiveState(streetBtn, _currentLayerType == MapLayerType.Street);
        }
        if (satelliteBtn != null)
        {
            // Satellite and Hybrid are disabled for the same providers that UpdateMapLayer forces
            // to Street. Street stays enabled for every provider.
            satelliteBtn.IsEnabled = !isCustomProvider;
            SetButtonActiveState(satelliteBtn, _currentLayerType == MapLayerType.Satellite);
        }
        if (hybridBtn != null)
        {
            hybridBtn.IsEnabled = !isCustomProvider;
            SetButtonActiveState(hybridBtn, _currentLayerType == MapLayerType.Hybrid);
        }

        // Update provider menu checked states
        var googleItem = this.FindControl<Avalonia.Controls.MenuItem>("GoogleProviderMenu");
        var bingItem = this.FindControl<Avalonia.Controls.MenuItem>("BingProviderMenu");
        var osmItem = this.FindControl<Avalonia.Controls.MenuItem>("OsmProviderMenu");
        var osmHotItem = this.FindControl<Avalonia.Controls.MenuItem>("OsmHotProviderMenu");
        var vworldItem = this.FindControl<Avalonia.Controls.MenuItem>("VWorldProviderMenu");
        var esriItem = this.FindControl<Avalonia.Controls.MenuItem>("EsriProviderMenu");
        var cartoDbDarkItem = this.FindControl<Avalonia.Controls.MenuItem>("CartoDbDarkProviderMenu");
        var cartoDbLightItem = this.FindControl<Avalonia.Controls.MenuItem>("CartoDbLightProviderMenu");
        var cartoDbVoyagerItem = this.FindControl<Avalonia.Controls.MenuItem>("CartoDbVoyagerProviderMenu");
        var usgsTopoItem = this.FindControl<Avalonia.Controls.MenuItem>("UsgsTopoProviderMenu");

        // Each provider item is checked exactly when it matches the current provider, so at most
        // one shows a check.
        if (googleItem != null) googleItem.IsChecked = (_currentProvider == MapProvider.Google);
        if (bingItem != null) bingItem.IsChecked = (_currentProvider == MapProvider.Bing);
        if (osmItem != null) osmItem.IsChecked = (_currentProvider == MapProvider.OSM);
        if (osmHotItem != null) osmHotItem.IsChecked = (_currentProvider == MapProvider.OSM_HOT);
        if (vworldItem != null) vworldItem.IsChecked = (_currentProvider == MapProvider.VWorld);
        if (esriItem != null) esriItem.IsChecked = (_currentProvider == MapProvider.Esri);
        if (cartoDbDarkItem != null) cartoDbDarkItem.IsChecked = (_currentProvider == MapProvider.CartoDB_Dark);
        if (cartoDbLightItem != null) cartoDbLightItem.IsChecked = (_currentProvider == MapProvider.CartoDB_Light);
        if (cartoDbVoyagerItem != null) cartoDbVoyagerItem.IsChecked = (_currentProvider == MapProvider.CartoDB_Voyager);
        if (usgsTopoItem != null) usgsTopoItem.IsChecked = (_currentProvider == MapProvider.USGS_Topo);
    }

    /// <summary>
    /// The active button gets fixed colors and bold text. Inactive buttons take theme brushes, so
    /// only the inactive look follows the theme.
    /// </summary>
    private void SetButtonActiveState(Button btn, bool isActive)
    {
        if (isActive)
        {
            btn.Background = Avalonia.Media.Brush.Parse("#00E5FF");
            btn.Foreground = Avalonia.Media.Brush.Parse("#121214");
            btn.FontWeight = Avalonia.Media.FontWeight.Bold;
        }
        else
        {
            // Adapt to the user's theme so the inactive type selector strip
            // doesn't flash a dark surface inside an otherwise light UI.
            btn.Background = ResolveThemeBrush(btn, "SurfaceAltBrush", "#1E1E22");
            // Each theme key has a hex fallback that is used when the resource is missing.
            btn.Foreground = ResolveThemeBrush(btn, "TextSecondaryBrush", "#A0A0AB");
            btn.FontWeight = Avalonia.Media.FontWeight.Normal;
        }
    }

    /// <summary>
    /// Looks the key up for the control's actual theme variant. A found value that is not an IBrush
    /// also falls through to parsing the fallback color.
    /// </summary>
    private static IBrush ResolveThemeBrush(Control ctx, string key, string fallback)
    {
        if (ctx.TryFindResource(key, ctx.ActualThemeVariant, out var v) && v is IBrush brush)
            return brush;
        return Avalonia.Media.Brush.Parse(fallback);
    }

    /// <summary>
    /// Primary text brush for menu items, with a fixed fallback color.
    /// </summary>
    private static IBrush MenuFg(Control ctx) =>
        ResolveThemeBrush(ctx, "TextPrimaryBrush", "#E1E1E6");

    /// <summary>Retints a context menu's surface so the OS-native dark menu
    /// flyout doesn't leak through when the user has switched the app to a
    /// light theme.</summary>
    private static void ThemeContextMenu(Avalonia.Controls.ContextMenu menu, Control ctx)
    {
        // Only the surface and border are retinted; item foregrounds come from MenuFg.
        menu.Background = ResolveThemeBrush(ctx, "SurfaceBrush", "#161619");
        menu.BorderBrush = ResolveThemeBrush(ctx, "PanelBorderBrush", "#2D2D35");
    }

    /// <summary>
    /// The item's Tag must hold a MapProvider name. An unparseable tag, or a click on the provider
    /// already active, changes nothing and does not rebuild the layer.
    /// </summary>
    public void OnProviderMenuClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Avalonia.Controls.MenuItem item && item.Tag != null)
        {
            if (Enum.TryParse<MapProvider>(item.Tag.ToString(), out MapProvider newProvider))
            {
                if (_currentProvider != newProvider)
                {
                    _currentProvider = newProvider;
                    UpdateMapLayer();
                }
            }
        }
    }

    /// <summary>
    /// The Tag must parse as an integer frame rate; anything else is ignored. The value goes
    /// through the MapFpsLimit property rather than straight into the field.
    /// </summary>
    public void OnFpsLimitMenuClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Avalonia.Controls.MenuItem item && item.Tag != null)
        {
            if (int.TryParse(item.Tag.ToString(), out int limit))
            {
                MapFpsLimit = limit;
            }
        }
    }

    /// <summary>
    /// Only 60, 30, 15, 10 and 5 have menu items. Any other limit leaves all five unchecked.
    /// </summary>
    public void UpdateFpsMenuCheckedState()
    {
        var fps60Item = this.FindControl<Avalonia.Controls.MenuItem>("FpsLimit60Menu");
        var fps30Item = this.FindControl<Avalonia.Controls.MenuItem>("FpsLimit30Menu");
        var fps15Item = this.FindControl<Avalonia.Controls.MenuItem>("FpsLimit15Menu");
        var fps10Item = this.FindControl<Avalonia.Controls.MenuItem>("FpsLimit10Menu");
        var fps5Item = this.FindControl<Avalonia.Controls.MenuItem>("FpsLimit5Menu");

        if (fps60Item != null) fps60Item.IsChecked = (_mapFpsLimit == 60);
        if (fps30Item != null) fps30Item.IsChecked = (_mapFpsLimit == 30);
        if (fps15Item != null) fps15Item.IsChecked = (_mapFpsLimit == 15);
        if (fps10Item != null) fps10Item.IsChecked = (_mapFpsLimit == 10);
        if (fps5Item != null) fps5Item.IsChecked = (_mapFpsLimit == 5);
    }

    /// <summary>
    /// Unknown provider or layer names fall back to Google and Street. A resolution of zero or less
    /// counts as no saved view and is replaced by the fixed default center and zoom.
    /// </summary>
    public void RestoreMapSettings(double centerX, double centerY, double resolution, string providerName, string layerName)
    {
        // Restore provider
        if (!Enum.TryParse<MapProvider>(providerName, out var provider))
            provider = MapProvider.Google;
        _currentProvider = provider;

        // Restore layer type
        if (!Enum.TryParse<MapLayerType>(layerName, out var type))
            type = MapLayerType.Street;
        _currentLayerType = type;

        var map = _getMap();
        if (map?.Map != null)
        {
            var navigator = map.Map.Navigator;
            double cX = centerX;
            double cY = centerY;
            double cRes = resolution;

            // Example: a saved resolution of 0 uses Resolutions[DefaultZoomLevel], or
            // DefaultZoomResolution if the navigator has too few levels.
            if (cRes <= 0)
            {
                cX = 14135490.0;
                cY = 4518375.0;
                var resolvedResolutions = navigator.Resolutions;
                cRes = (resolvedResolutions != null && resolvedResolutions.Count > DefaultZoomLevel)
                    ? resolvedResolutions[DefaultZoomLevel]
                    : DefaultZoomResolution;
            }

            // Clamped before navigating, so a VWorld view restored far out lands at its coarsest
            // allowed level in one step.
            cRes = ClampResolutionToProvider(cRes);
            navigator.CenterOnAndZoomTo(new Mapsui.MPoint(cX, cY), cRes);
        }

        // Runs even when the map is missing, because UpdateMapLayer checks for that itself. It
        // also re-validates the layer type for the restored provider.
        UpdateMapLayer();
    }

    /// <summary>
    /// Detaches every handler from the old view model before attaching to the new one, so events
    /// never fire into a replaced model. Assigning the same model again unsubscribes and then
    /// resubscribes, which leaves one subscription each.
    /// </summary>
    public GcsX.ViewModels.MainViewModel? ViewModel
    {
        get => _viewModel;
        set
        {
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _viewModel.Waypoints.CollectionChanged -= OnWaypointsCollectionChanged;
                // Waypoint-level subscriptions are dropped along with the collection handler.
                UnsubscribeAllWaypoints();
                if (_viewModel.MapSearch != null)
                    _viewModel.MapSearch.RequestMapFlyAndPin -= OnRequestMapFlyAndPin;
                _viewModel.Favorites.CollectionChanged -= OnFavoritesCollectionChanged;
                _viewModel.RequestCenterOnLocation -= OnRequestCenterOnLocation;
                _viewModel.RequestTruncateFlightTrail -= TruncateTrailTo;
                // The blink timer is stopped here; the frame timer is left as it is.
                StopBlinkTimer();
            }

            _viewModel = value;

            if (_viewModel != null)
            {
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
                _viewModel.Waypoints.CollectionChanged += OnWaypointsCollectionChanged;
                SyncWaypointSubscriptions();
                if (_viewModel.MapSearch != null)
                    _viewModel.MapSearch.RequestMapFlyAndPin += OnRequestMapFlyAndPin;
                _viewModel.Favorites.CollectionChanged += OnFavoritesCollectionChanged;
                _viewModel.RequestCenterOnLocation += OnRequestCenterOnLocation;
                _viewModel.RequestTruncateFlightTrail += TruncateTrailTo;
                // Draws favorites at once and chooses blink or frame updates for the new model's
                // current state.
                UpdateFavoritesLayer();
                UpdateBlinkTimerState();
            }
        }
    }

    /// <summary>
    /// In UTC; DateTime.MinValue until the first NotifyUserInteraction.
    /// </summary>
    public DateTime LastUserInteractionTime => _lastUserInteractionTime;

    /// <summary>
    /// Records the time of the latest user interaction with the map.
    /// </summary>
    public void NotifyUserInteraction() => _lastUserInteractionTime = DateTime.UtcNow;

    /// <summary>
    /// These overlay layers stay null until InitializeMap creates them.
    /// </summary>
    public WritableLayer? TargetLayer { get; private set; }
    public WritableLayer? WaypointPathLayer { get; private set; }
    public WritableLayer? WaypointsLayer { get; private set; }
    public WritableLayer? LocationPinLayer { get; private set; }
    public WritableLayer? HomeLayer { get; private set; }
    public WritableLayer? FavoritesLayer { get; private set; }
    public bool SelectingFromMap { get; set; }

    /// <summary>
    /// The setter always reapplies visibility, even when the value has not changed.
    /// </summary>
    public bool ShowDebugInfo
    {
        get => _showDebugInfo;
        set
        {
            _showDebugInfo = value;
            UpdateLoggingWidgetVisibility();
        }
    }

    /// <summary>
    /// Sets the zoom levels, base layer, default view and overlay stack, then hooks the pointer and
    /// key events. It returns early without the map.
    /// </summary>
    public void InitializeMap()
    {
        var mapControl = _getMap();
        if (mapControl?.Map == null) return;
        // Avalonia only delivers KeyDown to a focused control, so OnMapKeyDown depends on this.
        mapControl.Focusable = true;

        // Use the web-mercator tile schema's resolutions (zoom 0–21) so that the
        // navigator's zoom steps line up with the tile levels.
        var resolutions = new GlobalSphericalMercator(0, 21, null).Resolutions;
        // Sorted from largest units-per-pixel down, so index 0 is the most zoomed-out level.
        // ProviderMinZoom and DefaultZoomLevel rely on this ordering.
        var wantedResolutions = resolutions.Values
            .Select(r => r.UnitsPerPixel)
            .OrderByDescending(r => r)
            .ToList();

        // Must be set before UpdateMapLayer and the centering below, since both read
        // Navigator.Resolutions.
        mapControl.Map.Navigator.OverrideResolutions = wantedResolutions;

        // The base tile layer goes in first, at the bottom. Each overlay below is then added on
        // top of the ones before it.
        UpdateMapLayer();

        // Resolutions[DefaultZoomLevel] is available because the override above always produces 22 entries.
        mapControl.Map.Navigator.CenterOnAndZoomTo(
            new MPoint(14135490.0, 4518375.0),
            mapControl.Map.Navigator.Resolutions[DefaultZoomLevel]);

        // Layers added later draw above earlier ones: Target lowest among the overlays, then path,
        // waypoints, pins, home, favorites, survey, fence, rally and trail.
        TargetLayer = new WritableLayer { Name = "Target", Style = null };
        mapControl.Map.Layers.Add(TargetLayer);

        WaypointPathLayer = new WritableLayer { Name = "WaypointPath", Style = null };
        mapControl.Map.Layers.Add(WaypointPathLayer);
        WaypointsLayer = new WritableLayer { Name = "Waypoints", Style = null };
        mapControl.Map.Layers.Add(WaypointsLayer);
        LocationPinLayer = new WritableLayer { Name = "LocationPin", Style = null };
        mapControl.Map.Layers.Add(LocationPinLayer);
        HomeLayer = new WritableLayer { Name = "Home", Style = null };
        mapControl.Map.Layers.Add(HomeLayer);
        FavoritesLayer = new WritableLayer { Name = "Favorites", Style = null };
        mapControl.Map.Layers.Add(FavoritesLayer);
        SurveyLayer = new WritableLayer { Name = "Survey", Style = null };
        mapControl.Map.Layers.Add(SurveyLayer);
        FenceLayer = new WritableLayer { Name = "Fence", Style = null };
        mapControl.Map.Layers.Add(FenceLayer);
        RallyLayer = new WritableLayer { Name = "Rally", Style = null };
        mapControl.Map.Layers.Add(RallyLayer);
        TrailLayer = new WritableLayer { Name = "Trail", Style = null };
        mapControl.Map.Layers.Add(TrailLayer);
        // Called before the drone layer is added, so the drone stays the last layer added.
        InitAirspaceLayer(mapControl);
        // The drone layer is added last, so it draws above all the other overlays.
        mapControl.Map.Layers.Add(DroneLayer);
        // Drawn again now that FavoritesLayer exists, since the ViewModel setter may have run
        // before it was created.
        UpdateFavoritesLayer();

        // Applies the current ShowDebugInfo value to the map's logging widget.
        UpdateLoggingWidgetVisibility();

        // The control's own menu is kept so UpdateMapHost can switch between it and the plan menu.
        _mapContextMenu = mapControl.ContextMenu;
        _planContextMenu = CreatePlanContextMenu();

        mapControl.PointerMoved += OnMapPointerMoved;
        mapControl.PointerPressed += OnMapPointerPressed;
        mapControl.PointerReleased += OnMapPointerReleased;
        mapControl.PointerWheelChanged += OnMapPointerWheelChanged;
        // A second PointerPressed handler, so each press runs both OnMapPointerPressed and
        // OnPlanMapPointerPressed, in that order.
        mapControl.PointerPressed += OnPlanMapPointerPressed;
        mapControl.KeyDown += OnMapKeyDown;
    }

    /// <summary>
    /// Moves the single map container between the main and plan hosts, then sizes its rows and
    /// context menu for the active view. It does nothing until a view model is set.
    /// </summary>
    public void UpdateMapHost()
    {
        if (ViewModel == null) return;

        var mapArea = this.FindControl<MapAreaView>("MapAreaPanel");
        var planView = this.FindControl<PlanView>("PlanView");
        if (_mapContainer == null)
        {
            // Looked up once and cached, then reused wherever the container is currently hosted.
            _mapContainer = mapArea?.FindControl<Avalonia.Controls.Grid>("MainMapLayout");
        }
        var mapContainer = _mapContainer;
        var mapControl = _getMap();
        var mapAreaHost = mapArea?.FindControl<Avalonia.Controls.Panel>("MapHostMain");
        var planMapHost = planView?.FindControl<Avalonia.Controls.Panel>("MapHostPlan");

        // If any host is missing, the container stays where it is.
        if (mapContainer == null || mapAreaHost == null || planMapHost == null)
        {
            return;
        }

        var targetHost = ViewModel.IsPlanView ? planMapHost : mapAreaHost;
        var currentParent = mapContainer.Parent as Avalonia.Controls.Panel;

        // An Avalonia control can have only one parent, so it is detached from the old host before
        // being added to the new one.
        if (currentParent != null && currentParent != targetHost)
        {
            currentParent.Children.Remove(mapContainer);
        }

        if (!targetHost.Children.Contains(mapContainer))
        {
            targetHost.Children.Add(mapContainer);
        }

        bool isPlan = ViewModel.IsPlanView;
        // Row 1 holds the bottom controls and row 2 the video band. Both are collapsed in plan
        // view.
        if (mapContainer.RowDefinitions.Count >= 3)
        {
            var videoRow = mapContainer.RowDefinitions[2];
            var bottomControlsRow = mapContainer.RowDefinitions[1];

            if (isPlan)
            {
                videoRow.Height = new GridLength(0);
                bottomControlsRow.Height = new GridLength(0);
            }
            else
            {
                bottomControlsRow.Height = GridLength.Auto;
                // The video row is collapsed unless at least one camera session is docked. The `!=
                // true` also covers a null RtspCamera.
                if (ViewModel.RtspCamera?.Sessions.Any(s => !s.IsUndocked) != true)
                {
                    videoRow.Height = new GridLength(0);
                }
                else if (videoRow.Height.Value == 0)
                {
                    var h = ViewModel.RtspCamera is { VideoBandHeight: > 50 } ? ViewModel.RtspCamera.VideoBandHeight : 250;
                    videoRow.Height = new GridLength(h);
                }
            }
        }

        if (mapControl != null)
        {
            // Plan view gets the plan menu built in InitializeMap; the main view gets the
            // control's original menu.
            mapControl.ContextMenu = isPlan ? _planContextMenu : _mapContextMenu;
            mapControl.RefreshGraphics();
        }
    }

    /// <summary>
    /// ShowLoggingInMap is a static setting on LoggingWidget. When debug info is off, logging falls
    /// back to debug builds only, and the widget is disabled and cleared.
    /// </summary>
    public void UpdateLoggingWidgetVisibility()
    {
        var mapControl = _getMap();
        if (mapControl?.Map == null) return;

        LoggingWidget.ShowLoggingInMap = _showDebugInfo ? Mapsui.Widgets.ActiveMode.Yes : Mapsui.Widgets.ActiveMode.OnlyInDebugMode;

        var loggingWidget = mapControl.Map.Widgets.OfType<LoggingWidget>().FirstOrDefault();
        if (loggingWidget != null)
        {
            loggingWidget.Enabled = _showDebugInfo;

            if (_showDebugInfo)
            {
                loggingWidget.LogLevelFilter = Mapsui.Logging.LogLevel.Information;
            }
            else
            {
                loggingWidget.Clear();
            }
        }

        // Start the frame profiler while debug info is shown.
        if (_showDebugInfo)
        {
            // Started each time debug info is turned on. The callback lets the profiler read the
            // current flag.
            var topLevel = Avalonia.Controls.TopLevel.GetTopLevel(this.FindControl<MapAreaView>("MapAreaPanel"));
            if (topLevel != null)
                _panProfiler.StartFrameProfiler(topLevel, () => _showDebugInfo);
        }

        mapControl.RefreshGraphics();

        var showDebugMenuItem = this.FindControl<Avalonia.Controls.MenuItem>("ShowDebugInfoMenu");
        // IsChecked is written only when it differs from the flag.
        if (showDebugMenuItem != null && showDebugMenuItem.IsChecked != _showDebugInfo)
        {
            showDebugMenuItem.IsChecked = _showDebugInfo;
        }
    }

    /// <summary>
    /// A latitude and longitude of exactly 0,0 are treated as no position and ignored. Note that
    /// FromLonLat takes longitude first.
    /// </summary>
    public void OnCenterDroneClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        double lat = ViewModel.DroneLatitude;
        double lon = ViewModel.DroneLongitude;

        if (lat != 0.0 || lon != 0.0)
        {
            Mapsui.UI.Avalonia.MapControl? mapControl = _getMap();
            if (mapControl != null)
            {
                var pos = Mapsui.Projections.SphericalMercator.FromLonLat(new Mapsui.MPoint(lon, lat));
                // The 1000 is the navigator's animation duration in milliseconds; the zoom is
                // unchanged.
                mapControl.Map.Navigator.CenterOn(pos, 1000);
                mapControl.RefreshGraphics();
            }
        }
    }

    /// <summary>
    /// Connection or live-state changes switch the marker timers, and a new mission sequence
    /// redraws the waypoints. Other properties are ignored.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "IsConnected" or "HasLiveVehicleState")
        {
            UpdateBlinkTimerState();
        }
        else if (e.PropertyName == nameof(MainViewModel.CurrentMissionSeq))
        {
            UpdateWaypointsLayer();
        }
    }

    /// <summary>
    /// Without live vehicle state, the frame timer stops and the marker blinks. With live state,
    /// blinking stops, the marker is forced visible and drawn once at once, and frame updates
    /// resume.
    /// </summary>
    private void UpdateBlinkTimerState()
    {
        if (ViewModel == null)
        {
            StopBlinkTimer();
            return;
        }

        if (!ViewModel.HasLiveVehicleState)
        {
            _frameTimer?.Stop();
            StartBlinkTimer();
        }
        else
        {
            StopBlinkTimer();
            _blinkVisible = true;
            UpdateDroneMarker();
            StartFrameTimer();
        }
    }

    /// <summary>
    /// While the vehicle state is live, the drone and home markers follow it at MapFpsLimit frames
    /// a second; both skip their work when nothing they draw has changed.
    /// </summary>
    private void StartFrameTimer()
    {
        // The timer and its single Tick handler are created once, so repeated starts do not stack
        // handlers.
        if (_frameTimer == null)
        {
            _frameTimer = new Avalonia.Threading.DispatcherTimer();
            _frameTimer.Tick += (_, _) => { UpdateDroneMarker(); UpdateHomeMarker(); };
        }
        // The interval is recomputed on each start so a changed limit takes effect. Math.Max
        // avoids dividing by zero: 10 gives 100 ms, 30 about 33.3 ms, and 0 or less gives 1000 ms.
        _frameTimer.Interval = TimeSpan.FromMilliseconds(1000.0 / Math.Max(1, _mapFpsLimit));
        _frameTimer.Start();
    }
}
