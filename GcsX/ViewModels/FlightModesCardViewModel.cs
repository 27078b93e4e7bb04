/*
 * Backs a settings card that maps six transmitter switch positions to vehicle flight modes, each
 * with simple and super-simple flags, plus the RC channel that selects among them. Numeric values
 * from MainViewModel.Parameters are turned into mode names according to the vehicle type and
 * loaded into trackable properties on the UI thread. WriteFlightModesAsync goes the other way: it
 * turns names back into numbers, packs the flags into two six-bit masks, and writes everything
 * through MainViewModel.WriteParametersVerifiedAsync. It then commits only the parameters that
 * were not reported as failed. The live PWM of the selected channel decides which slot shows as
 * active.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Services;
using GcsX.Utils;
using System.Collections.Generic;
using System;
using System.ComponentModel;
using MAVLink;
using System.Linq;
using System.Threading.Tasks;

namespace GcsX.ViewModels
{
    public partial class FlightModesCardViewModel : CardViewModelBase
    {
        [ObservableProperty]
        private string _flightModesSaveStatusText = "";
        /// <summary>
        /// Never shares a list with MainViewModel: the constructor copies it, and
        /// RebuildAvailableFlightModes swaps in a fresh list before raising the change.
        /// </summary>
        private List<string> _availableFlightModes;

        /// <summary>
        /// Slots hold mode names, not numbers; FltModeN belongs to parameter FLTMODEN and to switch
        /// band N of ActiveFlightModeSlot.
        /// </summary>
        public TrackableProperty<string> FltMode1 { get; }
        public TrackableProperty<string> FltMode2 { get; }
        public TrackableProperty<string> FltMode3 { get; }
        public TrackableProperty<string> FltMode4 { get; }
        public TrackableProperty<string> FltMode5 { get; }
        public TrackableProperty<string> FltMode6 { get; }
        /// <summary>
        /// Expected range is 1 to 16; any other value makes FltModeChannelPwm 0, so no slot is
        /// active.
        /// </summary>
        public TrackableProperty<int> FlightModeChannel { get; }

        /// <summary>
        /// Slot N's flag is bit N-1 of SIMPLE, and likewise of SUPER_SIMPLE for the flags below.
        /// </summary>
        public TrackableProperty<bool> FltMode1Simple { get; }
        public TrackableProperty<bool> FltMode2Simple { get; }
        public TrackableProperty<bool> FltMode3Simple { get; }
        public TrackableProperty<bool> FltMode4Simple { get; }
        public TrackableProperty<bool> FltMode5Simple { get; }
        public TrackableProperty<bool> FltMode6Simple { get; }
        public TrackableProperty<bool> FltMode1SuperSimple { get; }
        public TrackableProperty<bool> FltMode2SuperSimple { get; }
        public TrackableProperty<bool> FltMode3SuperSimple { get; }
        public TrackableProperty<bool> FltMode4SuperSimple { get; }
        public TrackableProperty<bool> FltMode5SuperSimple { get; }
        public TrackableProperty<bool> FltMode6SuperSimple { get; }

        public FlightModesCardViewModel(MainViewModel mainViewModel) : base(mainViewModel)
        {
            // Copied so that later rebuilds can add extra names without touching the main view
            // model's list.
            _availableFlightModes = new List<string>(mainViewModel.AvailableFlightModes);

            // STABILIZE is the placeholder until parameters load, and also what
            // GetFlightModeParamName returns for a missing parameter.
            FltMode1 = RegisterTrackable("STABILIZE");
            FltMode2 = RegisterTrackable("STABILIZE");
            FltMode3 = RegisterTrackable("STABILIZE");
            FltMode4 = RegisterTrackable("STABILIZE");
            FltMode5 = RegisterTrackable("STABILIZE");
            FltMode6 = RegisterTrackable("STABILIZE");
            // Default 5 matches the fallback used when FLTMODE_CH is missing.
            FlightModeChannel = RegisterTrackable(5);

            FltMode1Simple = RegisterTrackable(false);
            FltMode2Simple = RegisterTrackable(false);
            FltMode3Simple = RegisterTrackable(false);
            FltMode4Simple = RegisterTrackable(false);
            FltMode5Simple = RegisterTrackable(false);
            FltMode6Simple = RegisterTrackable(false);
            FltMode1SuperSimple = RegisterTrackable(false);
            FltMode2SuperSimple = RegisterTrackable(false);
            FltMode3SuperSimple = RegisterTrackable(false);
            FltMode4SuperSimple = RegisterTrackable(false);
            FltMode5SuperSimple = RegisterTrackable(false);
            FltMode6SuperSimple = RegisterTrackable(false);

            // A new channel means a different RcCh value is read, so the PWM, the slot and all six
            // active flags are raised again; this is the same set NotifyFltModeActiveSlotsChanged
            // raises.
            FlightModeChannel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Value")
                {
                    OnPropertyChanged(nameof(FltModeChannelPwm));
                    OnPropertyChanged(nameof(ActiveFlightModeSlot));
                    OnPropertyChanged(nameof(IsFltMode1Active));
                    OnPropertyChanged(nameof(IsFltMode2Active));
                    OnPropertyChanged(nameof(IsFltMode3Active));
                    OnPropertyChanged(nameof(IsFltMode4Active));
                    OnPropertyChanged(nameof(IsFltMode5Active));
                    OnPropertyChanged(nameof(IsFltMode6Active));
                }
            };
        }

        /// <summary>
        /// For the vehicle types listed in the switch, this always returns from the switch, because
        /// casting an undefined number to an enum and calling ToString yields its digits; for
        /// example, 999 on a copter gives "999".
        /// </summary>
        private string GetFlightModeNameFromValue(int value)
        {
            byte vType = MainViewModel.MavLinkService.VehicleType;
            // A GENERIC vehicle type is read with copter modes.
            if (vType == (byte)MAVLink.MAV_TYPE.GENERIC) vType = (byte)MAVLink.MAV_TYPE.QUADROTOR; // Default to copter

            try
            {
                switch (vType)
                {
                    case (byte)MAVLink.MAV_TYPE.QUADROTOR:
                    case (byte)MAVLink.MAV_TYPE.HEXAROTOR:
                    case (byte)MAVLink.MAV_TYPE.OCTOROTOR:
                    case (byte)MAVLink.MAV_TYPE.TRICOPTER:
                    case (byte)MAVLink.MAV_TYPE.HELICOPTER:
                    case (byte)MAVLink.MAV_TYPE.COAXIAL:
                        return ((MAVLink.COPTER_MODE)value).ToString();
                    case (byte)MAVLink.MAV_TYPE.FIXED_WING:
                        return ((MAVLink.PLANE_MODE)value).ToString();
                    case (byte)MAVLink.MAV_TYPE.GROUND_ROVER:
                        return ((MAVLink.ROVER_MODE)value).ToString();
                    case (byte)MAVLink.MAV_TYPE.SUBMARINE:
                        return ((MAVLink.SUB_MODE)value).ToString();
                }
            }
            catch { }

            // Reached only for vehicle types the switch does not list; the enums are tried in
            // copter, plane, rover, sub order, so a number defined in several enums takes the
            // copter name.
            try
            {
                if (Enum.IsDefined(typeof(MAVLink.COPTER_MODE), value)) return ((MAVLink.COPTER_MODE)value).ToString();
                if (Enum.IsDefined(typeof(MAVLink.PLANE_MODE), value)) return ((MAVLink.PLANE_MODE)value).ToString();
                if (Enum.IsDefined(typeof(MAVLink.ROVER_MODE), value)) return ((MAVLink.ROVER_MODE)value).ToString();
                if (Enum.IsDefined(typeof(MAVLink.SUB_MODE), value)) return ((MAVLink.SUB_MODE)value).ToString();
            }
            catch { }

            // No enum defines the number, so the digits themselves become the displayed name.
            return value.ToString();
        }

        /// <summary>
        /// Inverse of GetFlightModeNameFromValue: returns false, with value 0, for null or blank
        /// names and for text that no enum and no integer parse accepts.
        /// </summary>
        private bool TryGetFlightModeValueFromName(string name, out int value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(name)) return false;

            byte vType = MainViewModel.MavLinkService.VehicleType;
            if (vType == (byte)MAVLink.MAV_TYPE.GENERIC) vType = (byte)MAVLink.MAV_TYPE.QUADROTOR; // Default to copter

            // Trimmed and upper-cased, although each TryParse below also ignores case.
            string normalized = name.Trim().ToUpperInvariant();
            try
            {
                switch (vType)
                {
                    case (byte)MAVLink.MAV_TYPE.QUADROTOR:
                    case (byte)MAVLink.MAV_TYPE.HEXAROTOR:
                    case (byte)MAVLink.MAV_TYPE.OCTOROTOR:
                    case (byte)MAVLink.MAV_TYPE.TRICOPTER:
                    case (byte)MAVLink.MAV_TYPE.HELICOPTER:
                    case (byte)MAVLink.MAV_TYPE.COAXIAL:
                        if (Enum.TryParse<MAVLink.COPTER_MODE>(normalized, true, out var cm)) { value = (int)cm; return true; }
                        break;
                    case (byte)MAVLink.MAV_TYPE.FIXED_WING:
                        if (Enum.TryParse<MAVLink.PLANE_MODE>(normalized, true, out var pm)) { value = (int)pm; return true; }
                        break;
                    case (byte)MAVLink.MAV_TYPE.GROUND_ROVER:
                        if (Enum.TryParse<MAVLink.ROVER_MODE>(normalized, true, out var rm)) { value = (int)rm; return true; }
                        break;
                    case (byte)MAVLink.MAV_TYPE.SUBMARINE:
                        if (Enum.TryParse<MAVLink.SUB_MODE>(normalized, true, out var sm)) { value = (int)sm; return true; }
                        break;
                }
            }
            catch { }

            // Reached when the vehicle's own enum has no such name or the vehicle type is
            // unlisted, so a name from another vehicle's enum still resolves to that enum's
            // number.
            try
            {
                if (Enum.TryParse<MAVLink.COPTER_MODE>(normalized, true, out var cm)) { value = (int)cm; return true; }
                if (Enum.TryParse<MAVLink.PLANE_MODE>(normalized, true, out var pm)) { value = (int)pm; return true; }
                if (Enum.TryParse<MAVLink.ROVER_MODE>(normalized, true, out var rm)) { value = (int)rm; return true; }
                if (Enum.TryParse<MAVLink.SUB_MODE>(normalized, true, out var sm)) { value = (int)sm; return true; }
            }
            catch { }

            // Plain digits such as "12" give 12, so a slot showing a raw number can be written
            // back.
            if (int.TryParse(normalized, out int numeric))
            {
                value = numeric;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Takes a parameter name and returns a mode name; the float value is truncated, so 3.0
        /// becomes mode 3.
        /// </summary>
        private string GetFlightModeParamName(string paramName)
        {
            if (MainViewModel.Parameters.TryGetValue(paramName, out float val))
                return GetFlightModeNameFromValue((int)val);
            return "STABILIZE";
        }

        public override string Title => "Flight Modes";
        public override string Description => "Configure transmitter switch positions and map flight modes.";
        public override string Icon => "✈\uFE0F";

        public List<string> AvailableFlightModes => _availableFlightModes;

        /// <summary>
        /// Starts from the main list and appends current slot values it lacks, such as "999", in
        /// slot order, skipping empty values and duplicates, so every selector's value is an item
        /// in the list.
        /// </summary>
        private void RebuildAvailableFlightModes(params string[] currentModes)
        {
            var next = new List<string>(MainViewModel.AvailableFlightModes);
            foreach (var m in currentModes)
            {
                if (!string.IsNullOrEmpty(m) && !next.Contains(m)) next.Add(m);
            }
            _availableFlightModes = next;
            OnPropertyChanged(nameof(AvailableFlightModes));
        }

        /// <summary>
        /// Matches the sixteen arms of FltModeChannelPwm.
        /// </summary>
        public List<int> AvailableChannels { get; } = new List<int>
        {
            1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16
        };

        public bool IsFlightModesReady => MainViewModel.IsFlightModesReady;

        /// <summary>
        /// Slot N sets bit N-1; for example, slots 1 and 3 checked give 1 + 4 = 5, and all six give
        /// 63.
        /// </summary>
        private int GetUiSimpleBitmask()
        {
            int v = 0;
            if (FltMode1Simple.Value) v |= 1 << 0;
            if (FltMode2Simple.Value) v |= 1 << 1;
            if (FltMode3Simple.Value) v |= 1 << 2;
            if (FltMode4Simple.Value) v |= 1 << 3;
            if (FltMode5Simple.Value) v |= 1 << 4;
            if (FltMode6Simple.Value) v |= 1 << 5;
            return v;
        }

        private int GetUiSuperSimpleBitmask()
        {
            int v = 0;
            if (FltMode1SuperSimple.Value) v |= 1 << 0;
            if (FltMode2SuperSimple.Value) v |= 1 << 1;
            if (FltMode3SuperSimple.Value) v |= 1 << 2;
            if (FltMode4SuperSimple.Value) v |= 1 << 3;
            if (FltMode5SuperSimple.Value) v |= 1 << 4;
            if (FltMode6SuperSimple.Value) v |= 1 << 5;
            return v;
        }

        /// <summary>
        /// Both connection and unsaved edits are required.
        /// </summary>
        public bool CanSaveFlightModes => MainViewModel.IsConnected && IsCardDirty;

        /// <summary>
        /// Keeps CanSaveFlightModes in step with IsCardDirty, since the former is computed from it.
        /// </summary>
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.PropertyName == nameof(IsCardDirty))
            {
                OnPropertyChanged(nameof(CanSaveFlightModes));
            }
        }

        /// <summary>
        /// Reads the live RC value of the chosen channel; a channel outside 1 to 16 yields 0.
        /// </summary>
        public ushort FltModeChannelPwm => FlightModeChannel.Value switch
        {
            1 => MainViewModel.RcCh1,
            2 => MainViewModel.RcCh2,
            3 => MainViewModel.RcCh3,
            4 => MainViewModel.RcCh4,
            5 => MainViewModel.RcCh5,
            6 => MainViewModel.RcCh6,
            7 => MainViewModel.RcCh7,
            8 => MainViewModel.RcCh8,
            9 => MainViewModel.RcCh9,
            10 => MainViewModel.RcCh10,
            11 => MainViewModel.RcCh11,
            12 => MainViewModel.RcCh12,
            13 => MainViewModel.RcCh13,
            14 => MainViewModel.RcCh14,
            15 => MainViewModel.RcCh15,
            16 => MainViewModel.RcCh16,
            _ => 0
        };

        /// <summary>
        /// PWM bands are: below 800 none, up to 1230 slot 1, to 1360 slot 2, to 1490 slot 3, to
        /// 1620 slot 4, to 1749 slot 5, else slot 6. For example, 1500 gives slot 4, and 0 gives
        /// none.
        /// </summary>
        public int ActiveFlightModeSlot
        {
            get
            {
                ushort pwm = FltModeChannelPwm;
                if (pwm < 800) return 0; // not ready / unknown
                if (pwm <= 1230) return 1;
                if (pwm <= 1360) return 2;
                if (pwm <= 1490) return 3;
                if (pwm <= 1620) return 4;
                if (pwm <= 1749) return 5;
                return 6;
            }
        }

        /// <summary>
        /// At most one of these six is true at a time.
        /// </summary>
        public bool IsFltMode1Active => ActiveFlightModeSlot == 1;
        public bool IsFltMode2Active => ActiveFlightModeSlot == 2;
        public bool IsFltMode3Active => ActiveFlightModeSlot == 3;
        public bool IsFltMode4Active => ActiveFlightModeSlot == 4;
        public bool IsFltMode5Active => ActiveFlightModeSlot == 5;
        public bool IsFltMode6Active => ActiveFlightModeSlot == 6;

        /// <summary>
        /// Reads parameters on the calling thread, then applies them on the UI thread at Background
        /// priority. The list is rebuilt before the Resets so each loaded name is already an item.
        /// CommitTrackables runs only after every Reset has been applied.
        /// </summary>
        public void NotifyFlightModesAndCompassChanged()
        {
            string flightMode1 = GetFlightModeParamName("FLTMODE1");
            string flightMode2 = GetFlightModeParamName("FLTMODE2");
            string flightMode3 = GetFlightModeParamName("FLTMODE3");
            string flightMode4 = GetFlightModeParamName("FLTMODE4");
            string flightMode5 = GetFlightModeParamName("FLTMODE5");
            string flightMode6 = GetFlightModeParamName("FLTMODE6");

            // A missing FLTMODE_CH falls back to channel 5.
            int flightModeChannel = MainViewModel.Parameters.TryGetValue("FLTMODE_CH", out float flVal) ? (int)flVal : 5;

            // The masks are stored as floats and truncated; a missing mask gives 0, clearing all
            // six flags, and bits above bit 5 are ignored.
            int simpleMask = (int)(MainViewModel.Parameters.TryGetValue("SIMPLE", out float sVal) ? sVal : 0f);
            int superSimpleMask = (int)(MainViewModel.Parameters.TryGetValue("SUPER_SIMPLE", out float ssVal) ? ssVal : 0f);

            Avalonia.Threading.Dispatcher.UIThread.Post(() => {
                RebuildAvailableFlightModes(flightMode1, flightMode2, flightMode3, flightMode4, flightMode5, flightMode6);

                FltMode1.Reset(flightMode1);
                FltMode2.Reset(flightMode2);
                FltMode3.Reset(flightMode3);
                FltMode4.Reset(flightMode4);
                FltMode5.Reset(flightMode5);
                FltMode6.Reset(flightMode6);
                FlightModeChannel.Reset(flightModeChannel);

                FltMode1Simple.Reset((simpleMask & (1 << 0)) != 0);
                FltMode2Simple.Reset((simpleMask & (1 << 1)) != 0);
                FltMode3Simple.Reset((simpleMask & (1 << 2)) != 0);
                FltMode4Simple.Reset((simpleMask & (1 << 3)) != 0);
                FltMode5Simple.Reset((simpleMask & (1 << 4)) != 0);
                FltMode6Simple.Reset((simpleMask & (1 << 5)) != 0);

                FltMode1SuperSimple.Reset((superSimpleMask & (1 << 0)) != 0);
                FltMode2SuperSimple.Reset((superSimpleMask & (1 << 1)) != 0);
                FltMode3SuperSimple.Reset((superSimpleMask & (1 << 2)) != 0);
                FltMode4SuperSimple.Reset((superSimpleMask & (1 << 3)) != 0);
                FltMode5SuperSimple.Reset((superSimpleMask & (1 << 4)) != 0);
                FltMode6SuperSimple.Reset((superSimpleMask & (1 << 5)) != 0);

                // Raised explicitly because the Resets and the commit change what
                // CanSaveFlightModes reads.
                OnPropertyChanged(nameof(CanSaveFlightModes));
                OnPropertyChanged(nameof(IsFlightModesReady));
                CommitTrackables();
            }, Avalonia.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Raises on the caller's thread without dispatching, for use when RC values change while
        /// the channel stays the same.
        /// </summary>
        public void NotifyFltModeActiveSlotsChanged()
        {
            OnPropertyChanged(nameof(FltModeChannelPwm));
            OnPropertyChanged(nameof(ActiveFlightModeSlot));
            OnPropertyChanged(nameof(IsFltMode1Active));
            OnPropertyChanged(nameof(IsFltMode2Active));
            OnPropertyChanged(nameof(IsFltMode3Active));
            OnPropertyChanged(nameof(IsFltMode4Active));
            OnPropertyChanged(nameof(IsFltMode5Active));
            OnPropertyChanged(nameof(IsFltMode6Active));
        }

        /// <summary>
        /// Rebuilds from the current slot values, not from parameters, so unsaved selections stay
        /// in the list.
        /// </summary>
        public void NotifyPropertiesChanged()
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                RebuildAvailableFlightModes(FltMode1.Value, FltMode2.Value, FltMode3.Value, FltMode4.Value, FltMode5.Value, FltMode6.Value);
                OnPropertyChanged(nameof(IsConnected));
                OnPropertyChanged(nameof(IsFlightModesReady));
            });
        }

        /// <summary>
        /// A parameter sync runs the same full reload as a successful save.
        /// </summary>
        protected override void OnSyncFromParameters()
        {
            NotifyFlightModesAndCompassChanged();
        }

        /// <summary>
        /// The command generated from this method is exposed as WriteFlightModesCommand.
        /// </summary>
        [RelayCommand]
        private async Task WriteFlightModesAsync()
        {
            // Without a connection, only the status text changes and nothing is written.
            if (!MainViewModel.IsConnected)
            {
                FlightModesSaveStatusText = "연결되어 있지 않습니다.";
                return;
            }

            // FLTMODE_CH comes first and is always written, converted from int to float.
            var paramsToWrite = new List<(string Name, float Value)>
            {
                ("FLTMODE_CH", FlightModeChannel.Value)
            };

            // Counts slots whose name cannot be converted; those parameters are left out, so the
            // vehicle keeps its value and the slot stays uncommitted.
            int skipped = 0;
            void AddMode(string paramName, string? modeName)
            {
                // A null name reaches the blank check inside TryGetFlightModeValueFromName and is
                // counted as skipped.
                if (TryGetFlightModeValueFromName(modeName!, out int v))
                    paramsToWrite.Add((paramName, v));
                else
                    skipped++;
            }

            AddMode("FLTMODE1", FltMode1.Value);
            AddMode("FLTMODE2", FltMode2.Value);
            AddMode("FLTMODE3", FltMode3.Value);
            AddMode("FLTMODE4", FltMode4.Value);
            AddMode("FLTMODE5", FltMode5.Value);
            AddMode("FLTMODE6", FltMode6.Value);

            // Both masks are always written, even if no flag changed.
            paramsToWrite.Add(("SIMPLE", GetUiSimpleBitmask()));
            paramsToWrite.Add(("SUPER_SIMPLE", GetUiSuperSimpleBitmask()));

            FlightModesSaveStatusText = "저장 중...";

            // All six flags of a kind share one parameter, so one success commits all six; lookup
            // ignores case, like the failure set.
            var commits = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase)
            {
                ["FLTMODE_CH"] = FlightModeChannel.Commit,
                ["FLTMODE1"] = FltMode1.Commit,
                ["FLTMODE2"] = FltMode2.Commit,
                ["FLTMODE3"] = FltMode3.Commit,
                ["FLTMODE4"] = FltMode4.Commit,
                ["FLTMODE5"] = FltMode5.Commit,
                ["FLTMODE6"] = FltMode6.Commit,
                ["SIMPLE"] = () => { FltMode1Simple.Commit(); FltMode2Simple.Commit(); FltMode3Simple.Commit(); FltMode4Simple.Commit(); FltMode5Simple.Commit(); FltMode6Simple.Commit(); },
                ["SUPER_SIMPLE"] = () => { FltMode1SuperSimple.Commit(); FltMode2SuperSimple.Commit(); FltMode3SuperSimple.Commit(); FltMode4SuperSimple.Commit(); FltMode5SuperSimple.Commit(); FltMode6SuperSimple.Commit(); }
            };

            // Whatever is returned is treated as the names that did not write successfully.
            var failed = await MainViewModel.WriteParametersVerifiedAsync(paramsToWrite);

            var failedSet = new HashSet<string>(failed, StringComparer.OrdinalIgnoreCase);
            // Only parameters that were sent and not reported as failed are committed; failed ones
            // stay edited, so a retry sends them again.
            foreach (var (name, _) in paramsToWrite)
            {
                if (!failedSet.Contains(name) && commits.TryGetValue(name, out var commitFn)) commitFn();
            }

            OnPropertyChanged(nameof(IsCardDirty));
            OnPropertyChanged(nameof(CanSaveFlightModes));

            // Total counts parameters sent, not slots; with one slot skipped, that is 1 channel, 5
            // modes and 2 masks, giving 8.
            int total = paramsToWrite.Count;
            if (failed.Count == 0)
            {
                // After full success, the values are reloaded from Parameters; the message also
                // reports any skipped slots.
                NotifyFlightModesAndCompassChanged();
                FlightModesSaveStatusText = skipped > 0
                    ? $"{total}개 저장 완료. 다만 인식할 수 없는 비행 모드 {skipped}개는 기체 값을 그대로 두었습니다. 모드를 다시 선택한 뒤 저장하세요."
                    : $"비행 모드 설정 {total}개를 저장했습니다.";
            }
            else
            {
                // Lists each failed name with the vehicle's current value when Parameters holds
                // one, formatted to at most three decimals; no reload happens, so the edits remain
                // for another attempt.
                FlightModesSaveStatusText = $"저장 {total - failed.Count}개 / 실패 {failed.Count}개: {string.Join(", ", failed.Select(name => MainViewModel.Parameters.TryGetValue(name, out var v) ? $"{name}(기체 값 {v:0.###})" : name))}. 해당 항목은 수정된 상태로 남아 있으니 다시 시도해 주세요.";
            }
        }
    }
}
