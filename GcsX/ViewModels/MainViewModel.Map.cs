/*
 * Adds the selected favorite location to the main view model as a generated observable property
 * whose value may be null.
 */
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Input;
using Avalonia.Media;
using Mapsui;
using Mapsui.Projections;
using Mapsui.Layers;
using GcsX.Models;
using GcsX.Services;

namespace GcsX.ViewModels;

public partial class MainViewModel
{
    [ObservableProperty] private FavoriteLocation? _selectedFavorite;
}
