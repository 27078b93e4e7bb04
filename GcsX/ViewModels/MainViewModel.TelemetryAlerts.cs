/*
 * Turns each incoming telemetry sample into view-model state and operator alerts.
 * OnTelemetryReceived keeps only the newest sample under _telemetryLock and posts an immediate
 * UI-thread apply when arming, flight mode or the system-status alert level changes; otherwise the
 * update timer tick applies it. ApplyLatestTelemetry copies values past small deadbands, then runs
 * the system-status, GPS, battery, airspace, EKF/vibration and active-alert checks, which set
 * StatusText and speak through TtsService only while connected and not replaying. Most warnings
 * repeat at most every 30 seconds using per-check timestamps, while a rise to a higher level or a
 * newly entered zone is announced at once.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Models;
using GcsX.Services;
using GcsX.Utils;
using SkiaSharp;
using Mapsui;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Tiling;
using Mapsui.Layers;
using Mapsui.Nts;
using Avalonia;
using BruTile;

namespace GcsX.ViewModels;

public partial class MainViewModel : ViewModelBase, IParametersViewModel, IDisposable
{
    // 헬스 인디케이터 (EKF 분산 / 진동)
    private void UpdateEkfAndVibration(TelemetryData t)
    {
        // Indicators change only when the sample carries EKF data; otherwise the previous values
        // stay on screen, and HasEkfStatus is never reset here.
        if (t.HasEkfStatus)
        {
            HasEkfStatus = true;
            EkfVelocityVariance = t.EkfVelocityVariance;
            EkfPosHorizVariance = t.EkfPosHorizVariance;
            EkfPosVertVariance = t.EkfPosVertVariance;
            EkfCompassVariance = t.EkfCompassVariance;
            // The worst of the four variances decides the status, e.g. velocity 0.3, horizontal
            // 0.6, vertical 0.2, compass 0.1 gives 0.6, which falls in the 0.5–0.8 caution band.
            var worstVar = Math.Max(
                Math.Max(t.EkfVelocityVariance, t.EkfPosHorizVariance),
                Math.Max(t.EkfPosVertVariance, t.EkfCompassVariance));
            EkfWorstVariance = worstVar;
            var (statusText, statusColor) = worstVar < 0.5 ? ("정상", HealthGoodColor) :
                                            worstVar < 0.8 ? ("주의", HealthWarnColor) :
                                                              ("불량", HealthBadColor);
            EkfStatusText = statusText;
            EkfStatusColor = statusColor;
            // The status colour follows every sample, but the banner and speech only fire for a
            // live vehicle and at most once per 30 s through _lastEkfWarningTime.
            if (worstVar >= 0.8 && HasLiveVehicleState)
            {
                // EKF 분산이 위험 수준(0.8)을 넘으면 음성 + 상단 배너로 경고합니다 (30초 간격).
                if ((DateTime.Now - _lastEkfWarningTime).TotalSeconds > 30)
                {
                    _lastEkfWarningTime = DateTime.Now;
                    StatusText = $"⚠ EKF 분산 높음 ({worstVar:F2}) — 위치/자세 추정이 불안정합니다.";
                    if (CanSpeakVehicleAlerts)
                        TtsService.Instance.SpeakAsync("경고, EKF 오차 큽니다", critical: true);
                }
            }
        }
        if (t.HasVibration)
        {
            HasVibration = true;
            VibrationX = t.VibrationX;
            VibrationY = t.VibrationY;
            VibrationZ = t.VibrationZ;
            // The three clipping counters are summed into one displayed total.
            ClippingCount = t.Clipping0 + t.Clipping1 + t.Clipping2;
            // The worst axis decides, e.g. X 25, Y 40, Z 35 gives 40, which lands in the 30–60
            // caution band.
            var worstVib = Math.Max(Math.Max(t.VibrationX, t.VibrationY), t.VibrationZ);
            var (statusText, statusColor) = worstVib < 30 ? ("정상", HealthGoodColor) :
                                            worstVib < 60 ? ("주의", HealthWarnColor) :
                                                             ("불량", HealthBadColor);
            VibrationStatusText = statusText;
            VibrationStatusColor = statusColor;
            if (worstVib >= 60 && HasLiveVehicleState)
            {
                // 진동이 위험 수준(60 m/s/s)을 넘으면 음성 + 상단 배너로 경고합니다 (30초 간격).
                if ((DateTime.Now - _lastVibeWarningTime).TotalSeconds > 30)
                {
                    _lastVibeWarningTime = DateTime.Now;
                    StatusText = $"⚠ 진동 과다 ({worstVib:F0} m/s/s) — 프롭/마운트를 점검하세요.";
                    if (CanSpeakVehicleAlerts)
                        TtsService.Instance.SpeakAsync("경고, 진동 과다", critical: false);
                }
            }
        }
    }

    /// <summary>
    /// Replayed logs still update banners but stay silent, because speech needs both a connection
    /// and an inactive replay.
    /// </summary>
    private bool CanSpeakVehicleAlerts => IsConnected && !Replay.IsActive;

    // 배터리 경고 (전압 옵션이 있으면 전압, 없으면 충전량 기준)
    private void CheckBatteryWarning(TelemetryData t)
    {
        // BATT1·BATT2 각각의 전압 임계는 대상별 파라미터(BATT_CRT_VOLT 등)로 읽습니다.
        if (!HasLiveVehicleState)
            return;

        // Battery 1 is always checked; battery 2 only when BATT2_MONITOR exists and is non-zero,
        // and it passes -1 as its percentage, so it can only alarm on voltage thresholds.
        CheckBatteryInstance(_battery1Alarm, 1, t.Voltage, t.BatteryRemainingPct, t.Armed);
        if (_parameters.TryGetValue("BATT2_MONITOR", out var batt2Monitor) && batt2Monitor != 0)
            CheckBatteryInstance(_battery2Alarm, 2, t.Voltage2, -1, t.Armed);
    }

    // BATT1/BATT2 경고는 전압·충전량 판정과 히스테리시스만 대상별로 다르고,
    // 경고 표시·발화는 동일하게 동작합니다. 레이어: 위험=2 / 부족=1.
    // 1=BATT_(기체 복귀 판정 대상) / 2=BATT2_(CRT 도달 대비 경고용·복귀 판정 제외).
    private void CheckBatteryInstance(BatteryAlarmState alarm, int instance,
        double voltage, int remainingPct, bool armed)
    {
        // Thresholds are read under the instance prefix; a missing or non-positive parameter
        // disables that threshold.
        var prefix = instance == 1 ? "BATT_" : "BATT2_";
        var hasLow = _parameters.TryGetValue($"{prefix}LOW_VOLT", out var lowV) && lowV > 0;
        var hasCrt = _parameters.TryGetValue($"{prefix}CRT_VOLT", out var crtV) && crtV > 0;

        var rawLevel = 0;
        var voltageBased = false;
        // Only a reading above 3.0 V with at least one threshold uses voltage, and critical is
        // tested before low; e.g. CRT 14.0, LOW 14.4, 14.2 V gives level 1, while 13.9 V gives 2.
        if (voltage > 3.0 && (hasLow || hasCrt))
        {
            voltageBased = true;                    // 표시값도 전압(V) 기준으로 맞춤
            if (hasCrt && voltage <= crtV) rawLevel = 2;
            else if (hasLow && voltage <= lowV) rawLevel = 1;
        }
        else if (remainingPct >= 0)
        {
            // Percentage fallback: 10% or less is level 2, 11–20% is level 1, and a negative value
            // means unknown and leaves level 0.
            if (remainingPct <= 10) rawLevel = 2;
            else if (remainingPct <= 20) rawLevel = 1;
        }

        // 아밍 상태에서 복귀 여유 시간이 고갈되면 배터리 1 경고를 최소 "부족"(1) 단계로 올립니다.
        // BATT2는 CRT 도달 대비 경고용이라 복귀 판정 대상이 아닙니다.
        var marginExhausted = instance == 1 && armed && _returnHomeMarginSec is { } rtlMargin && rtlMargin <= 0;
        if (marginExhausted)
            rawLevel = Math.Max(rawLevel, 1);

        // The shown level comes from the per-instance tracker fed with the raw level and a
        // monotonic tick, so it can lag the raw level.
        var displayLevel = alarm.Level.Update(rawLevel, Environment.TickCount64);
        // Resetting LastWarningLevel on level 0 makes any later warning count as an escalation and
        // be announced immediately.
        if (displayLevel == 0)
        {
            alarm.LastWarningLevel = 0;
            return;
        }

        // A higher level than last announced bypasses the 30 s limit; e.g. level 1 announced, then
        // level 2 five seconds later speaks at once, but falling back to 1 waits 30 s from the
        // level 2 announcement.
        var escalated = displayLevel > alarm.LastWarningLevel;
        if (!escalated && (DateTime.Now - alarm.LastWarningTime).TotalSeconds <= 30)
            return;

        alarm.LastWarningTime = DateTime.Now;
        alarm.LastWarningLevel = displayLevel;

        // The value shown matches the source that decided the level: volts with one decimal, or
        // the percentage.
        var valueText = voltageBased ? $"{voltage:F1} V" : $"{remainingPct}%";
        var label = instance == 1 ? "배터리" : "배터리 2";   // TTS에만 사용 — "1"을 읽히지 않음
        // Critical takes precedence; otherwise an exhausted return margin replaces the plain
        // low-battery message even when voltage alone also reached level 1.
        var critical = displayLevel == 2;
        if (critical)
        {
            StatusText = $"⚠ {label} 위험 ({valueText}) — 즉시 착륙하세요.";
            if (CanSpeakVehicleAlerts)
                TtsService.Instance.SpeakAsync($"경고, {label} 위험. 즉시 착륙하세요", critical: true);
        }
        else if (marginExhausted)
        {
            StatusText = $"⚠ 복귀 여유 없음 ({valueText}, 여유 {ReturnMarginText}) — 지금 복귀하세요.";
            if (CanSpeakVehicleAlerts)
                TtsService.Instance.SpeakAsync("경고, 복귀 여유 없음. 지금 복귀하세요", critical: false);
        }
        else
        {
            StatusText = $"⚠ {label} 부족 ({valueText}) — 복귀를 준비하세요.";
            if (CanSpeakVehicleAlerts)
                TtsService.Instance.SpeakAsync($"경고, {label} 부족. 복귀를 준비하세요", critical: false);
        }
    }

    // 기체 시스템 상태(HEARTBEAT.system_status) 경고.
    private void CheckSystemStatus(TelemetryData t)
    {
        // _systemStatusAlert.Update runs before the live-state test, so the tracker keeps
        // following the status even without live vehicle state; nothing is announced unless Update
        // returns true.
        var level = VehicleAlertRules.SystemStatusAlertLevel(t.SystemStatus);
        if (!_systemStatusAlert.Update(level) || !HasLiveVehicleState)
            return;

        if (level == 2)
        {
            // The raw status byte is cast to MAVLink.MAV_STATE so the banner shows its enum name.
            StatusText = $"⚠ 기체 비상 상태 ({(MAVLink.MAV_STATE)t.SystemStatus}) — 즉시 대응하세요.";
            if (CanSpeakVehicleAlerts)
                TtsService.Instance.SpeakAsync("비상, 기체 비상 상태", critical: true);
        }
        else
        {
            StatusText = "⚠ 기체 페일세이프 발생 (CRITICAL) — 메시지 창에서 원인을 확인하세요.";
            if (CanSpeakVehicleAlerts)
                TtsService.Instance.SpeakAsync("경고, 기체 페일세이프 발생", critical: true);
        }
    }

    // GPS 신호 상실 경고 — 자동 전환을 쓰는 듀얼 GPS라도 활성 GPS의 2D/미고정은 위치 신뢰가 깨진 상태입니다.
    // 단계가 올라가면 즉시 알리고, 같은 단계 이하는 30초 안에 반복 발화하지 않습니다.
    private void CheckGpsFixLoss(TelemetryData t)
    {
        if (!t.HasGpsRaw)
            return;

        // A missing GPS_AUTO_SWITCH counts as enabled, and only a GPS_PRIMARY of exactly 1 sets
        // the primary flag passed to EffectiveGpsFix.
        var autoSwitch = !_parameters.TryGetValue("GPS_AUTO_SWITCH", out var auto) || auto != 0f;
        var primaryByte = _parameters.TryGetValue("GPS_PRIMARY", out var primary) && primary == 1f;
        var level = VehicleAlertRules.GpsFixAlertLevel(
            VehicleAlertRules.EffectiveGpsFix(t.Gps1FixType, t.Gps2FixType, autoSwitch, primaryByte));
        // The tracker is updated first, so it follows fix changes even while disarmed; alerts need
        // an armed, live vehicle.
        if (!_gpsFixAlert.Update(level) || !t.Armed || !HasLiveVehicleState)
            return;

        // A level not above the last announced one is suppressed for 30 s; e.g. after announcing
        // 1, a drop to 2 is spoken at once, but 1 again within 30 s is not.
        if (level <= _gpsAnnouncedLevel &&
            (DateTime.Now - _gpsAnnouncedTime).TotalSeconds <= 30)
            return;

        _gpsAnnouncedLevel = level;
        _gpsAnnouncedTime = DateTime.Now;

        if (level == 2)
        {
            StatusText = "⚠ GPS 신호 상실 — 위치 유지가 불가능합니다. 수동 비행에 대비하세요.";
            if (CanSpeakVehicleAlerts)
                TtsService.Instance.SpeakAsync("경고, GPS 신호 상실", critical: true);
        }
        else
        {
            StatusText = "⚠ GPS 3D 고정 상실 (2D) — 위치 정확도가 떨어졌습니다.";
            if (CanSpeakVehicleAlerts)
                TtsService.Instance.SpeakAsync("경고, GPS 3D 고정 상실", critical: true);
        }
    }

    // 비행 모드 변경이 지상국 명령을 따라온 건지 판단한다. 이동 계열 명령이 처리큐에 남아 있거나
    // 최근 모드 변경 명령의 ACK(Accepted)를 받은 경우 "기체 자체 전환" 경고를 내지 않는다.
    private bool IsGcsModeChangeRecent()
    {
        // The command chain lock guards _pendingCommands; any queued command in the Motion group
        // counts as a ground-station origin for the mode change.
        lock (_commandSendChainLock)
        {
            foreach (var pending in _pendingCommands)
            {
                if (pending.Group == CommandSupersede.CommandGroup.Motion)
                    return true;
            }
        }
        // The 64-bit timestamp is written by NoteGcsCommandAccepted on another path, hence
        // Interlocked.Read; TickCount64 keeps the window immune to wall-clock changes.
        return Environment.TickCount64 - Interlocked.Read(ref _lastGcsModeAckMs) < GcsModeAckWindowMs;
    }

    // 수락된 명령이 비행 모드 변경 명령이면 수락 시각을 기록
    private void NoteGcsCommandAccepted(ushort command)
    {
        // Only commands that VehicleAlertRules classifies as mode-changing stamp the acceptance
        // time.
        if (VehicleAlertRules.IsModeChangingCommand(command))
            Interlocked.Exchange(ref _lastGcsModeAckMs, Environment.TickCount64);
    }

    // 비행금지구역 경계 침범 여부 경고
    private void CheckAirspaceBreach(double lat, double lon)
    {
        // A position within 1e-7 degrees of 0,0 is treated as no fix; tracked zones are dropped
        // silently, without an exit announcement.
        if (!HasLiveVehicleState || (Math.Abs(lat) < 1e-7 && Math.Abs(lon) < 1e-7))
        {
            if (_currentAirspaceZoneIds.Count > 0)
            {
                _currentAirspaceZoneIds.Clear();
                AirspaceBreachText = null;
            }
            return;
        }

        var breachedZones = AirspaceService.Instance.CheckViolations(lat, lon);
        // The exit message is only given when the vehicle was previously inside at least one zone.
        if (breachedZones.Count == 0)
        {
            if (_currentAirspaceZoneIds.Count > 0)
            {
                _currentAirspaceZoneIds.Clear();
                AirspaceBreachText = null;
                StatusText = "비행금지구역을 벗어났습니다.";
                if (CanSpeakVehicleAlerts)
                    TtsService.Instance.SpeakAsync("비행금지구역 벗어났습니다", critical: false);
            }
            return;
        }

        var newZones = new List<AirspaceZone>();
        foreach (var zone in breachedZones)
        {
            // HashSet.Add returns true only for zones not yet tracked, collecting the newly
            // entered ones.
            if (_currentAirspaceZoneIds.Add(zone.Id))
                newZones.Add(zone);
        }

        // When counts differ the set still holds zones already left, so it is rebuilt from the
        // current breaches; e.g. tracked {A,B}, now only B, gives {B}.
        if (_currentAirspaceZoneIds.Count != breachedZones.Count)
        {
            _currentAirspaceZoneIds.Clear();
            foreach (var zone in breachedZones)
                _currentAirspaceZoneIds.Add(zone.Id);
        }

        var zoneNames = string.Join(", ", breachedZones.Select(z => z.Name));
        AirspaceBreachText = zoneNames;

        // A newly entered zone is announced at once; while staying inside, the warning repeats
        // every 30 s and then logs all current zones instead of only the new ones.
        if (newZones.Count > 0 || (DateTime.Now - _lastAirspaceWarningTime).TotalSeconds > 30)
        {
            _lastAirspaceWarningTime = DateTime.Now;
            StatusText = $"⚠ 비행금지구역 진입: {zoneNames}";

            foreach (var z in newZones.Count > 0 ? newZones : breachedZones)
            {
                LogCustomMavLinkMessage($"[AIRSPACE] 비행금지구역 진입: {z.Id} - {z.Name}", SeverityLevel.Error);
            }

            if (CanSpeakVehicleAlerts)
                TtsService.Instance.SpeakAsync("경고, 비행금지구역 진입", critical: true);
        }
    }

    private void OnTelemetryReceived(TelemetryData t)
    {
        // 아밍·모드·시스템 상태가 바뀌면 타이머를 기다리지 않고 UI 스레드에서 즉시 반영합니다.
        var triggered = t.Armed != IsArmed ||
                        t.FlightMode != FlightMode ||
                        VehicleAlertRules.SystemStatusAlertLevel(t.SystemStatus) != _systemStatusAlert.Level;

        // Only the newest sample is kept; samples arriving between applies overwrite each other.
        lock (_telemetryLock)
        {
            _latestTelemetry = t;
            _hasPendingTelemetryUpdate = true;
        }

        // Both this posted apply and the timer tick may run; the pending flag turns whichever
        // comes second into a no-op.
        if (triggered)
            Dispatcher.UIThread.Post(() => ApplyLatestTelemetry());
    }

    private void OnTelemetryUpdateTimerTick(object? sender, EventArgs e)
    {
        ApplyLatestTelemetry();
    }

    private void ApplyLatestTelemetry()
    {
        TelemetryData t;
        lock (_telemetryLock)
        {
            // Clearing the flag inside the lock ensures each stored sample is applied once.
            if (!_hasPendingTelemetryUpdate)
                return;
            t = _latestTelemetry;
            _hasPendingTelemetryUpdate = false;
        }

        // Deadbands avoid property-change notifications for sensor jitter.
        if (Math.Abs(t.RollDeg - AttitudeRoll) >= 0.05)
            AttitudeRoll = t.RollDeg;
        if (Math.Abs(t.PitchDeg - AttitudePitch) >= 0.05)
            AttitudePitch = t.PitchDeg;
        var yawDelta = Math.Abs(t.YawDeg - AttitudeYaw);
        // Yaw difference wraps around north, e.g. 359° against 1° gives 358, reduced to 2.
        if (yawDelta > 180) yawDelta = 360 - yawDelta;
        if (yawDelta >= 0.05)
            AttitudeYaw = t.YawDeg;

        if (Math.Abs(t.Voltage - BatteryVoltage) >= 0.02)
            BatteryVoltage = t.Voltage;
        if (Math.Abs(t.Voltage2 - BatteryVoltage2) >= 0.02)
            BatteryVoltage2 = t.Voltage2;
        if (Math.Abs(t.Current - BatteryCurrent) >= 0.02)
            BatteryCurrent = t.Current;
        if (Math.Abs(t.Current2 - BatteryCurrent2) >= 0.02)
            BatteryCurrent2 = t.Current2;
        if (Math.Abs(t.AltitudeM - Altitude) >= 0.05)
            Altitude = t.AltitudeM;
        if (Math.Abs(t.Airspeed - Airspeed) >= 0.05)
            Airspeed = t.Airspeed;
        if (Math.Abs(t.Groundspeed - Groundspeed) >= 0.05)
            Groundspeed = t.Groundspeed;
        if (Math.Abs(t.ClimbRate - ClimbRate) >= 0.05)
            ClimbRate = t.ClimbRate;

        // The first sample only seeds _lastTtsArmed, so connecting to an armed vehicle says
        // nothing.
        if (_lastTtsArmed.HasValue && _lastTtsArmed.Value != t.Armed && CanSpeakVehicleAlerts)
        {
            TtsService.Instance.SpeakAsync(t.Armed ? "아밍" : "디스아밍", critical: false);
        }
        _lastTtsArmed = t.Armed;

        // A mode change is called vehicle-initiated only when armed, speech is allowed and no
        // ground-station motion command or recent mode ACK exists.
        if (_lastTtsFlightMode != null && _lastTtsFlightMode != t.FlightMode)
        {
            var unsolicited = t.Armed && CanSpeakVehicleAlerts && !IsGcsModeChangeRecent();
            if (unsolicited)
            {
                StatusText = $"⚠ 비행 모드 {t.FlightMode} — 지상국 명령 없이 기체가 전환했습니다 (페일세이프/조종기 스위치 확인).";
            }
            if (CanSpeakVehicleAlerts)
                TtsService.Instance.SpeakAsync(unsolicited ? $"{t.FlightMode} 모드, 기체 자체 전환" : $"{t.FlightMode} 모드", critical: false);
        }
        _lastTtsFlightMode = t.FlightMode;

        // These checks run before FlightMode and IsArmed are assigned, so those properties still
        // hold the previous sample during them; later checks that set StatusText overwrite earlier
        // banners from the same pass.
        CheckSystemStatus(t);
        CheckGpsFixLoss(t);
        UpdateHealthIndicators(t);
        CheckBatteryWarning(t);

        FlightMode = t.FlightMode;
        IsArmed = t.Armed;
        if (t.MissionCurrentSeq != CurrentMissionSeq)
            CurrentMissionSeq = t.MissionCurrentSeq;
        if (t.Gps1Satellites != _lastGps1Sats || t.Gps1FixType != _lastGps1Fix)
        {
            _lastGps1Sats = t.Gps1Satellites;
            _lastGps1Fix = t.Gps1FixType;
            Gps1Text = $"{t.Gps1Satellites} · {FixTypeText(t.Gps1FixType)}";
            Gps1Color = FixTypeColor(t.Gps1FixType);
        }
        if (t.Gps2Satellites != _lastGps2Sats || t.Gps2FixType != _lastGps2Fix)
        {
            _lastGps2Sats = t.Gps2Satellites;
            _lastGps2Fix = t.Gps2FixType;
            Gps2Text = $"{t.Gps2Satellites} · {FixTypeText(t.Gps2FixType)}";
            Gps2Color = FixTypeColor(t.Gps2FixType);
        }
        // Position updates use a 1e-7 degree deadband.
        if (Math.Abs(t.Latitude - DroneLatitude) >= 1e-7)
            DroneLatitude = t.Latitude;
        if (Math.Abs(t.Longitude - DroneLongitude) >= 1e-7)
            DroneLongitude = t.Longitude;

        // The airspace check uses the raw sample coordinates, not the deadbanded properties.
        CheckAirspaceBreach(t.Latitude, t.Longitude);
        UpdateEkfAndVibration(t);
        UpdateActiveAlert(t);

        // 차량 종류가 바뀌면 파라미터 메타데이터와 비행 모드 목록을 갱신합니다.
        if (_mavLinkService.VehicleType != _lastVehicleType)
        {
            // Metadata loading runs fire-and-forget on the thread pool, while the flight-mode
            // cache is cleared and bindings are notified on this thread.
            _lastVehicleType = _mavLinkService.VehicleType;
            _ = Task.Run(() => _metadataService.SetVehicleTypeAsync(_lastVehicleType));
            _cachedAvailableFlightModes = null;
            Setup.NotifyFlightModesAndCompassChanged();
            OnPropertyChanged(nameof(AvailableFlightModes));
        }

        // RcChannels is indexed 0–15, so the sample must carry at least 16 channels.
        if (t.RcChannels[0] != RcCh1) RcCh1 = t.RcChannels[0];
        if (t.RcChannels[1] != RcCh2) RcCh2 = t.RcChannels[1];
        if (t.RcChannels[2] != RcCh3) RcCh3 = t.RcChannels[2];
        if (t.RcChannels[3] != RcCh4) RcCh4 = t.RcChannels[3];
        if (t.RcChannels[4] != RcCh5) RcCh5 = t.RcChannels[4];
        if (t.RcChannels[5] != RcCh6) RcCh6 = t.RcChannels[5];
        if (t.RcChannels[6] != RcCh7) RcCh7 = t.RcChannels[6];
        if (t.RcChannels[7] != RcCh8) RcCh8 = t.RcChannels[7];
        if (t.RcChannels[8] != RcCh9) RcCh9 = t.RcChannels[8];
        if (t.RcChannels[9] != RcCh10) RcCh10 = t.RcChannels[9];
        if (t.RcChannels[10] != RcCh11) RcCh11 = t.RcChannels[10];
        if (t.RcChannels[11] != RcCh12) RcCh12 = t.RcChannels[11];
        if (t.RcChannels[12] != RcCh13) RcCh13 = t.RcChannels[12];
        if (t.RcChannels[13] != RcCh14) RcCh14 = t.RcChannels[13];
        if (t.RcChannels[14] != RcCh15) RcCh15 = t.RcChannels[14];
        if (t.RcChannels[15] != RcCh16) RcCh16 = t.RcChannels[15];

        // Per-channel calibration rows are refreshed only while the setup or radio calibration
        // view is shown or calibration is running.
        if (IsSetupExpanded || IsRadioCalibSelected || Setup.IsRadioCalRunning)
        {
            for (int i = 0; i < 16; i++)
            {
                // Channels beyond the rows in Setup.RadioChannels are skipped.
                if (i < Setup.RadioChannels.Count)
                {
                    var ch = Setup.RadioChannels[i];
                    ushort pwm = t.RcChannels[i];
                    if (ch.CurrentVal != pwm)
                        ch.CurrentVal = pwm;

                    // During calibration step 2 each channel's range widens; PWM outside 800–2200
                    // is ignored, e.g. min 1500 and 1100 in gives min 1100, but 600 changes
                    // nothing.
                    if (Setup.IsRadioCalRunning && Setup.RadioCalStep == 2)
                    {
                        if (pwm >= 800 && pwm <= 2200)
                        {
                            if (pwm < ch.MinVal)
                                ch.MinVal = pwm;
                            if (pwm > ch.MaxVal)
                                ch.MaxVal = pwm;
                        }
                    }
                }
            }
        }
        if (Setup.IsRadioCalRunning)
        {
            // The calibration summary text is refreshed at most once per second.
            if ((DateTime.UtcNow - Setup.LastRadioCalTextUpdateTime).TotalSeconds >= 1.0)
            {
                Setup.LastRadioCalTextUpdateTime = DateTime.UtcNow;
                Setup.UpdateRadioCalFinalStatusText();
            }
        }

        if (t.ServoOutputs[0] != ServoOut1) ServoOut1 = t.ServoOutputs[0];
        if (t.ServoOutputs[1] != ServoOut2) ServoOut2 = t.ServoOutputs[1];
        if (t.ServoOutputs[2] != ServoOut3) ServoOut3 = t.ServoOutputs[2];
        if (t.ServoOutputs[3] != ServoOut4) ServoOut4 = t.ServoOutputs[3];
        if (t.ServoOutputs[4] != ServoOut5) ServoOut5 = t.ServoOutputs[4];
        if (t.ServoOutputs[5] != ServoOut6) ServoOut6 = t.ServoOutputs[5];
        if (t.ServoOutputs[6] != ServoOut7) ServoOut7 = t.ServoOutputs[6];
        if (t.ServoOutputs[7] != ServoOut8) ServoOut8 = t.ServoOutputs[7];
        if (t.ServoOutputs[8] != ServoOut9) ServoOut9 = t.ServoOutputs[8];
        if (t.ServoOutputs[9] != ServoOut10) ServoOut10 = t.ServoOutputs[9];
        if (t.ServoOutputs[10] != ServoOut11) ServoOut11 = t.ServoOutputs[10];
        if (t.ServoOutputs[11] != ServoOut12) ServoOut12 = t.ServoOutputs[11];
        if (t.ServoOutputs[12] != ServoOut13) ServoOut13 = t.ServoOutputs[12];
        if (t.ServoOutputs[13] != ServoOut14) ServoOut14 = t.ServoOutputs[13];
        if (t.ServoOutputs[14] != ServoOut15) ServoOut15 = t.ServoOutputs[14];
        if (t.ServoOutputs[15] != ServoOut16) ServoOut16 = t.ServoOutputs[15];

        // FLTMODE 슬롯 활성 표시 (모드 채널 현재 PWM → 슬롯 번호)
        UpdateFltModeActiveSlot(t);
    }

    /// <summary>
    /// 현재 모드 채널(FLTMODE_CH)의 PWM에 해당하는 비행 모드 슬롯을 계산해
    /// 변경 시에만 SetupViewModel에 활성 슬롯을 통지합니다.
    /// </summary>
    private void UpdateFltModeActiveSlot(TelemetryData t)
    {
        // FLTMODE_CH defaults to 5 when absent; a channel outside 1–16 yields PWM 0 and thus slot
        // 0.
        int channel = _parameters.TryGetValue("FLTMODE_CH", out var ch) ? (int)ch : 5;
        ushort pwm = channel >= 1 && channel <= 16 ? t.RcChannels[channel - 1] : (ushort)0;
        int slot = FltModeSlotForPwm(pwm);

        // Setup is notified when channel, PWM or slot changes, so a PWM change inside the same
        // slot still notifies.
        if (channel == _lastFltModeChannel && pwm == _lastFltModePwm && slot == _lastFltModeSlot)
            return;

        _lastFltModeChannel = channel;
        _lastFltModePwm = pwm;
        _lastFltModeSlot = slot;
        Setup.NotifyFltModeActiveSlotsChanged();
    }

    /// <summary>
    /// Below 800 is slot 0; then bands end at 1230, 1360, 1490, 1620 and 1749, e.g. 1500 gives slot
    /// 4 and 1750 or more gives slot 6.
    /// </summary>
    private static int FltModeSlotForPwm(ushort pwm)
    {
        if (pwm < 800) return 0;
        if (pwm <= 1230) return 1;
        if (pwm <= 1360) return 2;
        if (pwm <= 1490) return 3;
        if (pwm <= 1620) return 4;
        if (pwm <= 1749) return 5;
        return 6;
    }

    /// <summary>GPS_FIX_TYPE(0~8)을 사용자 표현으로 반환합니다.</summary>
    private static string FixTypeText(int fix) => fix switch
    {
        0 => "No GPS",
        1 => "No Fix",
        2 => "2D",
        3 => "3D",
        4 => "DGPS",
        5 => "RTK Float",
        6 => "RTK Fixed",
        7 => "Static",
        8 => "PPP",
        _ => "—"
    };

    /// <summary>GPS_FIX_TYPE(0~8)에 따른 텍스트 색상(hex)을 반환합니다.</summary>
    private static string FixTypeColor(int fix) => fix switch
    {
        0 or 1 => "#FF4F5E",
        2 => "#FFD166",
        3 or 4 => "#00FFC2",
        5 => "#38BDF8",
        6 => "#86EFAC",   // RTK Fixed = 연녹색
        _ => "#E1E1E6"
    };
}
