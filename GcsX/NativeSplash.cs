namespace GcsX;

/// <summary>
/// The splash shown before the first window. This build shows no native splash before Avalonia
/// starts, so there is nothing to close when the main window opens.
/// </summary>
public static class NativeSplash
{
    public static void Close()
    {
    }
}
