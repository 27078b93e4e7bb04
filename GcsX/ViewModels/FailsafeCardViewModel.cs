/*
 * Holds editable copies of the vehicle's failsafe parameters as trackable properties, loads them
 * from the main view model's parameter dictionary, and writes them back. Syncing resets every
 * trackable from `Parameters`, falling back to a default when a name is missing, then posts a
 * background UI-thread step that commits the result as the saved baseline. User edits make the
 * card dirty, which, while connected, enables saving. Saving sends all thirteen values through a
 * verified write, commits only those that succeeded and reports the outcome in a status text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Utils;
using Avalonia.Threading;

namespace GcsX.ViewModels
{
    /// <summary>
    /// Pairs an integer value with a display label; `ToString` returns the label, so a control that
    /// renders the item as text shows the label.
    /// </summary>
    public sealed class EscTypeOption
    {
        public EscTypeOption(int value, string label)
        {
            Value = value;
            Label = label;
        }

        public int Value { get; }
        public string Label { get; }

        public override string ToString() => Label;
    }

    public partial class FailsafeCardViewModel : CardViewModelBase
    {
        /// <summary>
        /// Forwards to the main view model and has no notification of its own; it is raised from
        /// the sync step and from `NotifyPropertiesChanged`.
        /// </summary>
        public bool IsFailsafeReady => MainViewModel.IsFailsafeReady;

        /// <summary>
        /// Labels are listed in numeric order, so a label's index is the integer held by
        /// `FsBattFsLowAct`; for example, index 2 is "RTL".
        /// </summary>
        public List<string> BattFsLowActOptions { get; } = new() {
            "None", "Land", "RTL", "SmartRTL or RTL", "SmartRTL or Land", "Terminate"
        };

        public List<string> BattFsCrtActOptions { get; } = new() {
            "None", "Land", "RTL", "SmartRTL or RTL", "SmartRTL or Land", "Terminate"
        };

        /// <summary>
        /// In this numbering, "Enabled always Land" is value 3, whereas the same label is value 5
        /// in `FsGcsEnableOptions`.
        /// </summary>
        public List<string> FsThrEnableOptions { get; } = new() {
            "Disabled", "Enabled always RTL", "Enabled Continue with Mission in Auto", "Enabled always Land", "Enabled always SmartRTL or RTL", "Enabled always SmartRTL or Land"
        };

        /// <summary>
        /// The index is the FS_GCS_ENABLE value, whose numbering differs from FS_THR_ENABLE's.
        /// </summary>
        public List<string> FsGcsEnableOptions { get; } = new() {
            "Disabled", "Enabled always RTL", "Enabled Continue with Mission in Auto", "Enabled always SmartRTL or RTL", "Enabled always SmartRTL or Land", "Enabled always Land", "Enabled Auto DO_LAND_START or RTL", "Enabled always Brake or Land"
        };

        /// <summary>
        /// Index 1 ("Land") matches the default of 1 that `FsEkfAction` uses in the constructor and
        /// in the sync fallback.
        /// </summary>
        public List<string> FsEkfActionOptions { get; } = new() {
            "None", "Land", "AltHold", "Land even in Stabilize"
        };

        public List<string> FsCrashCheckOptions { get; } = new() {
            "Disabled", "Enabled"
        };

        // Battery Failsafe
        public TrackableProperty<float> FsBattLowVolt { get; }
        public TrackableProperty<float> FsBattLowMah { get; }
        public TrackableProperty<float> FsBattLowTimer { get; }
        /// <summary>
        /// The integer trackables hold option indices; when saving, they are widened to float
        /// alongside the float parameters.
        /// </summary>
        public TrackableProperty<int> FsBattFsLowAct { get; }
        public TrackableProperty<float> FsBattCrtVolt { get; }
        public TrackableProperty<float> FsBattCrtMah { get; }
        public TrackableProperty<int> FsBattFsCrtAct { get; }

        // Throttle & GCS Failsafe
        public TrackableProperty<int> FsThrEnable { get; }
        public TrackableProperty<float> FsThrValue { get; }
        public TrackableProperty<int> FsGcsEnable { get; }

        // EKF & Crash Failsafe
        public TrackableProperty<int> FsEkfAction { get; }
        public TrackableProperty<float> FsEkfThresh { get; }
        public TrackableProperty<int> FsCrashCheck { get; }

        public override string Title => "Failsafe";
        public override string Description => "Configure safety triggers, parameters, and RTL options.";
        public override string Icon => "🛡️";

        /// <summary>
        /// The toolkit generates a public `FailsafeSaveStatusText` property from this field, with
        /// change notification.
        /// </summary>
        [ObservableProperty]
        private string _failsafeSaveStatusText = "";

        /// <summary>
        /// These initial values are the same as the fallbacks in `SyncFailsafeUiFromParameters`
        /// (for example, 10.5 for `BATT_LOW_VOLT` and 975 for `FS_THR_VALUE`); change both places
        /// together.
        /// </summary>
        public FailsafeCardViewModel(MainViewModel mainViewModel) : base(mainViewModel)
        {
            // Battery
            FsBattLowVolt = RegisterTrackable(10.5f);
            FsBattLowMah = RegisterTrackable(0f);
            FsBattLowTimer = RegisterTrackable(10f);
            FsBattFsLowAct = RegisterTrackable(0);
            FsBattCrtVolt = RegisterTrackable(0f);
            FsBattCrtMah = RegisterTrackable(0f);
            FsBattFsCrtAct = RegisterTrackable(0);

            // Throttle & GCS
            FsThrEnable = RegisterTrackable(0);
            FsThrValue = RegisterTrackable(975f);
            FsGcsEnable = RegisterTrackable(0);

            // EKF, Crash
            FsEkfAction = RegisterTrackable(1);
            FsEkfThresh = RegisterTrackable(0.8f);
            FsCrashCheck = RegisterTrackable(1);
        }

        /// <summary>
        /// Requires a live connection and unsaved edits; it is re-raised whenever `IsCardDirty` is
        /// notified, through the override below.
        /// </summary>
        public bool CanSaveFailsafe => MainViewModel.IsConnected && IsCardDirty;

        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.PropertyName == nameof(IsCardDirty))
            {
                OnPropertyChanged(nameof(CanSaveFailsafe));
            }
        }

        public void SyncFailsafeUiFromParameters()
        {
            // Returns the vehicle's value, or the given default when the name is absent; integer
            // parameters are then cast with `(int)`, which truncates, so 2.0 becomes 2.
            float droneVal(string p, float def) => MainViewModel.Parameters.TryGetValue(p, out float v) ? v : def;

            FsBattLowVolt.Reset(droneVal("BATT_LOW_VOLT", 10.5f));
            FsBattLowMah.Reset(droneVal("BATT_LOW_MAH", 0f));
            FsBattLowTimer.Reset(droneVal("BATT_LOW_TIMER", 10f));
            FsBattFsLowAct.Reset((int)droneVal("BATT_FS_LOW_ACT", 0));

            FsBattCrtVolt.Reset(droneVal("BATT_CRT_VOLT", 0f));
            FsBattCrtMah.Reset(droneVal("BATT_CRT_MAH", 0f));
            FsBattFsCrtAct.Reset((int)droneVal("BATT_FS_CRT_ACT", 0));

            FsThrEnable.Reset((int)droneVal("FS_THR_ENABLE", 0));
            FsThrValue.Reset(droneVal("FS_THR_VALUE", 975f));
            FsGcsEnable.Reset((int)droneVal("FS_GCS_ENABLE", 0));

            FsEkfAction.Reset((int)droneVal("FS_EKF_ACTION", 1));
            FsEkfThresh.Reset(droneVal("FS_EKF_THRESH", 0.8f));
            FsCrashCheck.Reset((int)droneVal("FS_CRASH_CHECK", 1));

            // Background priority runs this after work already queued at higher priority, so the
            // baseline that `CommitTrackables` records includes whatever the UI has applied from
            // the resets by then.
            Dispatcher.UIThread.Post(() =>
            {
                OnPropertyChanged(nameof(CanSaveFailsafe));
                OnPropertyChanged(nameof(IsFailsafeReady));
                CommitTrackables();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// The toolkit generates `WriteFailsafeCommand` from this method.
        /// </summary>
        [RelayCommand]
        private async Task WriteFailsafeAsync()
        {
            // When disconnected, only the status text changes; nothing is written and the dirty
            // state is left as it is.
            if (!MainViewModel.IsConnected)
            {
                FailsafeSaveStatusText = "연결되어 있지 않습니다.";
                return;
            }

            // The order of this list fixes the write order and the order of the commit loop below.
            var paramsToWrite = new List<(string, float)>
            {
                ("BATT_LOW_VOLT", FsBattLowVolt.Value),
                ("BATT_LOW_MAH", FsBattLowMah.Value),
                ("BATT_LOW_TIMER", FsBattLowTimer.Value),
                ("BATT_FS_LOW_ACT", FsBattFsLowAct.Value),
                ("BATT_CRT_VOLT", FsBattCrtVolt.Value),
                ("BATT_CRT_MAH", FsBattCrtMah.Value),
                ("BATT_FS_CRT_ACT", FsBattFsCrtAct.Value),
                ("FS_THR_ENABLE", FsThrEnable.Value),
                ("FS_THR_VALUE", FsThrValue.Value),
                ("FS_GCS_ENABLE", FsGcsEnable.Value),
                ("FS_EKF_ACTION", FsEkfAction.Value),
                ("FS_EKF_THRESH", FsEkfThresh.Value),
                ("FS_CRASH_CHECK", FsCrashCheck.Value)
            };

            FailsafeSaveStatusText = "저장 중...";

            // The keys are case-insensitive, so failed names returned in a different case still
            // match their `Commit` action.
            var commits = new Dictionary<string, System.Action>(System.StringComparer.OrdinalIgnoreCase)
            {
                { "BATT_LOW_VOLT", FsBattLowVolt.Commit },
                { "BATT_LOW_MAH", FsBattLowMah.Commit },
                { "BATT_LOW_TIMER", FsBattLowTimer.Commit },
                { "BATT_FS_LOW_ACT", FsBattFsLowAct.Commit },
                { "BATT_CRT_VOLT", FsBattCrtVolt.Commit },
                { "BATT_CRT_MAH", FsBattCrtMah.Commit },
                { "BATT_FS_CRT_ACT", FsBattFsCrtAct.Commit },
                { "FS_THR_ENABLE", FsThrEnable.Commit },
                { "FS_THR_VALUE", FsThrValue.Commit },
                { "FS_GCS_ENABLE", FsGcsEnable.Commit },
                { "FS_EKF_ACTION", FsEkfAction.Commit },
                { "FS_EKF_THRESH", FsEkfThresh.Commit },
                { "FS_CRASH_CHECK", FsCrashCheck.Commit }
            };

            // Returns the names whose written value could not be verified; an empty result means
            // every parameter was accepted.
            var failedNames = await MainViewModel.WriteParametersVerifiedAsync(paramsToWrite);

            var failedSet = new HashSet<string>(failedNames, System.StringComparer.OrdinalIgnoreCase);
            // Commits only parameters that succeeded; failed ones keep their edited, uncommitted
            // value, so the card stays dirty and can be saved again. For example, if only
            // `FS_THR_VALUE` fails, twelve are committed and `CanSaveFailsafe` stays true.
            foreach (var (name, _) in paramsToWrite)
            {
                if (!failedSet.Contains(name) && commits.TryGetValue(name, out var commit))
                {
                    commit();
                }
            }

            // Raising `IsCardDirty` also triggers the `OnPropertyChanged` override, which
            // refreshes `CanSaveFailsafe`.
            OnPropertyChanged(nameof(IsCardDirty));
            OnPropertyChanged(nameof(CanSaveFailsafe));

            if (failedNames.Count == 0)
            {
                // On full success, the card reloads from `Parameters`, so it displays the values
                // held there and commits them again on the UI thread.
                SyncFailsafeUiFromParameters();
                FailsafeSaveStatusText = $"Failsafe 설정 {paramsToWrite.Count}개를 저장했습니다.";
            }
            else
            {
                // Each failed name is followed by the vehicle's current value, formatted with up
                // to three decimals, when `Parameters` has one; with 13 written and 1 failed, the
                // counts shown are 12 saved and 1 failed.
                var failedSummary = string.Join(", ", failedNames.Select(name =>
                    MainViewModel.Parameters.TryGetValue(name, out var actual)
                        ? $"{name}(기체 값 {actual:0.###})"
                        : name));
                FailsafeSaveStatusText = $"저장 {paramsToWrite.Count - failedNames.Count}개 / 실패 {failedNames.Count}개: {failedSummary}. 해당 항목은 수정된 상태로 남아 있으니 다시 시도해 주세요.";
            }
        }

        /// <summary>
        /// Raises notifications so bindings re-read the connection state and `IsFailsafeReady`.
        /// </summary>
        public void NotifyPropertiesChanged()
        {
            OnPropertyChanged("IsConnected");
            OnPropertyChanged(nameof(IsFailsafeReady));
        }

        /// <summary>
        /// The base class's sync hook delegates to the full reload.
        /// </summary>
        protected override void OnSyncFromParameters()
        {
            SyncFailsafeUiFromParameters();
        }
    }
}
