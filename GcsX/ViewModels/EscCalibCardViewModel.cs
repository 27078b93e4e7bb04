using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Services;
using GcsX.Utils;
using MAVLink;

namespace GcsX.ViewModels
{
    /// <summary>
    /// ESC calibration card: edits the motor output parameters (MOT_PWM_TYPE, MOT_PWM_MIN/MAX,
    /// MOT_SPIN_ARM/MIN/MAX) and runs the all-at-once throttle range calibration.
    /// <para>
    /// With the propellers off and only USB power, Start asks the vehicle for ESC calibration
    /// (PREFLIGHT_CALIBRATION, param 7 = 1): it drives every motor output to full throttle. The
    /// operator then plugs in the battery, the ESCs learn the top of the range and beep, the
    /// vehicle lowers the outputs to minimum, and Complete restarts the autopilot so it leaves the
    /// calibration output. Stop restarts it as well, ending the calibration at any point.
    /// </para>
    /// </summary>
    public partial class EscCalibCardViewModel : CardViewModelBase
    {
        public override string Title => "ESC Calibration";
        public override string Description => "Calibrate the ESC throttle range and set the motor output parameters.";
        public override string Icon => "🎚️";

        /// <summary>
        /// MOT_PWM_TYPE choices; the list position is the selector index the card tracks.
        /// </summary>
        public List<EscTypeOption> EscTypes { get; } = new()
        {
            new(0, "Normal (PWM)"), new(1, "OneShot"), new(2, "OneShot125"), new(3, "Brushed"),
            new(4, "DShot150"), new(5, "DShot300"), new(6, "DShot600"), new(7, "DShot1200"),
            new(8, "PWMRange"), new(9, "PWMAngle"),
        };

        public TrackableProperty<int> EscTypeTrackable { get; }
        public TrackableProperty<float> PwmMinTrackable { get; }
        public TrackableProperty<float> PwmMaxTrackable { get; }
        public TrackableProperty<float> SpinArmTrackable { get; }
        public TrackableProperty<float> SpinMinTrackable { get; }
        public TrackableProperty<float> SpinMaxTrackable { get; }

        /// <summary>Operator confirmation: all propellers are removed.</summary>
        [ObservableProperty] private bool _isSafetyChecked;

        /// <summary>Operator confirmation: the battery is unplugged, only USB powers the board.</summary>
        [ObservableProperty] private bool _isBatteryDisconnected;

        /// <summary>True from an accepted start until Complete, Stop or a link loss.</summary>
        [ObservableProperty] private bool _isCalibrating;

        [ObservableProperty] private string _paramStatus = "";

        /// <summary>A command to the vehicle is waiting for its answer.</summary>
        private bool _busy;

        private MavLinkService Mav => MainViewModel.MavLinkService;

        public EscCalibCardViewModel(MainViewModel mainViewModel) : base(mainViewModel)
        {
            EscTypeTrackable = RegisterTrackable(0);
            PwmMinTrackable = RegisterTrackable(1000f);
            PwmMaxTrackable = RegisterTrackable(2000f);
            SpinArmTrackable = RegisterTrackable(0.10f);
            SpinMinTrackable = RegisterTrackable(0.15f);
            SpinMaxTrackable = RegisterTrackable(0.95f);

            MainViewModel.PropertyChanged += OnMainPropertyChanged;
        }

        /// <summary>
        /// Why a calibration cannot start now; null when it can. Also the rule the card shows as
        /// ArmReasonText. ESC types that need no calibration (brushed, DShot) are refused, and so
        /// are unsaved edits, because the vehicle calibrates with the settings it has stored.
        /// </summary>
        public static string? StartRefusal(bool isConnected, bool isCardReady, bool vehicleArmed, int? storedPwmType, bool isDirty)
        {
            if (!isConnected) return "기체에 연결되어 있지 않습니다.";
            if (!isCardReady) return "기체 파라미터를 받는 중입니다…";
            if (vehicleArmed) return "기체에 시동이 걸려 있습니다. 먼저 시동을 끄세요(Disarm).";
            if (storedPwmType is >= 3 and <= 7)
                return "브러시드/DShot ESC는 스로틀 범위 캘리브레이션이 필요 없습니다.";
            if (isDirty) return "변경한 ESC 설정을 먼저 저장하세요.";
            return null;
        }

        private int? StoredPwmType =>
            MainViewModel.Parameters.TryGetValue("MOT_PWM_TYPE", out float v) ? (int)v : null;

