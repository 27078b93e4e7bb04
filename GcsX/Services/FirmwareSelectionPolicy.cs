/*
 * Predicates that gate firmware actions. Selecting a file is blocked during any flashing.
 * Downloading also needs a chosen build and no manifest load or download running. USB flashing
 * needs a file, no flashing, no connection and no completed flash.
 */
namespace GcsX.Services;

public static class FirmwareSelectionPolicy
{
    public static bool CanSelectFile(bool isLocalFlashing, bool isRemoteFlashing)
        => !isLocalFlashing && !isRemoteFlashing;

    public static bool CanDownload(
        bool hasSelectedBuild, bool isLocalFlashing, bool isRemoteFlashing,
        bool isLoadingManifest, bool isDownloading)
        => hasSelectedBuild && !isLocalFlashing && !isRemoteFlashing && !isLoadingManifest && !isDownloading;

    public static bool CanFlashOverUsb(
        bool hasFile, bool isLocalFlashing, bool isRemoteFlashing, bool isConnected, bool isFlashCompleted)
        => hasFile && !isLocalFlashing && !isRemoteFlashing && !isConnected && !isFlashCompleted;
}
