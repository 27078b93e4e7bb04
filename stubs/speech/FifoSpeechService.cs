// Stand-in for a speech recogniser: no package served here recognises speech without downloading a
// model, so each text line written to a FIFO (path in GCSX_SPEECH_FIFO, made when missing) is taken
// as one recognised utterance while listening. Compiled into the program (see GcsX.csproj).
using System.Runtime.InteropServices;

namespace GcsX.Services;

public sealed class FifoSpeechService : ISpeechService
{
    public const string FifoEnvVar = "GCSX_SPEECH_FIFO";

    private readonly string? _path = Environment.GetEnvironmentVariable(FifoEnvVar) is { Length: > 0 } p ? p : null;
    private volatile bool _listening;
    private Thread? _reader;

    /// <summary>Supported only when the FIFO setting is given.</summary>
    public bool IsSupported => _path != null;

    public event Action<string>? SpeechRecognized;
    public event Action<string>? ErrorOccurred;
    public event Action<bool>? ListeningStateChanged;
    // Nothing is downloaded, so no progress is ever reported.
    public event Action<double> DownloadProgressChanged { add { } remove { } }

    public void Start()
    {
        if (_path == null) return;
        if (!File.Exists(_path) && mkfifo(_path, 0x1B6 /* 0666 */) != 0)
        {
            ErrorOccurred?.Invoke($"음성 입력 FIFO를 만들 수 없습니다: {_path} (errno {Marshal.GetLastWin32Error()})");
            return;
        }
        _listening = true;
        if (_reader == null)
        {
            _reader = new Thread(ReadLoop) { IsBackground = true, Name = "Speech FIFO reader" };
            _reader.Start();
        }
        ListeningStateChanged?.Invoke(true);
    }

    public void Stop()
    {
        _listening = false;
        ListeningStateChanged?.Invoke(false);
    }

    // Opened read-write, so opening doesn't wait for a writer and the FIFO doesn't end when one
    // writer closes. Lines that arrive while not listening are dropped.
    private void ReadLoop()
    {
        try
        {
            using var reader = new StreamReader(new FileStream(_path!, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0));
            while (reader.ReadLine() is { } line)
                if (_listening && line.Trim().Length > 0) SpeechRecognized?.Invoke(line.Trim());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorOccurred?.Invoke($"음성 입력 FIFO를 읽을 수 없습니다: {ex.Message}");
        }
        _reader = null;
        if (_listening) Stop();
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int mkfifo(string path, uint mode);
}
