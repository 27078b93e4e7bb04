/*
 * Implements the speech interface as a do-nothing service: it reports no support, its events
 * discard every handler so none ever fire, and Start/Stop return at once.
 */
namespace GcsX.Services;

/// <summary>
/// No-op speech service for hosts/architectures without recognizer support.
/// </summary>
public class NullSpeechService : ISpeechService
{
    public bool IsSupported => false;

    public event Action<string> SpeechRecognized { add { } remove { } }
    public event Action<string> ErrorOccurred { add { } remove { } }
    public event Action<bool> ListeningStateChanged { add { } remove { } }
    public event Action<double> DownloadProgressChanged { add { } remove { } }

    public void Start() { }
    public void Stop() { }
}
