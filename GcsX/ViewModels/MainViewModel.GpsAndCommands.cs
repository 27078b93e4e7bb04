/*
 * Latches the target vehicle, drives the per-receiver GPS satellite signal graphs, and sends
 * MAVLink commands in order for the main view model. A detected system id is handled on the UI
 * thread: the target latch is updated, alarm state is reset when the vehicle changes, and a
 * parameter fetch is started once. Turning a satellite graph on asks the vehicle to stream a
 * per-receiver status message. The request is resent every two seconds, up to three times, until
 * one arrives, and the observable satellite list is rebuilt from either that message or
 * GPS_STATUS. Commands are appended to one shared task chain so they reach the wire in submission
 * order; a newer command can cancel the retries of older ones it supersedes. Each outcome is shown
 * in StatusText.
 */
using System;
using System.Text.Json;
using System.Net.Http;
using System.Net.Sockets;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using MAVLink;
using System.IO.Ports;
using System.Linq;
using GcsX.ViewModels;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Avalonia.Platform.Storage;
using BruTile;
using Mapsui.Tiling.Layers;
using GcsX.Utils;
using GcsX.Services;
using System.Collections.ObjectModel;
using DispatcherPriority = Avalonia.Threading.DispatcherPriority;

namespace GcsX.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IParametersViewModel, IDisposable
    {
        /// <summary>
        /// Everything that touches bound properties is posted to the UI thread. Only the replay
        /// flag and the two ids are captured synchronously on the calling thread.
        /// </summary>
        private void OnMavlinkSystemDetected(byte sysId, byte compId)
        {
            // Read the replay flag now, while it still describes the packet being
            // parsed; the UI post below runs later.
            bool replayed = GcsX.Services.MavLinkService.IsReplayedPacket;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Latch the target sysid only from live (non-replayed) packets while
                // connected: a replayed packet may carry another vehicle's sysid and
                // must never move the latch.
                if (!replayed && IsConnected)
                {
                    // The old latch is kept before it is overwritten so the warning can show old →
                    // new. Evaluate decides from the old value: previous 1 and sysId 2 gives
                    // Changed. The latch itself is rewritten on every live packet while connected.
                    int? previous = _latchedSysId;
                    var change = TargetSystemTracker.Evaluate(previous, sysId);
                    _latchedSysId = sysId;
                    if (change == TargetSystemChange.Changed)
                    {
                        // This warning replaces whatever StatusText held, so the Connected check
                        // below does not rewrite it on the same pass.
                        StatusText = $"⚠ 대상 기체 변경: SYSID {previous} → {sysId} — 이후 모든 명령은 새 기체로 전송됩니다";
                        GcsX.Services.TtsService.Instance.SpeakAsync("경고, 대상 기체 변경", critical: true);

                        // Stale per-vehicle alarm/sample state from the previous
                        // airframe must not carry over to the new latched vehicle.
                        ResetVehicleAlarmState();
                        ResetHealthIndicators();
                    }
                }

                // Only a status that still begins with Connected is refreshed with the FC ids, so
                // warnings and other messages are left in place.
                if (StatusText.StartsWith("Connected"))
                {
                    StatusText = $"Connected (FC Sys: {sysId}, Comp: {compId})";
                }

                // Update joystick service with active target system ID
                Joystick.OnVehicleLatched(sysId);

                // Until the FC reports R_DRONE_ID, its sysid serves as the drone id.
                if (!_parameters.ContainsKey("R_DRONE_ID"))
                {
                    // DroneId follows each detection's sysid until R_DRONE_ID appears in the
                    // parameter cache; after that this assignment no longer runs.
                    DroneId = sysId.ToString();
                }

                // Gated — parameters are requested only once on detection.
                if (!_paramsRequestedOnDetection && IsConnected)
                {
                    // The flag is set on the UI thread before the fetch starts on the thread pool,
                    // so later detections start no second fetch. The returned task is discarded,
                    // so failures inside FetchParameters are not observed here.
                    _paramsRequestedOnDetection = true;
                    _ = Task.Run(() => FetchParameters());
                }
            });
        }

        // ---- GPS 위성 감도 & 개수 그래프 표시 여부 ----

        // 각 모듈별 그래프 표시 경로 활성화 상태
        public bool ShowGps1SatelliteGraphEffective => ShowGps1SatelliteGraph && !NoGps1Data;
        /// <summary>
        /// The effective flags hide a graph that is switched on but has neither satellites nor a
        /// no-satellites warning to show.
        /// </summary>
        public bool ShowGps2SatelliteGraphEffective => ShowGps2SatelliteGraph && !NoGps2Data;

        // 하나 이상의 그래프가 표시 중인지 여부 (레이어 배치 조정용)
        public bool ShowAnyGpsSatelliteGraph => ShowGps1SatelliteGraphEffective || ShowGps2SatelliteGraphEffective;

        // GPS 하드웨어(수신기) 모델 툴팁 — 이름 복사 가능
        public string Gps1HwTooltip => BuildGpsHwTooltip(Gps1HardwareInfo);
        public string Gps2HwTooltip => BuildGpsHwTooltip(Gps2HardwareInfo);

        /// <summary>
        /// With no captured hardware text the tooltip is only the right-click hint. Otherwise the
        /// accumulated hardware lines come first, then a blank line, then the hint.
        /// </summary>
        private static string BuildGpsHwTooltip(string hw)
        {
            return string.IsNullOrEmpty(hw)
                ? "우클릭: 위성 신호 감도 그래프 토글"
                : hw + "\n\n우클릭: 위성 신호 감도 그래프 토글";
        }

        /// <summary>캡처된 GPS 수신기 모델 정보를 지운다.</summary>
        public void ClearGpsHardwareInfo()
        {
            // Both receivers are cleared together, so later captures start a fresh accumulation.
            Gps1HardwareInfo = string.Empty;
            Gps2HardwareInfo = string.Empty;
        }

        /// <summary>
        /// 텍스트에서 GPS 수신기 모델(및 SW/Baud) 정보를 추출한다.
        /// 전체 텍스트 보존(잘림 금지).
        /// </summary>
        public void TryCaptureGpsHardwareInfo(string text)
        {
            // Null or blank text is ignored, so an empty message never wipes the accumulated info.
            if (string.IsNullOrWhiteSpace(text)) return;
            // Matching runs on a lowercased copy, but the original text is what gets stored.
            var lower = text.ToLowerInvariant();
            // A line counts as receiver info if it names the u-blox family, ZED or F9P, or
            // mentions gps together with hw:, sw:, detected or baud. For example, "GPS 1: detected
            // u-blox" qualifies, while "GPS fix lost" does not.
            bool isGps = lower.Contains("u-blox") || lower.Contains("ublox")
                         || lower.Contains("zed") || lower.Contains("f9p")
                         || (lower.Contains("gps") && (lower.Contains("hw:") || lower.Contains("sw:")
                                                       || lower.Contains("detected") || lower.Contains("baud")));
            if (!isGps) return;

            // 인스턴스별 구분: 메시지에 "GPS 2" 명시 지시자가 있으면 Gps2, 그 외(명시 없음 포함)에는 Gps1.
            bool isGps2 = lower.Contains("gps 2") || lower.Contains("gps2")
                          || lower.Contains("u-blox 2") || lower.Contains("ublox 2");
            // Example: "GPS 2: u-blox at 230400 baud" goes to Gps2, while "GPS: u-blox HW: ..."
            // carries no index and goes to Gps1.
            if (isGps2)
                Gps2HardwareInfo = AppendGpsHwLine(Gps2HardwareInfo, text);
            else
                Gps1HardwareInfo = AppendGpsHwLine(Gps1HardwareInfo, text);
        }

        /// <summary>
        /// 기존 누적 문자열에 새 라인을 추가하되, 동일한 라인(중복)은 건너뜀.
        /// 같은 정보가 여러 번 도착해도 한 번만 표시한다.
        /// </summary>
        private static string AppendGpsHwLine(string existing, string line)
        {
            // The new line is trimmed and then compared ordinally with each stored line. A repeat
            // that differs only in case or inner spacing is therefore appended again.
            line = line.Trim();
            if (string.IsNullOrEmpty(existing)) return line;
            foreach (var existingLine in existing.Split('\n'))
            {
                if (string.Equals(existingLine, line, StringComparison.Ordinal))
                    return existing; // 이미 존재하는 동일 라인 — 추가 생략
            }
            // Lines accumulate without limit; each distinct message adds one more line.
            return existing + "\n" + line;
        }

        // GPS 1 위성 여부
        public bool HasGps1Satellites => Gps1Satellites.Count > 0;

        // GPS 1 위성 데이터 없음 여부 (⚠️ 아이콘 표시용)
        public bool NoGps1Sats => HasLiveVehicleState && _gps1MessageReceived && !HasGps1Satellites;

        // GPS 1 위성/포트 설정 없음 여부 (점선 사각형 표시용)
        public bool NoGps1Data => !HasGps1Satellites && !NoGps1Sats;

        // GPS 2 위성 여부
        public bool HasGps2Satellites => Gps2Satellites.Count > 0;

        // GPS 2 위성 데이터 없음 여부 (⚠️ 아이콘 표시용)
        public bool NoGps2Sats => HasLiveVehicleState && _gps2MessageReceived && !HasGps2Satellites;

        // GPS 2 위성/포트 설정 없음 여부 (점선 사각형 표시용)
        public bool NoGps2Data => !HasGps2Satellites && !NoGps2Sats;

        /// <summary>
        /// The derived GPS 1 properties have no backing fields. Every change to Gps1Satellites or
        /// _gps1MessageReceived must be followed by this call so bindings re-read them.
        /// ShowAnyGpsSatelliteGraph is raised too because it depends on both receivers.
        /// </summary>
        private void NotifyGps1StatusChanged()
        {
            OnPropertyChanged(nameof(HasGps1Satellites));
            OnPropertyChanged(nameof(NoGps1Sats));
            OnPropertyChanged(nameof(NoGps1Data));
            OnPropertyChanged(nameof(ShowGps1SatelliteGraphEffective));
            OnPropertyChanged(nameof(ShowAnyGpsSatelliteGraph));
        }

        /// <summary>
        /// GPS 2 counterpart of NotifyGps1StatusChanged, raising the same chain of derived
        /// properties.
        /// </summary>
        private void NotifyGps2StatusChanged()
        {
            OnPropertyChanged(nameof(HasGps2Satellites));
            OnPropertyChanged(nameof(NoGps2Sats));
            OnPropertyChanged(nameof(NoGps2Data));
            OnPropertyChanged(nameof(ShowGps2SatelliteGraphEffective));
            OnPropertyChanged(nameof(ShowAnyGpsSatelliteGraph));
        }

        /// <summary>
        /// On disconnect, this resets the satellite lists, the message-received flags, both retry
        /// timers, the HUD alert and the health indicators. On connect it only raises
        /// notifications, so NoGpsXSats is re-evaluated against the new connection state.
        /// </summary>
        private void OnConnectionChangedForGpsGraph(bool connected)
        {
            if (!connected)
            {
                Gps1Satellites.Clear();
                Gps2Satellites.Clear();
                _gps1MessageReceived = false;
                _gps2MessageReceived = false;
                StopGps1StreamRetry();
                StopGps2StreamRetry();
                
                // Clear HUD alerts on disconnect
                _hudAlertClearTimer?.Stop();
                HudAlertText = string.Empty;

                // Reset health indicators.
                ResetHealthIndicators();
            }
            // Raised for both transitions so the warning and placeholder visuals refresh either
            // way.
            NotifyGps1StatusChanged();
            NotifyGps2StatusChanged();
        }

        /// <summary>
        /// Reads false until the parameter cache holds R_APM_VER, so before parameters load neither
        /// graph can be turned on.
        /// </summary>
        public bool IsDorteBexProduct => _parameters.ContainsKey("R_APM_VER");

        private void ShowDorteBexOnlyPopup()
        {
            // The returned task, if any, is not awaited; the popup only informs and changes no
            // state.
            ShowConfirmAsync?.Invoke("지원되지 않는 기체 (Unsupported)", "위성 신호 감도 그래프는 DorteBex FC 제품군에서만 지원됩니다.", "확인");
        }

        [RelayCommand]
        private void ToggleGps1SatelliteGraph()
        {
            // Allow toggling off, but reject toggling on for non-DorteBex products
            if (!ShowGps1SatelliteGraph && !IsDorteBexProduct)
            {
                ShowDorteBexOnlyPopup();
                return;
            }

            ShowGps1SatelliteGraph = !ShowGps1SatelliteGraph;
            // Turning off clears the list and the received flag before notifying, so stale bars
            // disappear at once.
            if (!ShowGps1SatelliteGraph)
            {
                Gps1Satellites.Clear();
                _gps1MessageReceived = false;
                NotifyGps1StatusChanged();
            }
            // Runs after either transition and resends the requests for both receivers, not just
            // the one that was toggled.
            UpdateGpsStatusStreamRate();
        }

        [RelayCommand]
        private void ToggleGps2SatelliteGraph()
        {
            // Allow toggling off, but reject toggling on for non-DorteBex products
            if (!ShowGps2SatelliteGraph && !IsDorteBexProduct)
            {
                ShowDorteBexOnlyPopup();
                return;
            }

            ShowGps2SatelliteGraph = !ShowGps2SatelliteGraph;
            if (!ShowGps2SatelliteGraph)
            {
                Gps2Satellites.Clear();
                _gps2MessageReceived = false;
                NotifyGps2StatusChanged();
            }
            UpdateGpsStatusStreamRate();
        }

        /// <summary>
        /// While disconnected, only the retry timers are stopped and nothing is sent. While
        /// connected, each receiver gets an enable or disable request matching its graph flag, and
        /// enabling also restarts that receiver's retry window.
        /// </summary>
        private void UpdateGpsStatusStreamRate()
        {
            if (!IsConnected)
            {
                StopGps1StreamRetry();
                StopGps2StreamRetry();
                return;
            }

            if (ShowGps1SatelliteGraph)
            {
                SendRockGps1StatusRequest(true);
                StartGps1StreamRetry();
            }
            else
            {
                SendRockGps1StatusRequest(false);
                StopGps1StreamRetry();
            }

            if (ShowGps2SatelliteGraph)
            {
                SendRockGps2StatusRequest(true);
                StartGps2StreamRetry();
            }
            else
            {
                SendRockGps2StatusRequest(false);
                StopGps2StreamRetry();
            }
        }

        /// <summary>
        /// Each send is chained behind the previous one on the thread pool, so stream requests
        /// leave in order and never block the UI thread. Exceptions are swallowed inside the
        /// continuation, so the chain never ends in a faulted task that later sends would inherit.
        /// </summary>
        private void QueueGpsStreamRequest(Action send)
        {
            _gpsStreamRequestChain = _gpsStreamRequestChain.ContinueWith(
                _ =>
                {
                    try { send(); }
                    catch (Exception) { }
                },
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Receiver-1 request with fixed identifiers 511 and 11045; enabling and disabling differ
        /// only in the interval argument. Queuing makes the call return immediately.
        /// </summary>
        private void SendRockGps1StatusRequest(bool enable)
        {
            QueueGpsStreamRequest(() =>
            {
                _mavLinkService.SendCommandLong(
                        511,
                        11045,
                        enable ? 1e6f : -1.0f, // param2: interval in µs, -1 disables
                        0, 0, 0, 0, 0);
            });
        }

        /// <summary>
        /// Receiver-2 request, identical to the receiver-1 request except for the identifier 11046.
        /// </summary>
        private void SendRockGps2StatusRequest(bool enable)
        {
            QueueGpsStreamRequest(() =>
            {
                _mavLinkService.SendCommandLong(
                        511,
                        11046,
                        enable ? 1e6f : -1.0f, // param2: interval in µs, -1 disables
                        0, 0, 0, 0, 0);
            });
        }

        /// <summary>
        /// The attempt count and the received flag are reset before each start, so every enable
        /// gets a fresh window of up to three resends. The timer is created once and reused, so the
        /// Tick handler is attached only once.
        /// </summary>
        private void StartGps1StreamRetry()
        {
            _gps1StreamRetryCount = 0;
            _rockGps1ReceivedSinceRequest = false;

            if (_gps1StreamRetryTimer == null)
            {
                _gps1StreamRetryTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(2)
                };
                _gps1StreamRetryTimer.Tick += OnGps1StreamRetryTick;
            }
            
            // Stop followed by Start restarts the two-second interval from now, even if the timer
            // was already running.
            _gps1StreamRetryTimer.Stop();
            _gps1StreamRetryTimer.Start();
        }

        private void StopGps1StreamRetry()
        {
            _gps1StreamRetryTimer?.Stop();
        }

        /// <summary>
        /// Runs on the UI thread. It stops when the link is down or the graph is off, when a
        /// receiver-1 status message has arrived since the last start, or after three resends.
        /// Trace: the request is sent at t=0, resent at 2, 4 and 6 s, and at 8 s the count is 3 and
        /// the timer stops, for four requests in all.
        /// </summary>
        private void OnGps1StreamRetryTick(object? sender, EventArgs e)
        {
            if (!IsConnected || !ShowGps1SatelliteGraph)
            {
                StopGps1StreamRetry();
                return;
            }

            // HandleRockGps1StatusMessage sets this flag even while the graph is hidden.
            if (_rockGps1ReceivedSinceRequest)
            {
                StopGps1StreamRetry();
                return;
            }

            if (_gps1StreamRetryCount >= 3)
            {
                StopGps1StreamRetry();
                return;
            }

            _gps1StreamRetryCount++;
            SendRockGps1StatusRequest(true);
        }

        /// <summary>
        /// Same sequence as StartGps1StreamRetry, using the receiver-2 timer, counter and flag.
        /// </summary>
        private void StartGps2StreamRetry()
        {
            _gps2StreamRetryCount = 0;
            _rockGps2ReceivedSinceRequest = false;

            if (_gps2StreamRetryTimer == null)
            {
                _gps2StreamRetryTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(2)
                };
                _gps2StreamRetryTimer.Tick += OnGps2StreamRetryTick;
            }
            
            _gps2StreamRetryTimer.Stop();
            _gps2StreamRetryTimer.Start();
        }

        private void StopGps2StreamRetry()
        {
            _gps2StreamRetryTimer?.Stop();
        }

        /// <summary>
        /// Mirrors OnGps1StreamRetryTick for receiver 2, with the same limit of three resends.
        /// </summary>
        private void OnGps2StreamRetryTick(object? sender, EventArgs e)
        {
            if (!IsConnected || !ShowGps2SatelliteGraph)
            {
                StopGps2StreamRetry();
                return;
            }

            if (_rockGps2ReceivedSinceRequest)
            {
                StopGps2StreamRetry();
                return;
            }

            if (_gps2StreamRetryCount >= 3)
            {
                StopGps2StreamRetry();
                return;
            }

            _gps2StreamRetryCount++;
            SendRockGps2StatusRequest(true);
        }

        /// <summary>
        /// GPS_STATUS carries no receiver index, so one message fills every enabled graph, and GPS
        /// 2 gets a shifted copy. It does not set either received-since-request flag, so it does
        /// not end the retry loops.
        /// </summary>
        public void HandleGpsStatusMessage(MAVLink.mavlink_gps_status_t gpsStatus)
        {
            if (ShowGps1SatelliteGraph)
            {
                _gps1MessageReceived = true;
                UpdateSatellitesList(Gps1Satellites, gpsStatus);
            }

            if (ShowGps2SatelliteGraph)
            {
                _gps2MessageReceived = true;
                // Shift slightly so that GPS 2 dots are displayed slightly offset from GPS 1 dots
                UpdateSatellitesList(Gps2Satellites, gpsStatus, shift: true);
            }
        }

        /// <summary>
        /// The request is marked answered before the graph flag is checked, so a message arriving
        /// after the graph was hidden still stops retries. Satellites are filled only while the
        /// graph is shown.
        /// </summary>
        public void HandleRockGps1StatusMessage(MAVLink.mavlink_rock_gps1_status_t rockGps)
        {
            _rockGps1ReceivedSinceRequest = true;

            if (ShowGps1SatelliteGraph)
            {
                _gps1MessageReceived = true;
                UpdateSatellitesListFromRock(Gps1Satellites, rockGps.satellites_visible, rockGps.satellite_prn, rockGps.satellite_snr);
            }
        }

        /// <summary>
        /// Receiver-2 counterpart of HandleRockGps1StatusMessage.
        /// </summary>
        public void HandleRockGps2StatusMessage(MAVLink.mavlink_rock_gps2_status_t rockGps)
        {
            _rockGps2ReceivedSinceRequest = true;

            if (ShowGps2SatelliteGraph)
            {
                _gps2MessageReceived = true;
                UpdateSatellitesListFromRock(Gps2Satellites, rockGps.satellites_visible, rockGps.satellite_prn, rockGps.satellite_snr);
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch. The count is the smaller of satellitesVisible and the
        /// PRN array length, and the loop also stops at the end of the SNR array. For example,
        /// visible 12 with 10 PRNs and 8 SNRs gives at most 8 entries. A null array leaves the list
        /// empty.
        /// </summary>
        private void UpdateSatellitesListFromRock(ObservableCollection<GpsSatelliteStatus> list, byte satellitesVisible, byte[]? prns, byte[]? snrs)
        {
            int visible = Math.Min(satellitesVisible, prns?.Length ?? 0);

            list.Clear();
            if (visible > 0 && prns != null && snrs != null)
            {
                int count = visible;
                for (int i = 0; i < count && i < prns.Length && i < snrs.Length; i++)
                {
                    var prn = prns[i];
                    // PRN 0 marks an unused slot and adds no entry, so the list can be shorter
                    // than the count.
                    if (prn == 0) continue;

                    double snr = snrs[i];
                    var (id, _, c) = GetSatelliteInfo(prn);
                    // BarHeight is SNR × 1.1 capped at 55: SNR 40 gives 44, and SNR 52 gives 55
                    // instead of 57.2.
                    list.Add(new GpsSatelliteStatus
                    {
                        Id = id,
                        Snr = snr,
                        BarHeight = Math.Min(55, snr * 1.1),
                        BarColor = c
                    });
                }
            }

            // A reference comparison picks which receiver's derived properties to raise; any list
            // other than Gps1Satellites is treated as GPS 2.
            if (list == Gps1Satellites)
                NotifyGps1StatusChanged();
            else
                NotifyGps2StatusChanged();
        }

        /// <summary>
        /// Same rebuild for GPS_STATUS. At most 20 slots are read, the length of the MAVLink
        /// GPS_STATUS satellite arrays that the loop indexes directly.
        /// </summary>
        private void UpdateSatellitesList(ObservableCollection<GpsSatelliteStatus> list, MAVLink.mavlink_gps_status_t gpsStatus, bool shift = false)
        {
            int visible = gpsStatus.satellites_visible;
            if (visible > 20) visible = 20;

            list.Clear();

            if (visible > 0)
            {
                int count = visible;
                for (int i = 0; i < count; i++)
                {
                    byte prn = gpsStatus.satellite_prn[i];
                    if (prn == 0) continue;

                    double snr = gpsStatus.satellite_snr[i];
                    if (shift)
                    {
                        // A byte's GetHashCode is its own value, so the offset is PRN mod 5 minus
                        // 2, in −2..+2. PRN 7 gives 0, PRN 9 gives +2 and PRN 10 gives −2. The
                        // shifted SNR is then clamped to 0–50.
                        double offset = (prn.GetHashCode() % 5) - 2;
                        snr = Math.Clamp(snr + offset, 0, 50);
                    }

                    var (id, _, c) = GetSatelliteInfo(prn);
                    list.Add(new GpsSatelliteStatus
                    {
                        Id = id,
                        Snr = snr,
                        BarHeight = Math.Min(55, snr * 1.1),
                        BarColor = c
                    });
                }
            }

            if (list == Gps1Satellites)
                NotifyGps1StatusChanged();
            else
                NotifyGps2StatusChanged();
        }

        /// <summary>
        /// Ranges are tested in order, and QZSS comes before BeiDou, so PRNs 193–195 become Q1–Q3
        /// and 159–192 become B1–B34. Further examples: 5 → G5, 70 → R6, 250 → U250. Both callers
        /// use only the id and the color.
        /// </summary>
        private static (string Id, string Constellation, string BarColor) GetSatelliteInfo(byte prn)
        {
            if (prn >= 1 && prn <= 32) return ($"G{prn}", "G", ConstGps);
            if (prn >= 65 && prn <= 88) return ($"R{prn - 64}", "R", ConstGlonass);
            if (prn >= 120 && prn <= 158) return ($"S{prn}", "S", ConstSbas);
            if (prn >= 193 && prn <= 197) return ($"Q{prn - 192}", "Q", ConstQzss);
            if (prn >= 159 && prn <= 195) return ($"B{prn - 158}", "B", ConstBeidou);
            if (prn >= 211 && prn <= 246) return ($"E{prn - 210}", "E", ConstGalileo);
            return ($"U{prn}", "U", ConstUnknown);
        }

        /// <summary>
        /// Replay and connection are checked before anything is sent. Only a normal reboot, not one
        /// into the bootloader, schedules an automatic reconnect.
        /// </summary>
        public void SendRebootToVehicle(bool toBootloader = false)
        {
            if (RefuseWhileReplaying()) return;
            if (!IsConnected)
            {
                StatusText = "Not connected — cannot send reboot command.";
                return;
            }

            _mavLinkService.SendReboot(toBootloader);
            StatusText = toBootloader ? "Sent: reboot into bootloader." : "Sent: reboot autopilot.";
            if (!toBootloader)
                BeginReconnectAfterReboot();
        }

        /// <summary>
        /// Any earlier pending reconnect is cancelled first, so only the newest reboot leads to a
        /// ConnectAsync. After a 5 s delay the flag is cleared and ConnectAsync is posted to the UI
        /// thread, with each step guarded by the token.
        /// </summary>
        private void BeginReconnectAfterReboot()
        {
            CancelRebootReconnect();
            _rebootReconnectCts = new CancellationTokenSource();
            var token = _rebootReconnectCts.Token;
            IsReconnectingAfterReboot = true;
            _ = Task.Run(async () =>
            {
                try { await Task.Delay(5000, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }  // user disconnected / replaced before this fired
                // Checked again because cancellation can race with the delay completing normally.
                if (token.IsCancellationRequested) return;
                Avalonia.Threading.Dispatcher.UIThread.Post(() => IsReconnectingAfterReboot = false);
                if (!token.IsCancellationRequested) Avalonia.Threading.Dispatcher.UIThread.Post(async () => await ConnectAsync());
            }, token);
        }

        // Public so that a user disconnect can also cancel a pending reboot-reconnect.
        public void CancelRebootReconnect()
        {
            // Exceptions from Cancel are ignored, so the source is still disposed, the field
            // nulled and the flag cleared in every case.
            try { _rebootReconnectCts?.Cancel(); } catch { }
            _rebootReconnectCts?.Dispose();
            _rebootReconnectCts = null;
            IsReconnectingAfterReboot = false;
        }

        /// <summary>
        /// Fire-and-forget entry point. The command joins the ordered chain through
        /// TrackCommandAck, and the ACK outcome later replaces this Sending status.
        /// </summary>
        public void SendMavlinkCommand(ushort command, float param1 = 0, float param2 = 0, float param3 = 0, float param4 = 0, float param5 = 0, float param6 = 0, float param7 = 0)
        {
            if (RefuseWhileReplaying()) return;
            if (!IsConnected)
            {
                StatusText = "Not connected — cannot send MAVLink command.";
                return;
            }
            StatusText = $"Sending MAVLink Command {command}…";
            TrackCommandAck($"Command {command}", command, param1, param2, param3, param4, param5, param6, param7);
        }

        /// <summary>
        /// The MAVLink service resolves the mode name to a custom mode number, and an unknown name
        /// stops here without sending. The command is DO_SET_MODE, with param1 the
        /// custom-mode-enabled flag and param2 the resolved number.
        /// </summary>
        [RelayCommand(CanExecute = nameof(IsVehicleControlAllowed))]
        public void SetFlightMode(string modeName)
        {
            if (RefuseWhileReplaying()) return;
            if (!IsConnected)
            {
                StatusText = "Not connected — cannot change flight mode.";
                return;
            }
            if (!_mavLinkService.TryResolveFlightMode(modeName, out uint customMode))
            {
                StatusText = $"Unknown flight mode: {modeName}";
                return;
            }

            StatusText = $"Sending Flight Mode Change: {modeName}…";
            TrackCommandAck($"Flight mode {modeName.ToUpperInvariant()}", (ushort)MAV_CMD.DO_SET_MODE,
                (float)MAV_MODE_FLAG.CUSTOM_MODE_ENABLED, customMode, 0, 0, 0, 0, 0);
        }

        [RelayCommand(CanExecute = nameof(IsVehicleControlAllowed))]
        public void ArmVehicle()
        {
            if (RefuseWhileReplaying()) return;
            if (!IsConnected)
            {
                StatusText = "Not connected — cannot arm.";
                return;
            }
            StatusText = "Arming…";
            // param1 = 1 arms; DisarmVehicle sends the same command with 0.
            TrackCommandAck("ARM", (ushort)MAV_CMD.COMPONENT_ARM_DISARM, 1);
        }

        [RelayCommand(CanExecute = nameof(IsVehicleControlAllowed))]
        public void DisarmVehicle()
        {
            if (RefuseWhileReplaying()) return;
            if (!IsConnected)
            {
                StatusText = "Not connected — cannot disarm.";
                return;
            }
            StatusText = "Disarming…";
            TrackCommandAck("DISARM", (ushort)MAV_CMD.COMPONENT_ARM_DISARM, 0);
        }

        public void SendReposition(double lat, double lon, float alt)
        {
            if (RefuseWhileReplaying()) return;
            if (!IsConnected)
            {
                StatusText = "Not connected — cannot send reposition command.";
                return;
            }

            // The coalescing sender is created on first use and reused for every later reposition.
            var sender = _repositionSender ??= new LatestWinsSender<RepositionTarget>(SendRepositionNow);
            var target = new RepositionTarget(lat, lon, alt);
            // Same ordered chain as SendCommandInOrderAsync, but Submit() is synchronous:
            // rapid updates coalesce in LatestWinsSender rather than flooding one write +
            // StatusText post per sample.
            lock (_commandSendChainLock)
            {
                // Submit is queued behind earlier commands, so a reposition never overtakes a mode
                // change sent before it. The status below only reports that the target was queued;
                // SendRepositionNow reports the write result.
                _commandSendChain = _commandSendChain.ContinueWith(
                    _ => sender.Submit(target),
                    CancellationToken.None,
                    TaskContinuationOptions.None,
                    TaskScheduler.Default);
            }
            StatusText = $"Reposition queued: lat={lat:F6}, lon={lon:F6}, alt={alt:F1}m";
        }

        /// <summary>
        /// The write result separates a sent target from one that was not sent, and the text is
        /// posted to the UI thread rather than set directly.
        /// </summary>
        private void SendRepositionNow(RepositionTarget t)
        {
            bool wrote = _mavLinkService.SendReposition(t.Lat, t.Lon, t.Alt);
            string msg = wrote
                ? $"Reposition sent: lat={t.Lat:F6}, lon={t.Lon:F6}, alt={t.Alt:F1}m"
                : $"Reposition NOT sent (link down or write failed): lat={t.Lat:F6}, lon={t.Lon:F6}";
            Avalonia.Threading.Dispatcher.UIThread.Post(() => StatusText = msg);
        }

        /// <summary>
        /// Ordered, awaitable variant of <see cref="SendMavlinkCommand"/> for multi-step
        /// procedures.
        /// Every send is queued behind all previously queued sends, so steps can never
        /// overtake each other on the wire.
        ///
        /// A send whose command supersedes still-pending sends of an overlapping group
        /// cancels their retry loops once it has started running, so a stale command never
        /// re-fires after a newer one.  A superseded waiter still resolves, marked as
        /// superseded rather than as "no ack".
        /// </summary>
        public Task<CommandAckOutcome> SendCommandInOrderAsync(ushort command, float param1 = 0, float param2 = 0, float param3 = 0, float param4 = 0, float param5 = 0, float param6 = 0, float param7 = 0)
        {
            // Only command, param1, param2 and param4 feed the classification, which is done
            // before queuing.
            var group = CommandSupersede.Classify(command, param1, param2, param4);

            Task previous;
            Task<Task<CommandAckOutcome>> current;
            // Reading and replacing the chain tail under the lock makes each send continue from
            // the one queued just before it, even when callers race.
            lock (_commandSendChainLock)
            {
                previous = _commandSendChain;
                current = previous.ContinueWith(
                    _ => RunChainedCommandAsync(group, command, param1, param2, param3, param4, param5, param6, param7),
                    CancellationToken.None,
                    TaskContinuationOptions.None,
                    TaskScheduler.Default);
                _commandSendChain = current;
            }
            // Unwrap gives a task that completes when the chained command's ACK wait finishes, not
            // when that wait merely starts.
            return current.Unwrap();
        }

        private async Task<CommandAckOutcome> RunChainedCommandAsync(CommandSupersede.CommandGroup group, ushort command,
            float param1, float param2, float param3, float param4, float param5, float param6, float param7)
        {
            // Register as a pending send and collect the overlapping older ones.
            // Registration happens-before any LATER chain task can run (the queue is
            // serialized), so a later superseding send always sees this entry.
            var pending = new PendingCommand(group);
            List<PendingCommand>? toSupersede = null;
            lock (_commandSendChainLock)
            {
                foreach (var existing in _pendingCommands)
                {
                    if (CommandSupersede.Supersedes(group, existing.Group))
                        (toSupersede ??= new List<PendingCommand>()).Add(existing);
                }
                _pendingCommands.Add(pending);
            }

            if (toSupersede != null)
            {
                // Cancel only after this command has started running: the older sends
                // have already gone out first, and their retry loops then exit.
                foreach (var old in toSupersede) old.Cts.Cancel();
            }

            try
            {
                // The pending entry's token is passed into the ACK wait, so cancelling it from a
                // later superseding send ends this retry loop. Other exceptions propagate to
                // whoever awaits the unwrapped task.
                var result = await _mavLinkService.SendCommandLongAckAsync(command, param1, param2, param3, param4, param5, param6, param7,
                    ct: pending.Cts.Token).ConfigureAwait(false);
                return new CommandAckOutcome(result, Superseded: false);
            }
            catch (OperationCanceledException) when (pending.Cts.IsCancellationRequested)
            {
                // Superseded while in flight by a newer command.
                return new CommandAckOutcome(null, Superseded: true);
            }
            finally
            {
                // Removal in finally drops completed, failed and superseded entries alike, so
                // later sends only see entries that are still running.
                lock (_commandSendChainLock) _pendingCommands.Remove(pending);
            }
        }

        // Names MAVLink MAV_RESULT codes in plain language for operators; unknown
        // values show the raw result.
        public static string DescribeCommandOutcome(CommandAckOutcome outcome, string label)
        {
            // Superseded is checked first because a superseded outcome has a null Result and would
            // otherwise read as no ACK.
            if (outcome.Superseded)
                return $"{label}: 재전송 중단 — 이후 명령으로 대체됨 (Superseded by a newer command)";
            return outcome.Result switch
            {
                MAV_RESULT.ACCEPTED => $"{label}: 수락됨 (Accepted)",
                MAV_RESULT.TEMPORARILY_REJECTED => $"{label}: 일시 거부됨 (Temporarily rejected) — 잠시 후 재시도하세요.",
                MAV_RESULT.DENIED => $"{label}: 거부됨 (Denied) — 파라미터가 잘못되었습니다.",
                MAV_RESULT.UNSUPPORTED => $"{label}: 미지원 명령 (Unsupported)",
                MAV_RESULT.FAILED => $"{label}: 실행 실패 (Failed) — 사전 점검(Pre-arm)을 확인하세요.",
                null => $"{label}: 응답 없음 (No COMMAND_ACK) — 기체에 전달되지 않았을 수 있습니다.",
                _ => $"{label}: {outcome.Result}",
            };
        }

        /// <summary>
        /// The await and the text formatting run on a pool thread, and only the final text is
        /// posted. StatusText keeps the caller's in-progress text until the outcome replaces it.
        /// </summary>
        private void TrackCommandAck(string label, ushort command, float param1 = 0, float param2 = 0, float param3 = 0, float param4 = 0, float param5 = 0, float param6 = 0, float param7 = 0)
        {
            var ackTask = SendCommandInOrderAsync(command, param1, param2, param3, param4, param5, param6, param7);
            _ = Task.Run(async () =>
            {
                var outcome = await ackTask;
                var text = DescribeCommandOutcome(outcome, label);
                Avalonia.Threading.Dispatcher.UIThread.Post(() => StatusText = text);
            });
        }
    }
}
