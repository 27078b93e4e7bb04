using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace GcsX.Services;

/// <summary>
/// Local automation channel: a named pipe (<see cref="PipeName"/>, current user only, one client at
/// a time) that takes one JSON request per line and answers with one JSON line.
/// Request: {"id": any, "cmd": name, ...arguments}. Reply: {"id", "ok": true, "result"} or
/// {"id", "ok": false, "error"}. Commands (arguments):
///   status, telemetry, messages (count), screenshot, params.get (names), params.list (prefix),
///   connect, disconnect, navigate (view, section), connection.set (type tcp|udp|serial, host,
///   port, com, baud), params.set (values: {name: number}), mode (mode), reboot,
///   calibrate (kind), close.
/// params.set, mode, reboot and calibrate are vehicle commands and pass the host's
/// EnsureVehicleCommandsAllowedAsync first; reboot and calibrate also ask the user.
/// </summary>
public sealed class ControlPipeServer
{
    public const string PipeName = "GcsX.Control";

    private readonly IControlHost _host;
    private readonly Action<string> _log;
    private readonly string _pipeName;
    private CancellationTokenSource? _cts;
    private NamedPipeServerStream? _pipe;

    public ControlPipeServer(IControlHost host, Action<string> log, string pipeName = PipeName)
    {
        _host = host;
        _log = log;
        _pipeName = pipeName;
    }

    /// <summary>Creates the pipe (throws when it cannot, e.g. another instance holds the name) and
    /// serves clients on a background task.</summary>
    public void Start()
    {
        var pipe = _pipe = NewPipe();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(() => ServeAsync(pipe, ct));
        _log($"listening on pipe {_pipeName}");
    }

    public void Stop()
    {
        _cts?.Cancel();
        _pipe?.Dispose();
        _log("stopped");
    }

    private NamedPipeServerStream NewPipe() =>
        new(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly | PipeOptions.FirstPipeInstance);

