using GcsX.ViewModels;

namespace GcsX.Views;

/// <summary>The telemetry-bar item being dragged, if any.</summary>
public static class DragManager
{
    public static StatusItemViewModel? DraggedItem { get; set; }

    public static void Reset() => DraggedItem = null;
}
