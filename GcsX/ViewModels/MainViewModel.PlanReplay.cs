using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using GcsX.Models;
using GcsX.Services;
using GcsX.Utils;
using MAVLink;
using Mapsui;
using Mapsui.Projections;

namespace GcsX.ViewModels
{
    public partial class MainViewModel
    {
        public event Action<double>? RequestTruncateFlightTrail;

        public Func<Task<string?>>? RequestOpenTlogFilePathAsync { get; set; }

        // Log replay through the shared MAVLink parser. OpenLogReplay resolves the
        // file picker and hands the source to the shared replay lifecycle.
        [RelayCommand]
        private async Task OpenLogReplay()
        {
            if (RequestOpenTlogFilePathAsync == null) return;
            string? path = await RequestOpenTlogFilePathAsync();
            if (string.IsNullOrEmpty(path)) return;

            string name = Path.GetFileName(path);
            // .bin and .log are treated as DataFlash logs; every other extension goes to
            // TlogPlayer.
            bool isDataFlash = path.EndsWith(".bin", StringComparison.OrdinalIgnoreCase)
                               || path.EndsWith(".log", StringComparison.OrdinalIgnoreCase);
            try
            {
                // 실기체 링크 상태만 리셋한다. ResetReplayState는 받은 메시지
                // 저장소까지 비우므로 로드 직후 타임라인이 비어 보인다.
                if (!IsConnected) _mavLinkService.ResetForReplay();
                if (isDataFlash)
                {
                    // Convert a DataFlash log to a telemetry packet stream and
                    // replay it on the same pipeline as a .tlog.
                    StatusText = "로그 파싱 중: " + name + "…";
                    var source = DataFlashReplaySource.TryCreate(
                        await Task.Run(() => LogParser.ParseLogFile(path)),
                        _mavLinkService.InjectReplayPacket);
                    // A null source means the log had no flight data to replay.
                    if (source == null)
                    {
                        StatusText = "재생할 비행 데이터가 없습니다: " + name;
                        return;
                    }
                    Replay.LoadSource(source, name);
                }
                else
                {
                    // 그 외(.tlog) 파일은 TlogPlayer에 맡긴다.
                    var player = new TlogPlayer(_mavLinkService.InjectReplayPacket);
                    player.Load(path);
                    Replay.LoadSource(player, name);
                }
                StatusText = "로그 재생 준비: " + name;
                LogCustomMavLinkMessage("[REPLAY] 재생 로드: " + path, SeverityLevel.Info);
            }
            catch (Exception ex)
            {
                StatusText = "로그 열기 실패: " + ex.Message;
            }
        }

        // 지도/차트/메시지 로그/경보/모드 상태가 재생 전용으로 갱신되므로 문구와
        // 틱 출처를 교체한다. 버튼은 IsVehicleControlBlocked 바인딩으로 즉시 잠긴다.
        private void OnReplayActiveChanged()
        {
            Dispatcher.UIThread.Post(() =>
            {
                OnPropertyChanged(nameof(HasLiveVehicleState));
                OnPropertyChanged(nameof(IsVehicleControlBlocked));
                OnPropertyChanged(nameof(IsVehicleControlAllowed));
                NotifyVehicleCommandsCanExecuteChanged();
                // 다음 라이브 1Hz 갱신/경보가 TTS를 다시 보낼 수 있도록 비운다.
                _lastTtsFlightMode      = null;
                _lastTtsArmed           = null;
                ResetVehicleAlarmState();

                if (Replay.IsActive)
                {
                    // The joystick is turned off so stick input cannot reach the vehicle during
                    // replay.
                    Joystick.ForceDisable();
                    LogCustomMavLinkMessage("[REPLAY] 로그 재생 중 — 화면은 실시간이 아닙니다. 기체 명령은 차단됩니다.", 4);
                }
                else
                {
                    MavLinkMessages.Clear();
                    HudAlertText = string.Empty;
                    // double.MinValue truncates the whole trail, so no replay path remains on the
                    // live map.
                    RequestTruncateFlightTrail?.Invoke(double.MinValue);
                    // 재생에 사용하던 건강 지표(EKF/배터리/GPS/Vibe/링크)는 종료 후
                    // 라이브 상태로 되돌려야 하므로 초기화한다.
                    ResetHealthIndicators();
                    StatusText = "로그 재생을 종료했습니다.";
                }
            });
        }

        // 재생 시간 이동 시 비행 궤적을 잘라내고 상태 지표/경보를 새 시점 기준으로 초기화한다.
        // rebuildHistory가 true면 메시지 로그와 HUD 경보도 비운다.
        private void OnReplayStateReset(double atSeconds, bool rebuildHistory)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // The trail is cut at the new position so a backward seek does not leave a later
                // path drawn.
                RequestTruncateFlightTrail?.Invoke(atSeconds);
                if (rebuildHistory)
                {
                    MavLinkMessages.Clear();
                    HudAlertText = string.Empty;
                }
                ResetHealthIndicators();
                // MinValue makes the next EKF or vibration warning due at once instead of waiting
                // out a cooldown.
                _lastEkfWarningTime  = DateTime.MinValue;
                _lastVibeWarningTime = DateTime.MinValue;
                ResetVehicleAlarmState();
                _lastTtsFlightMode = null;
                _lastTtsArmed      = null;
            });
        }

        public bool IsVehicleControlBlocked => Replay.IsActive;
        public bool IsVehicleControlAllowed => !IsVehicleControlBlocked;

        private bool RefuseWhileReplaying()
        {
            // Returns true, and sets the status text, only while replay is active; callers then
            // stop before sending a command.
            if (!IsVehicleControlBlocked) return false;
            StatusText = "로그 재생 중에는 기체 명령을 보낼 수 없습니다. 재생을 종료한 뒤 다시 시도하세요.";
            return true;
        }

        private void NotifyVehicleCommandsCanExecuteChanged()
        {
            ArmVehicleCommand.NotifyCanExecuteChanged();
            DisarmVehicleCommand.NotifyCanExecuteChanged();
            SetFlightModeCommand.NotifyCanExecuteChanged();
        }
    }
}
