/*
 * Exposes the main view model to an external controller as JSON snapshots, parameter maps,
 * screenshots and imperative actions such as connect, navigate, write parameters, reboot, set
 * flight mode and calibrate. Nearly every member hands its body to Ui or UiAsync and reads or
 * changes state only through the shared _vm. Failures reach the caller as ControlException
 * messages rather than booleans. Parameter writes stage values in the parameter tree, send them,
 * then revert whatever is still marked modified, so no staged edits are left behind. Calibration
 * alone talks to the MAVLink service directly.
 */
using System.Text.Json.Nodes;
using GcsX.Models;
using GcsX.Services;
using MAVLink;

namespace GcsX.ViewModels;

public partial class MainViewModel : ViewModelBase, IParametersViewModel, IDisposable
{
    private sealed partial class ControlHost : IControlHost
    {
        public Task<JsonObject> GetStatusAsync() => Ui(() =>
        {
            var vm = _vm;
            string connectionType = vm.SelectedConnectionType;
            string port = connectionType switch
            {
                "TCP Network" => $"{vm.TcpHost}:{vm.TcpPort}",
                "UDP Network" => $"{vm.UdpHost}:{vm.UdpPort}",
                _ => $"{vm.SelectedPort} @ {vm.SelectedBaudRate}",
            };
            return new JsonObject
            {
                ["connected"] = vm.IsConnected,
                ["connectionType"] = connectionType,
                ["port"] = port,
                ["armed"] = vm.IsArmed,
                ["flightMode"] = vm.FlightMode,
                ["vehicleType"] = vm.MavLinkService.VehicleType,
                ["sysid"] = vm.MavLinkService.TargetSystemId,
                ["parametersReady"] = vm.IsParametersReady,
                ["parameterCount"] = vm.ParametersInternal.Count,
                ["replayActive"] = vm.Replay.IsActive,
                ["appVersion"] = AppVersionInfo.PublishedVersion ?? AppVersionInfo.AssemblyVersion,
            };
        });

        public Task<JsonObject> GetTelemetryAsync() => Ui(() =>
        {
            // The snapshot is read once into td, and every field below is built from that one
            // object.
            TelemetryData td = _vm.SnapshotTelemetry();
            return new JsonObject
            {
                ["mode"] = td.FlightMode,
                ["armed"] = td.Armed,
                ["attitudeDeg"] = new JsonObject
                {
                    ["roll"] = D(td.RollDeg),
                    ["pitch"] = D(td.PitchDeg),
                    ["yaw"] = D(td.YawDeg),
                },
                ["position"] = new JsonObject
                {
                    ["lat"] = D(td.Latitude),
                    ["lon"] = D(td.Longitude),
                },
                ["altitudeM"] = D(td.AltitudeM),
                ["speedMps"] = new JsonObject
                {
                    ["air"] = D(td.Airspeed),
                    ["ground"] = D(td.Groundspeed),
                    ["climb"] = D(td.ClimbRate),
                },
                ["battery"] = new JsonObject
                {
                    ["voltage"] = D(td.Voltage),
                    ["voltage2"] = D(td.Voltage2),
                    ["current"] = D(td.Current),
                    ["current2"] = D(td.Current2),
                    ["remainingPct"] = td.BatteryRemainingPct,
                },
                ["gps"] = new JsonObject
                {
                    ["fix"] = td.Gps1FixType,
                    ["satellites"] = td.Gps1Satellites,
                    ["fix2"] = td.Gps2FixType,
                    ["satellites2"] = td.Gps2Satellites,
                },
                ["missionSeq"] = td.MissionCurrentSeq,
            };
        });

        public Task<Dictionary<string, float?>> GetParamsAsync(IReadOnlyList<string> names) => Ui(() =>
        {
            var result = new Dictionary<string, float?>(StringComparer.Ordinal);
            foreach (var name in names)
            {
                // A name missing from the parameter table maps to null instead of being dropped,
                // so each distinct requested name gets an entry; a repeated name just overwrites
                // its own key.
                result[name] = _vm._parameters.TryGetValue(name, out float value) ? value : null;
            }
            return result;
        });

        /// <summary>
        /// A null or empty prefix returns every parameter, and the prefix match ignores case, so
        /// "batt" also finds "BATT_MONITOR".
        /// </summary>
        public Task<Dictionary<string, float>> ListParamsAsync(string prefix) => Ui(() =>
            _vm._parameters
                .Where(kv => string.IsNullOrEmpty(prefix) || kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal));

