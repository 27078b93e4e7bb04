/*
 * Exercises ControlPipeServer over a real named pipe and through HandleLineAsync directly. The
 * protocol is line-delimited JSON: each request line has an optional id and a cmd, and each reply
 * line echoes the id with ok plus either result or error. FakeHost implements IControlHost with a
 * fixed status, a small parameter cache and a log of writes. Commands that change the vehicle must
 * pass EnsureVehicleCommandsAllowedAsync before anything is written. A "close" command is
 * acknowledged and then the server ends the connection. A session that is not authenticated gets a
 * reply that closes it.
 */
using System.IO.Pipes;
using System.Text.Json.Nodes;
using GcsX.Services;
using Xunit;

namespace GcsX.Tests;

public class ControlPipeServerTests
{
    /// <summary>IControlHost double: a fixed status, a parameter cache, and a record of writes.</summary>
    private sealed class FakeHost : IControlHost
    {
        /// <summary>
        /// The cache is seeded with two parameters. Reads and writes both go through this
        /// dictionary.
        /// </summary>
        public Dictionary<string, float> Params { get; } = new() { ["BATT_CAPACITY"] = 5200, ["BATT_MONITOR"] = 4 };
        public bool Connected { get; set; } = true;
        public List<string> Calls { get; } = new();

        public Task<JsonObject> GetStatusAsync() => Task.FromResult(new JsonObject { ["connected"] = Connected, ["flightMode"] = "LOITER" });
        /// <summary>
        /// Names not in the cache map to null, which the server must pass through as a JSON null.
        /// </summary>
        public Task<Dictionary<string, float?>> GetParamsAsync(IReadOnlyList<string> names) =>
            Task.FromResult(names.ToDictionary(n => n, n => Params.TryGetValue(n, out var v) ? v : (float?)null));
        /// <summary>
        /// The gate throws ControlException directly when disconnected, rather than returning a
        /// faulted task.
        /// </summary>
        public Task EnsureVehicleCommandsAllowedAsync() =>
            Connected ? Task.CompletedTask : throw new ControlException("not connected");
        /// <summary>
        /// Each write is logged and returns the values read back from the cache, as a vehicle would
        /// confirm them.
        /// </summary>
        public Task<Dictionary<string, float>> WriteParamsAsync(IReadOnlyDictionary<string, float> values)
        {
            Calls.Add("write");
            foreach (var (k, v) in values) Params[k] = v;
            return Task.FromResult(values.ToDictionary(kv => kv.Key, kv => Params[kv.Key]));
        }

        /// <summary>
        /// These members are not used by these tests and throw if reached.
        /// </summary>
        public Task<JsonObject> GetTelemetryAsync() => throw new NotImplementedException();
        public Task<Dictionary<string, float>> ListParamsAsync(string prefix) => throw new NotImplementedException();
        public Task<string> CaptureScreenshotAsync() => throw new NotImplementedException();
        public Task<JsonArray> GetMessagesAsync(int count) => throw new NotImplementedException();
        public Task ConnectAsync() => throw new NotImplementedException();
        public Task DisconnectAsync() => throw new NotImplementedException();
        public Task NavigateAsync(string view, string section) => throw new NotImplementedException();
        public Task SetConnectionAsync(ControlConnectionSettings settings) => throw new NotImplementedException();
        public Task<bool> ConfirmAsync(string title, string message, string confirmLabel) => throw new NotImplementedException();
        public Task RebootAsync() => throw new NotImplementedException();
        public Task<string?> ResolveFlightModeAsync(string mode) => throw new NotImplementedException();
        public Task SetFlightModeAsync(string mode) => throw new NotImplementedException();
        public Task<string> CalibrateAsync(string kind) => throw new NotImplementedException();
    }

    [Fact]
    public async Task Pipe_answers_status_and_parameter_requests_then_closes()
    {
        // A GUID in the pipe name keeps concurrent test runs from connecting to each other's
        // server.
        string name = "GcsX.Control.Test." + Guid.NewGuid().ToString("N");
        var server = new ControlPipeServer(new FakeHost(), _ => { }, name);
        server.Start();
        try
        {
            // "." is the local machine. Asynchronous options match the async calls used on the
            // client side.
            using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            await client.ConnectAsync(5000);
            var reader = new StreamReader(client);
            var writer = new StreamWriter(client) { AutoFlush = true };
            // Ask sends one request line and reads exactly one reply line, which suits the
            // one-reply-per-request protocol.
            async Task<JsonNode> Ask(string line)
            {
                await writer.WriteLineAsync(line);
                return JsonNode.Parse((await reader.ReadLineAsync())!)!;
            }

            var status = await Ask("""{"id":1,"cmd":"status"}""");
            // The numeric id 1 is echoed back, and result carries the host status object.
            Assert.Equal((1, true, "LOITER"), ((int)status["id"]!, (bool)status["ok"]!, (string?)status["result"]!["flightMode"]));

            // The id may also be a string, and several names can be asked for at once.
            var values = await Ask("""{"id":"p","cmd":"params.get","names":["BATT_CAPACITY","NOPE"]}""");
            Assert.Equal(5200f, (float)values["result"]!["BATT_CAPACITY"]!);
            Assert.Null(values["result"]!["NOPE"]);

            var bad = await Ask("""{"id":3,"cmd":"fly"}""");
            // An unrecognised cmd gives ok false and an error naming the command.
            Assert.Equal((false, "unknown cmd fly"), ((bool)bad["ok"]!, (string?)bad["error"]));

            // Close is acknowledged, and then the server ends the pipe, so the next read returns
            // null (end of stream).
            Assert.True((bool)(await Ask("""{"cmd":"close"}"""))["ok"]!);
            Assert.Null(await reader.ReadLineAsync());
        }
        finally
        {
            server.Stop();
        }
    }

    [Fact]
    public async Task Parameter_write_passes_the_vehicle_command_gate()
    {
        var host = new FakeHost();
        // This server is never started. HandleLineAsync is called with an explicit session,
        // without a pipe.
        var server = new ControlPipeServer(host, _ => { });
        // This session is marked authenticated.
        var session = new ControlSession { Authenticated = true };
        const string request = """{"id":7,"cmd":"params.set","values":{"BATT_MONITOR":3}}""";

        var written = JsonNode.Parse((await server.HandleLineAsync(session, request)).Json)!;
        Assert.Equal(3f, (float)written["result"]!["BATT_MONITOR"]!);

        host.Connected = false;
        var refused = await server.HandleLineAsync(session, request);
        // The ControlException message becomes the error, and the request id is still echoed.
        Assert.Equal("""{"id":7,"ok":false,"error":"not connected"}""", refused.Json);
        // Only the first request reached WriteParamsAsync, so the gate ran before any write.
        Assert.Equal(new[] { "write" }, host.Calls);

        // A fresh, unauthenticated session asking for status gets a reply flagged to close the
        // connection.
        var closed = await server.HandleLineAsync(new ControlSession(), """{"id":8,"cmd":"status"}""");
        Assert.True(closed.Close);
    }
}
