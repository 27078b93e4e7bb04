/*
 * Holds one log entry's id, size and timestamp for a list row, formatting size and time into
 * display text once in the constructor. Changing IsDownloaded or ExistsOnDisk re-raises both
 * derived row colors, where downloaded outranks on-disk.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GcsX.ViewModels;

public partial class LogFileItemViewModel : ViewModelBase
{
    [ObservableProperty] private ushort _id;
    [ObservableProperty] private string _timeText = "Unknown";
    [ObservableProperty] private uint _size;
    [ObservableProperty] private string _sizeText = "0 KB";
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RowStatusColor)), NotifyPropertyChangedFor(nameof(RowHoverColor))]
    private bool _isDownloaded;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RowStatusColor)), NotifyPropertyChangedFor(nameof(RowHoverColor))]
    private bool _existsOnDisk;
    [ObservableProperty] private string _fileName = string.Empty;

    public string RowStatusColor => IsDownloaded 
        ? "#1A3A2A"   // Darker emerald green tint for downloaded
        : ExistsOnDisk 
            ? "#2E2A1A" // Darker amber tint for existing on drive
            : "Transparent";

    public string RowHoverColor => IsDownloaded 
        ? "#24503A"   // Darker emerald hover tint
        : ExistsOnDisk 
            ? "#3E3520" // Darker amber hover tint
            : "#1A1A1F";

    public LogFileItemViewModel(ushort id, uint size, uint timeUtc)
    {
        Id = id;
        Size = size;
        
        // The value is read as Unix seconds and shown in local time; zero gives "N/A", and a
        // failed conversion gives "Unknown".
        if (timeUtc > 0)
        {
            try
            {
                var dt = DateTime.UnixEpoch.AddSeconds(timeUtc).ToLocalTime();
                TimeText = dt.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch
            {
                TimeText = "Unknown";
            }
        }
        else
        {
            TimeText = "N/A";
        }

        // Only sizes above 1 MiB use MB, e.g. 2097152 gives "2.00 MB"; exactly 1048576 stays
        // "1024.0 KB", and 1536 gives "1.5 KB".
        if (size > 1048576) // 1024 * 1024
        {
            SizeText = $"{(double)size / 1048576:F2} MB";
        }
        else
        {
            SizeText = $"{(double)size / 1024:F1} KB";
        }
    }
}
