/*
 * Looks up a place from typed text, or resolves a point picked on the mini-map, and puts the
 * geocoding result into bindable fields. SearchAsync and ResolveLocationAsync follow the same
 * pattern. Each sets IsLoading, calls the lazily created service with the main view model's
 * What3Words key, then fills the fields or writes an error message, and clears IsLoading in a
 * finally block. Successful text searches and Clear raise RequestMapFlyAndPin so the view can move
 * or unpin the map. IsWhat3WordsVisible depends on both the key and the What3Words text, so it is
 * re-notified when that text changes or when RefreshW3WVisibility is called.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Services;

namespace GcsX.ViewModels;

/// <summary>
/// Card view model for the Map Search panel.
/// Execution lives here; the view is pure glue.
/// </summary>
public partial class MapSearchCardViewModel : CardViewModelBase
{
    public override string Title => "Map Search";

    /// <summary>
    /// The service is only constructed on the first access to Value, which happens during the first
    /// search or reverse lookup.
    /// </summary>
    private readonly Lazy<MapGeocodingService> _geocodingService = new(() => new MapGeocodingService());

    // ── Search query ─────────────────────────────────────────────────────────
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Bindings still update because the attribute on _isLoading also raises a change notification
    /// for this property.
    /// </summary>
    public bool IsNotLoading => !IsLoading;

    // ── Result ───────────────────────────────────────────────────────────────
    [ObservableProperty] private double _latitude;
    [ObservableProperty] private double _longitude;
    [ObservableProperty] private string _addressText = string.Empty;
    /// <summary>
    /// Changing this text re-raises IsWhat3WordsVisible, whose result depends on it.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsWhat3WordsVisible))]
    private string _what3WordsText = string.Empty;
    [ObservableProperty] private string _plusCodeText = string.Empty;
    [ObservableProperty] private string _dmsCoordsText = string.Empty;
    [ObservableProperty] private bool _isDetailsVisible;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsNotLoading))] private bool _isLoading;

    /// <summary>Fired when the view should fly the mini-map to a location.</summary>
    public event EventHandler<(double Lat, double Lon, bool Pin, string? Label)>? RequestMapFlyAndPin;

    public MapSearchCardViewModel(MainViewModel mainViewModel) : base(mainViewModel)
    {
    }

    // ── Commands ─────────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task SearchAsync()
    {
        // A blank or whitespace-only query returns at once, leaving the loading flag and previous
        // results untouched.
        if (string.IsNullOrWhiteSpace(SearchText)) return;
        IsLoading = true;
        try
        {
            // The query goes to the service untrimmed; only the map label below is trimmed.
            var result = await _geocodingService.Value.SearchAsync(SearchText, MainViewModel.What3WordsApiKey);
            if (result is not null)
            {
                Latitude      = result.Latitude;
                Longitude     = result.Longitude;
                AddressText   = result.Address;
                What3WordsText = result.What3Words;
                PlusCodeText  = result.PlusCode;
                DmsCoordsText = MapGeocodingService.FormatDms(result.Latitude, result.Longitude);
                IsDetailsVisible = true;
                // The event fires only on a successful text search, with Pin true and the trimmed
                // query as the label, so "  Paris " becomes the label "Paris".
                RequestMapFlyAndPin?.Invoke(this, (result.Latitude, result.Longitude, true, SearchText.Trim()));
            }
            else
            {
                // On no match only the text fields are reset, so Latitude and Longitude keep their
                // previous values.
                AddressText = "No location found.";
                What3WordsText = string.Empty;
                PlusCodeText = string.Empty;
                DmsCoordsText = string.Empty;
                IsDetailsVisible = true;
            }
        }
        catch (Exception ex)
        {
            AddressText = $"Search error: {ex.Message}";
            What3WordsText = string.Empty;
            PlusCodeText = string.Empty;
            DmsCoordsText = string.Empty;
            IsDetailsVisible = true;
        }
        finally
        {
            // IsLoading resets even after an exception, so IsNotLoading becomes true again.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Clear()
    {
        SearchText    = string.Empty;
        AddressText   = string.Empty;
        What3WordsText = string.Empty;
        PlusCodeText  = string.Empty;
        DmsCoordsText = string.Empty;
        IsDetailsVisible = false;
        // Zero coordinates with Pin false and a null label tell the view to drop the pin rather
        // than fly anywhere.
        RequestMapFlyAndPin?.Invoke(this, (0, 0, false, null));
    }

    /// <summary>
    /// Called by the view for a location chosen on the mini-map.
    /// Runs reverse geocoding and populates the result panel.
    /// </summary>
    public async Task ResolveLocationAsync(double lat, double lon)
    {
        IsLoading = true;
        try
        {
            var result = await _geocodingService.Value.ReverseGeocodeAsync(lat, lon, MainViewModel.What3WordsApiKey);
            // A null result leaves the panel as it was, unlike SearchAsync, which shows a message.
            // No fly event is raised because the point came from the map itself.
            if (result is not null)
            {
                Latitude       = result.Latitude;
                Longitude      = result.Longitude;
                AddressText    = result.Address;
                What3WordsText = result.What3Words;
                PlusCodeText   = result.PlusCode;
                DmsCoordsText  = MapGeocodingService.FormatDms(result.Latitude, result.Longitude);
                IsDetailsVisible = true;
            }
        }
        catch (Exception ex)
        {
            AddressText    = $"Reverse geocoding error: {ex.Message}";
            What3WordsText = string.Empty;
            PlusCodeText   = string.Empty;
            DmsCoordsText  = string.Empty;
            IsDetailsVisible = true;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// True when the What3Words text contains a real result (not an error or
    /// missing-key placeholder). Exposed so the view can bind IsVisible directly.
    /// </summary>
    public bool IsWhat3WordsVisible =>
        !string.IsNullOrWhiteSpace(MainViewModel.What3WordsApiKey) &&
        !string.IsNullOrWhiteSpace(What3WordsText) &&
        !What3WordsText.Contains("missing") &&
        !What3WordsText.Contains("not configured") &&
        !What3WordsText.Contains("failed");

    /// <summary>
    /// Call after the What3Words API key changes in Settings, so the field
    /// container visibility binding re-evaluates without requiring another search.
    /// </summary>
    public void RefreshW3WVisibility() =>
        OnPropertyChanged(nameof(IsWhat3WordsVisible));
}