        private string? CurrentRefusal =>
            StartRefusal(MainViewModel.IsConnected, IsCardReady, MainViewModel.IsArmed, StoredPwmType, IsCardDirty);

        /// <summary>The card is armed for a start: the checklist and the start button show.</summary>
        public bool IsArmed => !IsCalibrating && CurrentRefusal is null;

        /// <summary>While calibrating, the next step for the operator; otherwise why a start is refused.</summary>
        public string ArmReasonText => IsCalibrating
            ? "이제 배터리를 연결하세요. ESC가 신호음(셀 수만큼 짧게, 이어서 길게)을 내면 '완료'를 누르세요. 기체가 재부팅되며 캘리브레이션을 마칩니다."
            : CurrentRefusal ?? "";

        public bool IsReady => IsArmed && IsSafetyChecked && IsBatteryDisconnected && !_busy;
        public bool CanSave => MainViewModel.IsConnected && IsCardDirty && !IsCalibrating && !_busy;
        public bool CanStop => IsCalibrating && !_busy;

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Every input of the readiness text raises the dependent flags once.
            if (e.PropertyName is nameof(IsCardDirty) or nameof(IsConnected) or nameof(IsCardReady)
                or nameof(IsCalibrating) or nameof(IsSafetyChecked) or nameof(IsBatteryDisconnected))
            {
                RaiseReadiness();
            }
        }