    // One pipe instance per client; a fresh one is made when a client leaves.
    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        while (true)
        {
            try
            {
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                _log("client connected");
                // The pipe admits only this user's processes, so the session starts authenticated.
                var session = new ControlSession { Authenticated = true };
                var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
                var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
                string? line;
                while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) != null)
                {
                    if (line.Length == 0)
                        continue;
                    var reply = await HandleLineAsync(session, line).ConfigureAwait(false);
                    await writer.WriteLineAsync(reply.Json.AsMemory(), ct).ConfigureAwait(false);
                    if (reply.Close)
                        break;
                }
                _log("client disconnected");
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _log("client lost: " + ex.Message);
            }
            catch
            {
                // Stop() was called.
            }
            finally
            {
                pipe.Dispose();
            }

            if (ct.IsCancellationRequested)
                return;
            try
            {
                pipe = _pipe = NewPipe();
            }
            catch (IOException ex)
            {
                _log("stopped: " + ex.Message);
                return;
            }
        }
    }

    /// <summary>Runs one request line against the host and returns the reply line.</summary>
    public async Task<ControlReply> HandleLineAsync(ControlSession session, string line)
    {
        JsonNode? id = null;
        try
        {
            if (JsonNode.Parse(line) is not JsonObject req)
                throw new ControlException("request must be a JSON object");
            id = req["id"]?.DeepClone();
            if (!session.Authenticated)
                return Reply(id, null, "not authenticated", close: true);

            string cmd = req["cmd"]?.GetValue<string>() ?? throw new ControlException("missing cmd");
            if (cmd == "close")
                return Reply(id, true, null, close: true);
            return Reply(id, await RunAsync(cmd, req).ConfigureAwait(false), null, close: false);
        }
        catch (ControlException ex)
        {
            return Reply(id, null, ex.Message, close: false);
        }
        catch (Exception ex)
        {
            // Malformed JSON, wrong argument types or a host failure: reported, the session goes on.
            return Reply(id, null, $"{ex.GetType().Name}: {ex.Message}", close: false);
        }
    }

    private async Task<JsonNode?> RunAsync(string cmd, JsonObject req)
    {
        switch (cmd)
        {
            case "status":
                return await _host.GetStatusAsync().ConfigureAwait(false);
            case "telemetry":
                return await _host.GetTelemetryAsync().ConfigureAwait(false);
            case "messages":
                return await _host.GetMessagesAsync(req["count"]?.GetValue<int>() ?? 20).ConfigureAwait(false);
            case "screenshot":
                return new JsonObject { ["path"] = await _host.CaptureScreenshotAsync().ConfigureAwait(false) };
            case "params.get":
            {
                var names = (req["names"] as JsonArray ?? throw new ControlException("names must be an array of parameter names"))
                    .Select(n => n!.GetValue<string>()).ToList();
                var values = await _host.GetParamsAsync(names).ConfigureAwait(false);
                var result = new JsonObject();
                foreach (var (name, value) in values)
                    result[name] = value;
                return result;
            }
            case "params.list":
                return ToJson(await _host.ListParamsAsync(req["prefix"]?.GetValue<string>() ?? string.Empty).ConfigureAwait(false));
            case "connect":
                await _host.ConnectAsync().ConfigureAwait(false);
                return true;
            case "disconnect":
                await _host.DisconnectAsync().ConfigureAwait(false);
                return true;
            case "navigate":
                await _host.NavigateAsync(
                    req["view"]?.GetValue<string>() ?? throw new ControlException("missing view"),
                    req["section"]?.GetValue<string>() ?? string.Empty).ConfigureAwait(false);
                return true;
            case "connection.set":
            {
                string? type = req["type"]?.GetValue<string>() switch
                {
                    null => null,
                    "tcp" => "TCP Network",
                    "udp" => "UDP Network",
                    "serial" => "Serial (COM)",
                    _ => throw new ControlException("type must be tcp, udp or serial"),
                };
                await _host.SetConnectionAsync(new ControlConnectionSettings(type!,
                    req["host"]?.GetValue<string>(), req["port"]?.GetValue<int>(),
                    req["com"]?.GetValue<string>(), req["baud"]?.GetValue<int>())).ConfigureAwait(false);
                return true;
            }
            case "params.set":
            {
                var values = (req["values"] as JsonObject ?? throw new ControlException("values must be an object of name: number"))
                    .ToDictionary(kv => kv.Key, kv => kv.Value!.GetValue<float>());
                await _host.EnsureVehicleCommandsAllowedAsync().ConfigureAwait(false);
                return ToJson(await _host.WriteParamsAsync(values).ConfigureAwait(false));
            }
            case "mode":
            {
                string requested = req["mode"]?.GetValue<string>() ?? throw new ControlException("missing mode");
                await _host.EnsureVehicleCommandsAllowedAsync().ConfigureAwait(false);
                string mode = await _host.ResolveFlightModeAsync(requested).ConfigureAwait(false)
                    ?? throw new ControlException("unknown flight mode " + requested);
                await _host.SetFlightModeAsync(mode).ConfigureAwait(false);
                return mode;
            }
            case "reboot":
                await _host.EnsureVehicleCommandsAllowedAsync().ConfigureAwait(false);
                await ConfirmOrThrowAsync("외부 프로그램이 기체 재부팅을 요청했습니다.", "재부팅").ConfigureAwait(false);
                await _host.RebootAsync().ConfigureAwait(false);
                return true;
            case "calibrate":
            {
                string kind = req["kind"]?.GetValue<string>() ?? throw new ControlException("missing kind");
                await _host.EnsureVehicleCommandsAllowedAsync().ConfigureAwait(false);
                await ConfirmOrThrowAsync($"외부 프로그램이 보정({kind})을 요청했습니다.", "보정").ConfigureAwait(false);
                return await _host.CalibrateAsync(kind).ConfigureAwait(false);
            }
            default:
                throw new ControlException("unknown cmd " + cmd);
        }
    }

    private async Task ConfirmOrThrowAsync(string message, string confirmLabel)
    {
        if (!await _host.ConfirmAsync("외부 제어", message, confirmLabel).ConfigureAwait(false))
            throw new ControlException("declined by the user");
    }

    // NaN (a name the cache lacks after a write) has no JSON literal and becomes null.
    private static JsonObject ToJson(Dictionary<string, float> values)
    {
        var result = new JsonObject();
        foreach (var (name, value) in values)
            result[name] = float.IsFinite(value) ? value : (float?)null;
        return result;
    }

    private static ControlReply Reply(JsonNode? id, JsonNode? result, string? error, bool close)
    {
        var reply = new JsonObject { ["id"] = id, ["ok"] = error == null };
        if (error == null)
            reply["result"] = result;
        else
            reply["error"] = error;
        return new ControlReply(reply.ToJsonString(), close);
    }
}