        public async Task<string> CaptureScreenshotAsync()
        {
            // An unset capture delegate and a null result both end as null here and become the
            // exception below.
            byte[]? png = await Ui<byte[]?>(() => _vm.CaptureMainWindowPng?.Invoke());
            if (png == null)
                throw new ControlException("screenshot unavailable (window not rendered)");

            string dir = Path.Combine(Path.GetTempPath(), "gcsx-control");
            // The timestamp goes down to milliseconds, so two captures within the same second
            // still get different names.
            string path = Path.Combine(dir, $"shot-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
            // The directory creation, the write and the pruning run through Task.Run rather than
            // inside the Ui or UiAsync calls.
            await Task.Run(() =>
            {
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(path, png);
                // Files are sorted newest first by creation time and the first 20 are kept, the
                // new shot included, so with 23 files on disk the 3 oldest are deleted.
                foreach (var old in new DirectoryInfo(dir).GetFiles("shot-*.png")
                             .OrderByDescending(f => f.CreationTimeUtc)
                             .Skip(20))
                {
                    try
                    {
                        old.Delete();
                    }
                    catch
                    {
                        // Old screenshots are pruned on a best-effort basis.
                    }
                }
            });
            return path;
        }

        public Task<JsonArray> GetMessagesAsync(int count) => Ui(() =>
        {
            var messages = new JsonArray();
            // TakeLast returns nothing for a count of zero or less and the whole log when the
            // count exceeds its length; times use the round-trip "O" format.
            foreach (MavLinkMessageLog msg in _vm.MavLinkMessages.TakeLast(count))
            {
                messages.Add(new JsonObject
                {
                    ["time"] = msg.Timestamp.ToString("O"),
                    ["severity"] = msg.SeverityText,
                    ["text"] = msg.Message,
                });
            }
            return messages;
        });

        public Task ConnectAsync() => UiAsync(async () =>
        {
            // Both guards run before the command, so a redundant or impossible connect is reported
            // as an error instead of doing nothing.
            if (_vm.IsConnected)
                throw new ControlException("already connected");
            if (!_vm.ConnectCommand.CanExecute(null))
                throw new ControlException("cannot connect: connection settings are incomplete");
            await _vm.ConnectCommand.ExecuteAsync(null);
        });

        public Task DisconnectAsync() => UiAsync(async () =>
        {
            if (!_vm.IsConnected)
                throw new ControlException("not connected");
            await _vm.DisconnectCommand.ExecuteAsync(null);
        });

        public Task NavigateAsync(string view, string section) => Ui(() =>
        {
            // An unrecognised view name matches no case and returns without error; section is used
            // only for the setup view.
            switch (view)
            {
                case "flight":
                    _vm.SelectFlightViewCommand.Execute(null);
                    break;
                case "plan":
                    _vm.SelectPlanViewCommand.Execute(null);
                    break;
                case "parameters":
                    _vm.SelectParameterViewCommand.Execute(null);
                    break;
                case "setup":
                    _vm.SelectSetupViewCommand.Execute(section);
                    break;
            }
        });

        public Task SetConnectionAsync(ControlConnectionSettings s) => Ui(() =>
        {
            var vm = _vm;
            if (vm.IsConnected)
                throw new ControlException("disconnect before changing connection settings");

            // An omitted type falls back to the current selection, so the checks below test the
            // type that will be in effect after this call.
            string type = s.Type ?? vm.SelectedConnectionType;
            // Every validation, including the port lookup, runs before any setting is assigned, so
            // a rejected request leaves host, port, COM and baud unchanged.
            if ((s.Host != null || s.Port.HasValue) && type == "Serial (COM)")
                throw new ControlException("host/port apply to tcp or udp; for serial use com and baud");
            if ((s.ComPort != null || s.Baud.HasValue) && type != "Serial (COM)")
                throw new ControlException("com/baud apply to serial; for tcp or udp use host and port");

            PortInfo? port = null;
            if (s.ComPort != null)
            {
                // If the port is not in the current list, the list is refreshed once and the
                // lookup is repeated before giving up.
                port = FindPort(s.ComPort);
                if (port == null)
                {
                    vm.RefreshPortsCommand.Execute(null);
                    port = FindPort(s.ComPort);
                }
                if (port == null)
                {
                    // The "Select Port" placeholder entry is left out of the list of available
                    // ports quoted in the error.
                    var available = vm.Ports
                        .Where(p => p.PortName != "Select Port")
                        .Select(p => p.PortName);
                    throw new ControlException("no serial port " + s.ComPort + "; available: " + string.Join(", ", available));
                }
            }

            if (s.Type != null)
                vm.SelectedConnectionType = s.Type;
            if (s.Host != null)
            {
                // Host and port go to the TCP fields only for "TCP Network" and otherwise to the
                // UDP fields; serial cannot reach here because the validation above rejects it.
                if (type == "TCP Network")
                    vm.TcpHost = s.Host;
                else
                    vm.UdpHost = s.Host;
            }
            if (s.Port.HasValue)
            {
                if (type == "TCP Network")
                    vm.TcpPort = s.Port.Value;
                else
                    vm.UdpPort = s.Port.Value;
            }
            if (port != null)
                vm.SelectedPortInfo = port;
            if (s.Baud.HasValue)
                vm.SelectedBaudRate = s.Baud.Value;

            // The lookup ignores case and skips the placeholder, so "com3" finds "COM3".
            PortInfo? FindPort(string name) =>
                vm.Ports.FirstOrDefault(p => p.PortName != "Select Port"
                    && string.Equals(p.PortName, name, StringComparison.OrdinalIgnoreCase));
        });

        public Task EnsureVehicleCommandsAllowedAsync() => Ui(() =>
        {
            // Replay is checked first, so during a replay the caller sees the replay message even
            // when nothing is connected.
            if (_vm.IsVehicleControlBlocked)
                throw new ControlException("log replay is active; vehicle commands are blocked");
            if (!_vm.IsConnected)
                throw new ControlException("not connected");
        });

        public Task<bool> ConfirmAsync(string title, string message, string confirmLabel) => UiAsync<bool>(async () =>
        {
            var confirm = _vm.ShowConfirmAsync;
            // With no confirmation handler attached, the request counts as declined.
            if (confirm == null)
                return false;
            return await confirm(title, message, confirmLabel);
        });

        public Task<Dictionary<string, float>> WriteParamsAsync(IReadOnlyDictionary<string, float> values) =>
            UiAsync<Dictionary<string, float>>(async () =>
            {
                // Only parameters found in the tree come back as nodes, so a lower count means at
                // least one name is unknown; the found ones are reverted and nothing is written.
                var nodes = _vm.StageParameterValues(values.Select(kv => (kv.Key, kv.Value)));
                if (nodes.Count != values.Count)
                {
                    UnstageUnwritten(nodes);
                    throw new ControlException("some parameters are missing from the parameter tree; nothing was sent");
                }

                await _vm.WriteNodesAsync(nodes, false);
                // Nodes still marked modified after the write are reverted, and the result reads
                // back the stored values, using NaN for any key not in the parameter table.
                UnstageUnwritten(nodes);
                return values.Keys.ToDictionary(
                    k => k,
                    k => _vm._parameters.TryGetValue(k, out float value) ? value : float.NaN);
            });

        // Reverts staged values that did not make it to the vehicle.
        private void UnstageUnwritten(List<ParameterTreeNodeViewModel> nodes)
        {
            bool changed = false;
            foreach (var node in nodes)
            {
                // Only nodes still flagged as modified are reset to their original value; the rest
                // are left as they are.
                if (node.IsModified)
                {
                    node.Value = node.OriginalValue;
                    changed = true;
                }
            }
            // The modified count and the grid are refreshed only when at least one node was
            // reverted.
            if (changed)
            {
                _vm.RecalculateModifiedCount();
                _vm.UpdateGridParameters(_vm.SelectedNode);
            }
        }

        public Task RebootAsync() => Ui(() =>
        {
            _vm.SendRebootToVehicle(false);
        });

        /// <summary>
        /// The match ignores case and returns the mode's spelling from the available list, or null
        /// when nothing matches.
        /// </summary>
        public Task<string?> ResolveFlightModeAsync(string mode) => Ui(() =>
            _vm.AvailableFlightModes.FirstOrDefault(m => string.Equals(m, mode, StringComparison.OrdinalIgnoreCase)));

        public Task SetFlightModeAsync(string mode) => Ui(() =>
        {
            _vm.SetFlightMode(mode);
        });

        public async Task<string> CalibrateAsync(string kind)
        {
            // "level" sends 2 in the fifth parameter; any other kind sends 4.
            float param5 = kind == "level" ? 2f : 4f;
            // This call does not go through Ui or UiAsync; ConfigureAwait(false) lets the
            // continuation resume on any thread.
            MAV_RESULT? result = await _vm.MavLinkService.SendCommandLongAckAsync(
                (ushort)MAV_CMD.PREFLIGHT_CALIBRATION, 0f, 0f, 0f, 0f, param5, 0f, 0f,
                15000, 1, CancellationToken.None).ConfigureAwait(false);
            // A null acknowledgement is reported as "TIMEOUT"; otherwise the result is given by
            // its enum name.
            return result?.ToString() ?? "TIMEOUT";
        }
    }
}
