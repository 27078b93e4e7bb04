namespace GcsX.Services;

/// <summary>Speech recognition with download progress and error reporting.</summary>
public interface ISpeechService
{
    /// <summary>Whether speech recognition is available on this platform/hardware.</summary>
    bool IsSupported { get; }

    /// <summary>Raised when speech is recognized, with the transcribed text.</summary>
    event Action<string> SpeechRecognized;

    /// <summary>Raised with a human-readable message when an error occurs (model download, init, listening).</summary>
    event Action<string> ErrorOccurred;

    /// <summary>Raised whenever the service starts or stops actively listening for speech.</summary>
    event Action<bool> ListeningStateChanged;

    /// <summary>Raised with the overall model download percentage (0–100).</summary>
    event Action<double> DownloadProgressChanged;

    /// <summary>Starts listening for speech input.</summary>
    void Start();

    /// <summary>Stops listening for speech input.</summary>
    void Stop();
}
