/*
 * Presents sixteen servo output channels: it mirrors live output positions from the main view
 * model, loads each channel's function, travel range, trim and reverse settings from the parameter
 * table, writes single edits straight to the vehicle, and applies ESC presets. Live positions
 * arrive as MainViewModel.PropertyChanged events named ServoOut1 to ServoOut16 and are routed into
 * Channels by the number in the name. OnSyncFromParameters rebuilds every channel while _isSyncing
 * is set, so any OnParameterChanged call made during that rebuild returns without writing.
 * Applying a preset builds a write plan, asks for confirmation, writes with verification, then
 * rebuilds the channels from the parameter table.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Models;
using GcsX.Utils;
using GcsX.Services;

namespace GcsX.ViewModels
{
    public partial class ServoOutputCardViewModel : CardViewModelBase
    {
        /// <summary>
        /// True only inside OnSyncFromParameters; while set, OnParameterChanged skips the write,
        /// the commit and the status message, so values loaded from the vehicle are not sent back
        /// to it.
        /// </summary>
        private bool _isSyncing = false;

        /// <summary>
        /// Public pass-through to the base class RegisterTrackable that returns the same
        /// TrackableProperty it creates.
        /// </summary>
        public TrackableProperty<T> RegisterTrackableInternal<T>(T initialValue) => RegisterTrackable(initialValue);

        public override string Title => "Servo Output";
        public override string Description => "Configure servo and motor output functions, travel ranges, and trim values.";
        public override string Icon => "🎛\uFE0F";

        [ObservableProperty]
        private string _statusText = "";

        [ObservableProperty]
        private string _statusColor = "#00FFC2";

        // ESC 프리셋 적용 섹션
        [ObservableProperty]
        private string _escStatus = "";

        /// <summary>
        /// Preset chosen for ApplyEscPresetAsync; when it is null the command does nothing.
        /// </summary>
        [ObservableProperty] private EscModel? _selectedEsc;
        /// <summary>
        /// Set only while the verified write runs; the command returns at once while it is true.
        /// </summary>
        [ObservableProperty] private bool _isApplyingEsc;

        [RelayCommand]
        private async Task ApplyEscPresetAsync()
        {
            // The checks run in this order, and each failed check returns before anything is
            // written.
            if (IsApplyingEsc || SelectedEsc == null) return;
            if (!MainViewModel.IsConnected)
            {
                EscStatus = "기체에 연결되어 있지 않습니다.";
                return;
            }

            // The plan is built from the selected ESC and the current parameter table; a non-null
            // Error stops before any dialog is shown.
            var plan = EscPreset.Build(SelectedEsc, MainViewModel.Parameters);
            if (plan.Error != null)
            {
                EscStatus = plan.Error;
                return;
            }

            // Without a confirmation delegate the preset is refused, so a preset is never written
            // without the user agreeing.
            var confirm = MainViewModel.ShowConfirmAsync;
            if (confirm == null)
            {
                EscStatus = "확인 창을 표시할 수 없어 적용하지 않았습니다.";
                return;
            }

            // Each planned write becomes one line showing the current value, or "-" when the name
            // is absent from the table, then the new value, both with up to two decimals; for
            // example a current 1100 and a new 1000 give "  NAME: 1100 → 1000".
            string changes = string.Join("\n", System.Linq.Enumerable.Select(plan.Writes, w =>
                $"  {w.Item1}: {(MainViewModel.Parameters.TryGetValue(w.Item1, out var cur) ? cur.ToString("0.##") : "-")} → {w.Item2:0.##}"));
            // The warnings block is added only when the plan has warnings; otherwise it is an
            // empty string.
            string warnings = plan.Warnings.Count == 0 ? "" :
                "\n\n확인 필요:\n" + string.Join("\n", System.Linq.Enumerable.Select(plan.Warnings, w => "  ⚠ " + w));

            bool ok = await confirm(
                "ESC 프리셋 — " + SelectedEsc.Name,
                "다음 값을 기체에 기록합니다.\n\n" + changes + warnings + "\n\n계속할까요?",
                "적용");
            // On cancel the method returns without touching EscStatus or the flag.
            if (!ok) return;

            IsApplyingEsc = true;
            try
            {
                // The returned list holds the names that failed; the channels are rebuilt from the
                // parameter table whether or not any write failed.
                var failed = await MainViewModel.WriteParametersVerifiedAsync(plan.Writes);
                OnSyncFromParameters();
                // A non-empty failure list produces an error status listing the failed names;
                // otherwise the status reports the ESC's pulse range and how many parameters were
                // written.
                EscStatus = failed.Count > 0
                    ? $"기록 실패: {string.Join(", ", failed)}. 연결을 확인하고 다시 적용하세요."
                    : $"{SelectedEsc.Name} 범위 {SelectedEsc.MinUs}–{SelectedEsc.MaxUs}µs 설정 완료 ({plan.Writes.Count}개).";
            }
            finally
            {
                // Cleared in finally so an exception from the write or the resync does not leave
                // the command blocked.
                IsApplyingEsc = false;
            }
        }

        /// <summary>
        /// Index 0 to 15 holds servo 1 to 16; the property handler, OnParameterChanged and
        /// OnSyncFromParameters all index by servo number minus one.
        /// </summary>
        public ObservableCollection<ServoChannel> Channels { get; } = new ObservableCollection<ServoChannel>();

        /// <summary>
        /// Function codes offered for each channel, in ascending order with gaps; a stored code not
        /// listed here has no matching entry.
        /// </summary>
        public List<ServoFunction> FunctionOptions { get; } = new List<ServoFunction>
        {
            new ServoFunction(-1, "GPIO"),
            new ServoFunction(0, "Disabled"),
            new ServoFunction(1, "RCPassThru"),
            new ServoFunction(2, "Flap"),
            new ServoFunction(3, "FlapAuto"),
            new ServoFunction(4, "Aileron"),
            new ServoFunction(6, "MountPan"),
            new ServoFunction(7, "MountTilt"),
            new ServoFunction(8, "MountRoll"),
            new ServoFunction(9, "MountOpen"),
            new ServoFunction(10, "CameraTrigger"),
            new ServoFunction(12, "Mount2Pan"),
            new ServoFunction(13, "Mount2Tilt"),
            new ServoFunction(14, "Mount2Roll"),
            new ServoFunction(15, "Mount2Open"),
            new ServoFunction(16, "DifferentialSpoilerLeft1"),
            new ServoFunction(17, "DifferentialSpoilerRight1"),
            new ServoFunction(19, "Elevator"),
            new ServoFunction(21, "Rudder"),
            new ServoFunction(22, "SprayerPump"),
            new ServoFunction(23, "SprayerSpinner"),
            new ServoFunction(24, "FlaperonLeft"),
            new ServoFunction(25, "FlaperonRight"),
            new ServoFunction(26, "GroundSteering"),
            new ServoFunction(27, "Parachute"),
            new ServoFunction(28, "Gripper"),
            new ServoFunction(29, "LandingGear"),
            new ServoFunction(30, "EngineRunEnable"),
            new ServoFunction(31, "HeliRSC"),
            new ServoFunction(32, "HeliTailRSC"),
            new ServoFunction(33, "Motor1"),
            new ServoFunction(34, "Motor2"),
            new ServoFunction(35, "Motor3"),
            new ServoFunction(36, "Motor4"),
            new ServoFunction(37, "Motor5"),
            new ServoFunction(38, "Motor6"),
            new ServoFunction(39, "Motor7"),
            new ServoFunction(40, "Motor8"),
            new ServoFunction(41, "TiltMotorsFront"),
            new ServoFunction(45, "TiltMotorsRear"),
            new ServoFunction(46, "TiltMotorRearLeft"),
            new ServoFunction(47, "TiltMotorRearRight"),
            new ServoFunction(51, "RCIN1"),
            new ServoFunction(52, "RCIN2"),
            new ServoFunction(53, "RCIN3"),
            new ServoFunction(54, "RCIN4"),
            new ServoFunction(55, "RCIN5"),
            new ServoFunction(56, "RCIN6"),
            new ServoFunction(57, "RCIN7"),
            new ServoFunction(58, "RCIN8"),
            new ServoFunction(59, "RCIN9"),
            new ServoFunction(60, "RCIN10"),
            new ServoFunction(61, "RCIN11"),
            new ServoFunction(62, "RCIN12"),
            new ServoFunction(63, "RCIN13"),
            new ServoFunction(64, "RCIN14"),
            new ServoFunction(65, "RCIN15"),
            new ServoFunction(66, "RCIN16"),
            new ServoFunction(67, "Ignition"),
            new ServoFunction(69, "Starter"),
            new ServoFunction(70, "Throttle"),
            new ServoFunction(73, "ThrottleLeft"),
            new ServoFunction(74, "ThrottleRight"),
            new ServoFunction(75, "TiltMotorFrontLeft"),
            new ServoFunction(76, "TiltMotorFrontRight"),
            new ServoFunction(77, "ElevonLeft"),
            new ServoFunction(78, "ElevonRight"),
            new ServoFunction(79, "VTailLeft"),
            new ServoFunction(80, "VTailRight"),
            new ServoFunction(81, "BoostThrottle"),
            new ServoFunction(82, "Motor9"),
            new ServoFunction(83, "Motor10"),
            new ServoFunction(84, "Motor11"),
            new ServoFunction(85, "Motor12"),
            new ServoFunction(86, "DifferentialSpoilerLeft2"),
            new ServoFunction(87, "DifferentialSpoilerRight2"),
            new ServoFunction(88, "Winch"),
            new ServoFunction(90, "CameraISO"),
            new ServoFunction(91, "CameraAperture"),
            new ServoFunction(92, "CameraFocus"),
            new ServoFunction(93, "CameraShutterSpeed"),
            new ServoFunction(94, "Script1"),
            new ServoFunction(95, "Script2"),
            new ServoFunction(96, "Script3"),
            new ServoFunction(97, "Script4"),
            new ServoFunction(98, "Script5"),
            new ServoFunction(99, "Script6"),
            new ServoFunction(100, "Script7"),
            new ServoFunction(101, "Script8"),
            new ServoFunction(102, "Script9"),
            new ServoFunction(103, "Script10"),
            new ServoFunction(104, "Script11"),
            new ServoFunction(105, "Script12"),
            new ServoFunction(106, "Script13"),
            new ServoFunction(107, "Script14"),
            new ServoFunction(108, "Script15"),
            new ServoFunction(109, "Script16"),
            new ServoFunction(120, "NeoPixel1"),
            new ServoFunction(121, "NeoPixel2"),
            new ServoFunction(122, "NeoPixel3"),
            new ServoFunction(123, "NeoPixel4"),
            new ServoFunction(124, "RateRoll"),
            new ServoFunction(125, "RatePitch"),
            new ServoFunction(126, "RateThrust"),
            new ServoFunction(127, "RateYaw"),
            new ServoFunction(129, "ProfiLED1"),
            new ServoFunction(130, "ProfiLED2"),
            new ServoFunction(131, "ProfiLED3"),
            new ServoFunction(132, "ProfiLEDClock"),
            new ServoFunction(133, "Winch Clutch"),
            new ServoFunction(134, "SERVOn_MIN"),
            new ServoFunction(135, "SERVOn_TRIM"),
            new ServoFunction(136, "SERVOn_MAX"),
            new ServoFunction(138, "Alarm"),
            new ServoFunction(139, "Alarm Inverted")
        };

        public ServoOutputCardViewModel(MainViewModel mainViewModel) : base(mainViewModel)
        {
            // All sixteen channels must exist before the subscription below, because the handler
            // indexes Channels directly.
            for (int i = 1; i <= 16; i++)
            {
                Channels.Add(new ServoChannel(this, i));
            }

            // This handler is attached on construction and not detached anywhere in this class.
            MainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
            // The outputs already reported show at once, not only after their next change.
            for (int i = 1; i <= 16; i++)
                OnMainViewModelPropertyChanged(MainViewModel, new PropertyChangedEventArgs($"ServoOut{i}"));
        }

        private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Events with any other name, or a null name, are ignored.
            if (e.PropertyName != null && e.PropertyName.StartsWith("ServoOut"))
            {
                // Stripping the prefix leaves the number, so "ServoOut12" gives "12", which
                // updates Channels[11]; text that does not parse or falls outside 1 to 16 is
                // dropped.
                string numPart = e.PropertyName.Replace("ServoOut", "");
                if (int.TryParse(numPart, out int channelNum) && channelNum >= 1 && channelNum <= 16)
                {
                    // Maps the channel number to its matching property; the 0 default is not
                    // reached because the range was already checked.
                    ushort rawPos = channelNum switch
                    {
                        1 => MainViewModel.ServoOut1,
                        2 => MainViewModel.ServoOut2,
                        3 => MainViewModel.ServoOut3,
                        4 => MainViewModel.ServoOut4,
                        5 => MainViewModel.ServoOut5,
                        6 => MainViewModel.ServoOut6,
                        7 => MainViewModel.ServoOut7,
                        8 => MainViewModel.ServoOut8,
                        9 => MainViewModel.ServoOut9,
                        10 => MainViewModel.ServoOut10,
                        11 => MainViewModel.ServoOut11,
                        12 => MainViewModel.ServoOut12,
                        13 => MainViewModel.ServoOut13,
                        14 => MainViewModel.ServoOut14,
                        15 => MainViewModel.ServoOut15,
                        16 => MainViewModel.ServoOut16,
                        _ => 0
                    };
                    Channels[channelNum - 1].Position = rawPos;
                }
            }
        }

        /// <summary>
        /// Each edited value is written immediately; while syncing or disconnected the edit is
        /// neither written nor committed and no status is shown.
        /// </summary>
        public void OnParameterChanged(string paramName, float value)
        {
            if (_isSyncing || !MainViewModel.IsConnected) return;

            // Write directly to hardware
            MainViewModel.SetParameterDirect(paramName, value);

            // Commit trackable changes if parameter matches a servo parameter
            if (int.TryParse(new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(paramName, char.IsDigit))), out int servoNum) && servoNum >= 1 && servoNum <= 16)
            {
                // servoNum joins every digit in the name, so "SERVO12_MIN" gives 12 and
                // Channels[11]; a name with no digits, or a number outside 1 to 16, is still
                // written but commits nothing.
                var channel = Channels[servoNum - 1];
                // Only the trackable whose suffix matches is committed; any other suffix commits
                // nothing.
                if (paramName.EndsWith("_FUNCTION"))
                    channel.FunctionTrackable.Commit();
                else if (paramName.EndsWith("_MIN"))
                    channel.MinTrackable.Commit();
                else if (paramName.EndsWith("_TRIM"))
                    channel.TrimTrackable.Commit();
                else if (paramName.EndsWith("_MAX"))
                    channel.MaxTrackable.Commit();
                else if (paramName.EndsWith("_REVERSED"))
                    channel.ReverseTrackable.Commit();
            }

            // The success message is shown after every write, including names that committed
            // nothing.
            ShowSaveSuccess(paramName);
        }

        private void ShowSaveSuccess(string paramName)
        {
            // The status names the parameter and says it was applied to the vehicle at once, shown
            // in the success colour.
            StatusText = $"{paramName}이(가) 즉시 기체에 반영되었습니다.";
            StatusColor = "#00FFC2"; // Cyan Success
        }

        /// <summary>
        /// Raises change notification for IsConnected and asks every channel to refresh its shown
        /// position.
        /// </summary>
        public void NotifyPropertiesChanged()
        {
            OnPropertyChanged(nameof(IsConnected));
            for (int i = 0; i < 16; i++)
            {
                Channels[i].NotifyPositionChanged();
            }
        }

        protected override void OnSyncFromParameters()
        {
            _isSyncing = true;
            try
            {
                // Returns the table value when the name is present, otherwise the given default.
                float droneVal(string p, float def)
                {
                    return MainViewModel.Parameters.TryGetValue(p, out var v) ? v : def;
                }

                for (int i = 1; i <= 16; i++)
                {
                    // Missing names fall back to function 0, range 1100 to 1900, trim 1500 and not
                    // reversed; the int cast truncates, so a stored 1499.7 becomes 1499.
                    int func = (int)droneVal($"SERVO{i}_FUNCTION", 0);
                    int min = (int)droneVal($"SERVO{i}_MIN", 1100);
                    int trim = (int)droneVal($"SERVO{i}_TRIM", 1500);
                    int max = (int)droneVal($"SERVO{i}_MAX", 1900);
                    int rev = (int)droneVal($"SERVO{i}_REVERSED", 0);

                    // Availability depends only on the _FUNCTION name being present; a channel
                    // without it is marked unavailable but is still reset with the defaults.
                    Channels[i - 1].IsAvailable = MainViewModel.Parameters.ContainsKey($"SERVO{i}_FUNCTION");
                    Channels[i - 1].Reset(func, min, trim, max, rev);
                }

                StatusText = "파라미터 동기화가 완료되었습니다.";
                StatusColor = "#00FFC2";
            }
            catch (Exception ex)
            {
                // On an exception the message is shown in red, and channels reset before the
                // failing one keep their new values.
                StatusText = "동기화 오류: " + ex.Message;
                StatusColor = "#FF4F5E";
            }
            finally
            {
                // Cleared even after an exception so later edits are written again.
                _isSyncing = false;
            }
        }
    }
}
