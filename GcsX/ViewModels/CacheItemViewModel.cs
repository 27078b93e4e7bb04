using CommunityToolkit.Mvvm.ComponentModel;
using GcsX.Services;

namespace GcsX.ViewModels;

/// <summary>
/// One tile-cache entry with its size, formatted for display.
/// </summary>
public sealed partial class CacheItemViewModel : ObservableObject
{
    public CacheEntry Entry { get; }

    public string Title => Entry.Title;

    public string Note => Entry.Note;

    [ObservableProperty]
    private string _sizeText;

    /// <summary>True when the cached size is empty.</summary>
    public bool IsEmpty { get; }

    /// <summary>
    /// The size text is formatted once here; later changes must go through SizeText so the view is
    /// notified.
    /// </summary>
    public CacheItemViewModel(CacheEntry entry, CacheSize size)
    {
        Entry = entry;
        _sizeText = CacheStore.FormatSize(size.Bytes);
        IsEmpty = size.IsEmpty;
    }
}