        private void RaiseReadiness()
        {
            OnPropertyChanged(nameof(IsArmed));
            OnPropertyChanged(nameof(ArmReasonText));
            OnPropertyChanged(nameof(IsReady));
            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(CanStop));
        }

        private void OnMainPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.IsArmed))
            {
                RaiseReadiness();
            }
            else if (e.PropertyName == nameof(MainViewModel.IsConnected) && !MainViewModel.IsConnected && IsCalibrating)
            {
                // The vehicle may still be driving the outputs; only unplugging the battery ends that
                // for sure.
                IsCalibrating = false;
                ParamStatus = "⚠ 캘리브레이션 중 연결이 끊겼습니다. 배터리를 분리하세요.";
            }
        }

        public void NotifyPropertiesChanged()
        {
            OnPropertyChanged(nameof(IsConnected));
            RaiseReadiness();
        }

        protected override void OnSyncFromParameters()
        {
            float droneVal(string p, float def) => MainViewModel.Parameters.TryGetValue(p, out float v) ? v : def;

            int pwmType = (int)droneVal("MOT_PWM_TYPE", 0);
            EscTypeTrackable.Reset(EscTypes.FindIndex(o => o.Value == pwmType));
            PwmMinTrackable.Reset(droneVal("MOT_PWM_MIN", 1000f));
            PwmMaxTrackable.Reset(droneVal("MOT_PWM_MAX", 2000f));
            SpinArmTrackable.Reset(droneVal("MOT_SPIN_ARM", 0.10f));
            SpinMinTrackable.Reset(droneVal("MOT_SPIN_MIN", 0.15f));
            SpinMaxTrackable.Reset(droneVal("MOT_SPIN_MAX", 0.95f));
            OnPropertyChanged(nameof(IsCardDirty));
        }

        /// <summary>
        /// The changed settings that would be written, or the reason they are refused (same
        /// ordering rules the vehicle's pre-arm check applies).
        /// </summary>
        private (List<(string Name, float Value)> Writes, string? Error) ChangedSettings()
        {
            float pwmMin = PwmMinTrackable.Value, pwmMax = PwmMaxTrackable.Value;
            if (pwmMin != 0 && pwmMax != 0 && pwmMin >= pwmMax)
                return (new(), $"MOT_PWM_MIN({pwmMin:0})은 MOT_PWM_MAX({pwmMax:0})보다 작아야 합니다.");
            if (SpinArmTrackable.Value > SpinMinTrackable.Value)
                return (new(), "MOT_SPIN_ARM은 MOT_SPIN_MIN보다 클 수 없습니다.");
            if (SpinMinTrackable.Value >= SpinMaxTrackable.Value)
                return (new(), "MOT_SPIN_MIN은 MOT_SPIN_MAX보다 작아야 합니다.");

            var writes = new List<(string, float)>();
            int typeIndex = EscTypeTrackable.Value;
            if (EscTypeTrackable.IsDirty && typeIndex >= 0 && typeIndex < EscTypes.Count)
                writes.Add(("MOT_PWM_TYPE", EscTypes[typeIndex].Value));
            if (PwmMinTrackable.IsDirty) writes.Add(("MOT_PWM_MIN", pwmMin));
            if (PwmMaxTrackable.IsDirty) writes.Add(("MOT_PWM_MAX", pwmMax));
            if (SpinArmTrackable.IsDirty) writes.Add(("MOT_SPIN_ARM", SpinArmTrackable.Value));
            if (SpinMinTrackable.IsDirty) writes.Add(("MOT_SPIN_MIN", SpinMinTrackable.Value));
            if (SpinMaxTrackable.IsDirty) writes.Add(("MOT_SPIN_MAX", SpinMaxTrackable.Value));
            return (writes, null);
        }

        [RelayCommand]
        private async Task SaveSettingsAsync()
        {
            if (!CanSave) return;
            var (writes, error) = ChangedSettings();
            if (error != null) { ParamStatus = error; return; }
            if (writes.Count == 0) return;

            var commits = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase)
            {
                ["MOT_PWM_TYPE"] = EscTypeTrackable.Commit,
                ["MOT_PWM_MIN"] = PwmMinTrackable.Commit,
                ["MOT_PWM_MAX"] = PwmMaxTrackable.Commit,
                ["MOT_SPIN_ARM"] = SpinArmTrackable.Commit,
                ["MOT_SPIN_MIN"] = SpinMinTrackable.Commit,
                ["MOT_SPIN_MAX"] = SpinMaxTrackable.Commit,
            };

            SetBusy(true);
            ParamStatus = "저장 중...";
            try
            {
                var failed = new HashSet<string>(await MainViewModel.WriteParametersVerifiedAsync(writes), StringComparer.OrdinalIgnoreCase);
                // Only verified writes get a new baseline; failed ones stay dirty for another try.
                foreach (var (name, _) in writes)
                    if (!failed.Contains(name)) commits[name]();
                OnPropertyChanged(nameof(IsCardDirty));
                ParamStatus = failed.Count == 0
                    ? $"ESC 설정 {writes.Count}개를 저장했습니다."
                    : $"저장 {writes.Count - failed.Count}개 / 실패 {failed.Count}개: {string.Join(", ", failed)}";
            }
            finally
            {
                SetBusy(false);
            }
        }

        [RelayCommand]
        private async Task SendEscCalibAsync()
        {
            if (!IsReady) return;
            SetBusy(true);
            ParamStatus = "ESC 캘리브레이션 시작 요청 중...";
            try
            {
                // The await resumes on the UI thread, where the card state is changed.
                var result = await Mav.SendCommandLongAckAsync((ushort)MAV_CMD.PREFLIGHT_CALIBRATION, param7: 1);
                ParamStatus = MainViewModel.DescribeCommandOutcome(new MainViewModel.CommandAckOutcome(result, false), "ESC 캘리브레이션 시작");
                if (result == MAV_RESULT.ACCEPTED) IsCalibrating = true;
            }
            finally
            {
                SetBusy(false);
            }
        }

        [RelayCommand]
        private Task CompleteAsync() => RebootToEndAsync("ESC 캘리브레이션 완료 — 기체를 재부팅했습니다. 모터 테스트로 회전을 확인하세요.");

        [RelayCommand]
        private Task StopAsync() => RebootToEndAsync("ESC 캘리브레이션을 취소했습니다 — 기체를 재부팅했습니다.");

        /// <summary>
        /// Restarts the autopilot, which is how it leaves the calibration output. Without an answer
        /// the card stays in calibration so the operator can retry or unplug the battery.
        /// </summary>
        private async Task RebootToEndAsync(string doneText)
        {
            if (!IsCalibrating || _busy) return;
            SetBusy(true);
            ParamStatus = "기체 재부팅 요청 중...";
            try
            {
                var result = await Mav.SendCommandLongAckAsync((ushort)MAV_CMD.PREFLIGHT_REBOOT_SHUTDOWN, param1: 1);
                if (result == MAV_RESULT.ACCEPTED)
                {
                    IsCalibrating = false;
                    IsSafetyChecked = false;
                    IsBatteryDisconnected = false;
                    ParamStatus = doneText;
                }
                else
                {
                    ParamStatus = MainViewModel.DescribeCommandOutcome(new MainViewModel.CommandAckOutcome(result, false), "재부팅")
                                  + " — 재부팅되지 않으면 배터리를 분리하세요.";
                }
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            RaiseReadiness();
        }
    }
}
