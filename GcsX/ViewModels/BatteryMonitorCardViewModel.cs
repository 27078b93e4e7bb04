/*
 * Backs a settings card that edits two batteries' monitor parameters on the connected vehicle,
 * applies sensor and board presets, and recalculates the voltage multiplier and amps-per-volt from
 * a user-measured reference reading. Each parameter lives in a trackable registered with the base
 * card. Its property setter updates the trackable and, when connected and not syncing, writes the
 * parameter straight to the vehicle through MainViewModel and commits it. Combo-box index
 * properties turn a selected preset into parameter values. SyncBatteryUiFromParameters works the
 * other way: it loads the vehicle's parameters, then on the UI thread works out which preset
 * indexes match them, with the shared _isSyncing flag keeping that step from writing back or
 * applying presets. Property-change notifications are routed to the per-battery monitor and
 * calibration rows so they refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using Avalonia.Threading;
using GcsX.Utils;
namespace GcsX.ViewModels
{
    /// <summary>
    /// 배터리 모니터 설정, 센서 타입 프리셋, 전압/전류 divider/팩터 자동 튜닝 계산을 전담하는 카드 VM.
    /// </summary>
    public partial class BatteryMonitorCardViewModel : CardViewModelBase
    {
        /// <summary>
        /// Battery 1 parameters, one trackable per vehicle parameter; created in the constructor
        /// with defaults and overwritten by SyncBatteryUiFromParameters.
        /// </summary>
        private readonly Utils.TrackableProperty<int> _battMonitorTrackable;
        private readonly Utils.TrackableProperty<float> _battCapacityTrackable;
        private readonly Utils.TrackableProperty<float> _battVoltMultTrackable;
        private readonly Utils.TrackableProperty<float> _battAmpPerVltTrackable;
        private readonly Utils.TrackableProperty<int> _battVoltPinTrackable;
        private readonly Utils.TrackableProperty<int> _battCurrPinTrackable;

        /// <summary>
        /// Battery 2 counterparts of the fields above, mapped to the BATT2_ parameter names in the
        /// setters below.
        /// </summary>
        private readonly Utils.TrackableProperty<int> _batt2MonitorTrackable;
        private readonly Utils.TrackableProperty<float> _batt2CapacityTrackable;
        private readonly Utils.TrackableProperty<float> _batt2VoltMultTrackable;
        private readonly Utils.TrackableProperty<float> _batt2AmpPerVltTrackable;
        private readonly Utils.TrackableProperty<int> _batt2VoltPinTrackable;
        private readonly Utils.TrackableProperty<int> _batt2CurrPinTrackable;

        /// <summary>
        /// True while parameters are being loaded from the vehicle; the parameter setters then skip
        /// the vehicle write and the sensor index setters skip applying presets. It is set in two
        /// places because the posted UI-thread work runs after the outer method has already cleared
        /// it.
        /// </summary>
        private bool _isSyncing = false;

        [ObservableProperty]
        private bool _mpAlertOnLowBattery;

        /// <summary>
        /// Status line shown on the card; written by ShowSaveSuccess and by the calibration
        /// methods, always together with BatterySaveStatusColor.
        /// </summary>
        [ObservableProperty]
        private string _batterySaveStatusText = "";

        /// <summary>
        /// Hex color for the status text; one value marks success and another marks calibration
        /// errors.
        /// </summary>
        [ObservableProperty]
        private string _batterySaveStatusColor = "#00FFC2";
        public override string Title => "Battery Monitor";
        public override string Description => "Configure battery monitor hardware settings and perform calibration.";
        public override string Icon => "🔋";

        /// <summary>
        /// Read-only access to the same trackable instances that the setters and the sync method
        /// use.
        /// </summary>
        public TrackableProperty<int> BattMonitorTrackable => _battMonitorTrackable;
        public TrackableProperty<float> BattCapacityTrackable => _battCapacityTrackable;
        public TrackableProperty<float> BattVoltMultTrackable => _battVoltMultTrackable;
        public TrackableProperty<float> BattAmpPerVltTrackable => _battAmpPerVltTrackable;
        public TrackableProperty<int> BattVoltPinTrackable => _battVoltPinTrackable;
        public TrackableProperty<int> BattCurrPinTrackable => _battCurrPinTrackable;
        public TrackableProperty<int> Batt2MonitorTrackable => _batt2MonitorTrackable;
        public TrackableProperty<float> Batt2CapacityTrackable => _batt2CapacityTrackable;
        public TrackableProperty<float> Batt2VoltMultTrackable => _batt2VoltMultTrackable;
        public TrackableProperty<float> Batt2AmpPerVltTrackable => _batt2AmpPerVltTrackable;
        public TrackableProperty<int> Batt2VoltPinTrackable => _batt2VoltPinTrackable;
        public TrackableProperty<int> Batt2CurrPinTrackable => _batt2CurrPinTrackable;

        /// <summary>
        /// Starts as a copy of MonitorOptionCatalog; IndexOfMonitorValue may append unknown rows,
        /// and both battery selectors index into this one collection, so a row added for one
        /// battery shows up in both lists.
        /// </summary>
        public ObservableCollection<BatteryMonitorOption> MonitorOptions { get; } = new ObservableCollection<BatteryMonitorOption>(MonitorOptionCatalog);
        /// <summary>
        /// Entry order must match the case numbers in the SensorIndex and Sensor2Index setters and
        /// the preset matching in SyncBatteryUiFromParameters; entry 0 has no preset.
        /// </summary>
        public List<string> SensorOptions { get; } = new List<string>
        {
            "0: Other",
            "1: 3DR Power Module",
            "2: AttoPilot 45A",
            "3: AttoPilot 90A",
            "4: AttoPilot 180A",
            "5: Mauch 200A"
        };

        /// <summary>
        /// Entry order must match the case numbers in HwVerIndex and HwVer2Index and the pin-pair
        /// matching in SyncBatteryUiFromParameters.
        /// </summary>
        public List<string> HwVerOptions { get; } = new List<string>
        {
            "0: CUAV V5/Pixhawk4 or APM1",
            "1: APM2 - 2.5 non 3DR",
            "2: APM2.5+/ZealotF427 - 3DR Power Module",
            "3: PX4",
            "4: The Cube or Pixhawk",
            "5: VR Brain 4.5 - 5",
            "6: VR Micro Brain 5",
            "7: VR Brain 4",
            "8: Cube Orange",
            "9: Durandal/ZealotH743",
            "10: Pixhawk 6C/Pix32 v6"
        };

        /// <summary>
        /// Position in MonitorOptions, not the BATT_MONITOR value itself: with the catalog order,
        /// value 4 sits at index 2.
        /// </summary>
        private int _monitorIndex;
        public int MonitorIndex
        {
            get => _monitorIndex;
            set
            {
                // Only a real change that lands inside the list pushes a value; an out-of-range
                // index such as -1 just stores the index. BattMonitor's own setter decides whether
                // the vehicle is written, so this works unchanged during sync.
                if (SetProperty(ref _monitorIndex, value))
                {
                    if (value >= 0 && value < MonitorOptions.Count)
                    {
                        BattMonitor = MonitorOptions[value].Value;
                    }
                }
            }
        }

        // Utilities
        public const string UnknownMonitorLabel = "알 수 없음 (Unknown)";

        /// <summary>
        /// 주어진 BATT_MONITOR value에 해당하는 옵션 index를 반환 (catalog에 없으면 끝에 unknown 행을 추가해 그 index 반환).
        /// </summary>
        public static int IndexOfMonitorValue(IList<BatteryMonitorOption> options, int value)
        {
            // Linear scan; the first row with the value wins.
            for (int i = 0; i < options.Count; i++)
            {
                if (options[i].Value == value) return i;
            }
            // Appends to the list passed in, so the caller's collection grows. A second call with
            // the same unknown value finds this row and adds no other. Example: with the eight
            // catalog rows, value 21 is added at index 8 and 8 is returned on both calls.
            options.Add(new BatteryMonitorOption(value, UnknownMonitorLabel));
            return options.Count - 1;
        }

        /// <summary>
        /// Instance shortcut that always searches and extends MonitorOptions.
        /// </summary>
        private int IndexOfMonitorValue(int value) => IndexOfMonitorValue(MonitorOptions, value);

        /// <summary>
        /// Index into SensorOptions for battery 1.
        /// </summary>
        private int _sensorIndex;
        public int SensorIndex
        {
            get => _sensorIndex;
            set
            {
                // Presets apply only on a user change; during sync the index is derived from the
                // current values and must not overwrite them.
                if (SetProperty(ref _sensorIndex, value) && !_isSyncing)
                {
                    // Each case sets the voltage multiplier and then amps-per-volt through their
                    // property setters, so when connected each becomes its own immediate parameter
                    // write. Index 0, and any value without a case, changes nothing.
                    switch (value)
                    {
                        case 1: // 3DR Power Module
                            BattVoltMult = 10.1f;
                            BattAmpPerVlt = 17.0f;
                            break;
                        case 2: // AttoPilot 45A
                            BattVoltMult = 15.7f;
                            BattAmpPerVlt = 13.6f;
                            break;
                        case 3: // AttoPilot 90A
                            BattVoltMult = 15.7f;
                            BattAmpPerVlt = 30.0f;
                            break;
                        case 4: // AttoPilot 180A
                            BattVoltMult = 15.7f;
                            BattAmpPerVlt = 54.64f;
                            break;
                        case 5: // Mauch 200A
                            BattVoltMult = 20.0f;
                            BattAmpPerVlt = 50.0f;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Index into HwVerOptions, choosing battery 1's analog pin pair.
        /// </summary>
        private int _hwVerIndex;
        public int HwVerIndex
        {
            get => _hwVerIndex;
            set
            {
                // Unlike SensorIndex this setter has no _isSyncing check; during sync it is only
                // assigned the index whose pins already match, so the pin setters see no change.
                // An index of -1 falls through every case.
                if (SetProperty(ref _hwVerIndex, value))
                {
                    switch (value)
                    {
                        case 0: // CUAV V5/Pixhawk4 or APM1
                            BattVoltPin = 0;
                            BattCurrPin = 1;
                            break;
                        case 1: // APM2 - 2.5 non 3DR
                            BattVoltPin = 1;
                            BattCurrPin = 2;
                            break;
                        case 2: // APM2.5+/ZealotF427 - 3DR Power Module
                            BattVoltPin = 13;
                            BattCurrPin = 12;
                            break;
                        case 3: // PX4
                            BattVoltPin = 100;
                            BattCurrPin = 101;
                            break;
                        case 4: // The Cube or Pixhawk
                            BattVoltPin = 2;
                            BattCurrPin = 3;
                            break;
                        case 5: // VR Brain 4.5 - 5
                            BattVoltPin = 10;
                            BattCurrPin = 11;
                            break;
                        case 6: // VR Micro Brain 5
                            BattVoltPin = 10;
                            // Index 6 is the one board preset that sets the current pin to -1,
                            // matching the constructor default.
                            BattCurrPin = -1;
                            break;
                        case 7: // VR Brain 4
                            BattVoltPin = 6;
                            BattCurrPin = 7;
                            break;
                        case 8: // Cube Orange
                            BattVoltPin = 14;
                            BattCurrPin = 15;
                            break;
                        case 9: // Durandal/ZealotH743
                            BattVoltPin = 16;
                            BattCurrPin = 17;
                            break;
                        case 10: // Pixhawk 6C/Pix32 v6
                            BattVoltPin = 8;
                            BattCurrPin = 4;
                            break;
                    }
                }
            }
        }

        // ==========================================
        // Catalog / SensorTypePresets 하이브리드 프로퍼티
        // ==========================================
        public double BatteryVoltageLive => MainViewModel.BatteryVoltage;
        /// <summary>
        /// Both live values read MainViewModel directly; the constructor's PropertyChanged handler
        /// re-raises their change notifications.
        /// </summary>
        public double BatteryCurrentLive => MainViewModel.BatteryCurrent;

        /// <summary>
        /// Pattern shared by all twelve parameter properties: compare, store in the trackable,
        /// notify, then write to the vehicle only when connected and not syncing.
        /// </summary>
        public int BattMonitor
        {
            get => _battMonitorTrackable.Value;
            set
            {
                // Ints compare exactly; the float properties treat differences up to 0.0001 as no
                // change.
                if (_battMonitorTrackable.Value != value)
                {
                    _battMonitorTrackable.Value = value;
                    OnPropertyChanged(nameof(BattMonitor));
                    // When disconnected the new value stays in the trackable uncommitted instead
                    // of being sent.
                    if (!_isSyncing && MainViewModel.IsConnected)
                    {
                        MainViewModel.SetParameterDirect("BATT_MONITOR", value);
                        // Committing right after the write keeps the just-sent value from leaving
                        // the card dirty.
                        _battMonitorTrackable.Commit();
                        ShowSaveSuccess("BATT_MONITOR");
                    }
                }
            }
        }

        /// <summary>
        /// Writes BATT_CAPACITY; a change also refreshes battery 1's monitor row through
        /// OnPropertyChanged.
        /// </summary>
        public float BattCapacity
        {
            get => _battCapacityTrackable.Value;
            set
            {
                if (Math.Abs(_battCapacityTrackable.Value - value) > 0.0001f)
                {
                    _battCapacityTrackable.Value = value;
                    OnPropertyChanged(nameof(BattCapacity));
                    if (!_isSyncing && MainViewModel.IsConnected)
                    {
                        MainViewModel.SetParameterDirect("BATT_CAPACITY", value);
                        _battCapacityTrackable.Commit();
                        ShowSaveSuccess("BATT_CAPACITY");
                    }
                }
            }
        }

        /// <summary>
        /// Set by the user, by sensor presets and by CalibrateVoltage; each path goes through this
        /// setter and so writes BATT_VOLT_MULT when connected.
        /// </summary>
        public float BattVoltMult
        {
            get => _battVoltMultTrackable.Value;
            set
            {
                if (Math.Abs(_battVoltMultTrackable.Value - value) > 0.0001f)
                {
                    _battVoltMultTrackable.Value = value;
                    OnPropertyChanged(nameof(BattVoltMult));
                    if (!_isSyncing && MainViewModel.IsConnected)
                    {
                        MainViewModel.SetParameterDirect("BATT_VOLT_MULT", value);
                        _battVoltMultTrackable.Commit();
                        ShowSaveSuccess("BATT_VOLT_MULT");
                    }
                }
            }
        }

        /// <summary>
        /// Set by the user, by sensor presets and by CalibrateCurrent, each through this setter.
        /// </summary>
        public float BattAmpPerVlt
        {
            get => _battAmpPerVltTrackable.Value;
            set
            {
                if (Math.Abs(_battAmpPerVltTrackable.Value - value) > 0.0001f)
                {
                    _battAmpPerVltTrackable.Value = value;
                    OnPropertyChanged(nameof(BattAmpPerVlt));
                    if (!_isSyncing && MainViewModel.IsConnected)
                    {
                        MainViewModel.SetParameterDirect("BATT_AMP_PERVLT", value);
                        _battAmpPerVltTrackable.Commit();
                        ShowSaveSuccess("BATT_AMP_PERVLT");
                    }
                }
            }
        }

        /// <summary>
        /// Set by the user or by the HwVerIndex presets.
        /// </summary>
        public int BattVoltPin
        {
            get => _battVoltPinTrackable.Value;
            set
            {
                if (_battVoltPinTrackable.Value != value)
                {
                    _battVoltPinTrackable.Value = value;
                    OnPropertyChanged(nameof(BattVoltPin));
                    if (!_isSyncing && MainViewModel.IsConnected)
                    {
                        MainViewModel.SetParameterDirect("BATT_VOLT_PIN", value);
                        _battVoltPinTrackable.Commit();
                        ShowSaveSuccess("BATT_VOLT_PIN");
                    }
                }
            }
        }

        /// <summary>
        /// A value of -1 comes from the constructor default, the missing-parameter fallback in
        /// sync, or the index 6 board preset.
        /// </summary>
        public int BattCurrPin
        {
            get => _battCurrPinTrackable.Value;
            set
            {
                if (_battCurrPinTrackable.Value != value)
                {
                    _battCurrPinTrackable.Value = value;
                    OnPropertyChanged(nameof(BattCurrPin));
                    if (!_isSyncing && MainViewModel.IsConnected)
                    {
                        MainViewModel.SetParameterDirect("BATT_CURR_PIN", value);
                        _battCurrPinTrackable.Commit();
                        ShowSaveSuccess("BATT_CURR_PIN");
                    }
                }
            }
        }

        /// <summary>
        /// User-entered reference voltage for battery 1; zero means empty, and CalibrateVoltage
        /// shows no message while it is 0.01 or less.
        /// </summary>
        [ObservableProperty]
        private double _measuredBatteryVoltage;

        /// <summary>
        /// User-entered reference current for battery 1, read by CalibrateCurrent.
        /// </summary>
        [ObservableProperty]
        private double _measuredCurrent;

        // 배터리2 Live Getter
        public double Battery2VoltageLive => MainViewModel.BatteryVoltage2;
        /// <summary>
        /// Notified from the constructor handler when BatteryVoltage2 or BatteryCurrent2 change.
        /// </summary>
        public double Battery2CurrentLive => MainViewModel.BatteryCurrent2;

        // 배터리2 하이브리드 프로퍼티
        public int Batt2Monitor
        {
            // Same write-through pattern as BattMonitor, targeting BATT2_MONITOR.
            get => _batt2MonitorTrackable.Value;
            set
            {
                if (_batt2MonitorTrackable.Value != value)
                {
                    _batt2MonitorTrackable.Value = value;
                    OnPropertyChanged(nameof(Batt2Monitor));
                    if (!_isSyncing && MainViewModel.IsConnected)
                    {
                        MainViewModel.SetParameterDirect("BATT2_MONITOR", value);
                        _batt2MonitorTrackable.Commit();
                        ShowSaveSuccess("BATT2_MONITOR");
                    }
                }
            }
        }

        public float Batt2Capacity
        {
            get => _batt2CapacityTrackable.Value;
            set
            {
                if (Math.Abs(_batt2CapacityTrackable.Value - value) > 0.0001f)
                {
                    _batt2CapacityTrackable.Value = value;
                    OnPropertyChanged(nameof(Batt2Capacity));
                    if (!_isSyncing && MainViewModel.IsConnected)
                    {
                        MainViewModel.SetParameterDirect("BATT2_CAPACITY", value);
                        _batt2CapacityTrackable.Commit();
                        ShowSaveSuccess("BATT2_CAPACITY");
                    }
                }
            }
        }

        /// <summary>
        /// Updated by Sensor2Index presets and by CalibrateVoltage2.
        /// </summary>
        public float Batt2VoltMult
        {
            get => _batt2VoltMultTrackable.Value;
            set
            {
                if (Math.Abs(_batt2VoltMultTrackable.Value - value) > 0.0001f)
                {
                    _batt2VoltMultTrackable.Value = value;
                    OnPropertyChanged(nameof(Batt2VoltMult));
                    if (!_isSyncing && MainViewModel.IsConnected)
                    {
                        MainViewModel.SetParameterDirect("BATT2_VOLT_MULT", value);
                        _batt2VoltMultTrackable.Commit();
                        ShowSaveSuccess("BATT2_VOLT_MULT");
                    }
                }
            }
        }

        /// <summary>
        /// Updated by Sensor2Index presets and by CalibrateCurrent2.
        /// </summary>
        public float Batt2AmpPerVlt
        {
            get => _batt2AmpPerVltTrackable.Value;
            set
            {
                if (Math.Abs(_batt2AmpPerVltTrackable.Value - value) > 0.0001f)
                {
                    _batt2AmpPerVltTrackable.Value = value;
                    OnPropertyChanged(nameof(Batt2AmpPerVlt));
                    if (!_isSyncing && MainViewModel.IsConnected)
                    {
                        MainViewModel.SetParameterDirect("BATT2_AMP_PERVLT", value);
                        _batt2AmpPerVltTrackable.Commit();
                        ShowSaveSuccess("BATT2_AMP_PERVLT");
                    }
                }
            }
        }

        /// <summary>
        /// Updated by the HwVer2Index presets.
        /// </summary>
        public int Batt2VoltPin
        {
            get => _batt2VoltPinTrackable.Value;
            set
            {
                if (_batt2VoltPinTrackable.Value != value)
                {
                    _batt2VoltPinTrackable.Value = value;
                    OnPropertyChanged(nameof(Batt2VoltPin));
                    if (!_isSyncing && MainViewModel.IsConnected)
                    {
                        MainViewModel.SetParameterDirect("BATT2_VOLT_PIN", value);
                        _batt2VoltPinTrackable.Commit();
                        ShowSaveSuccess("BATT2_VOLT_PIN");
                    }
                }
            }
        }

        public int Batt2CurrPin
        {
            get => _batt2CurrPinTrackable.Value;
            set
            {
                if (_batt2CurrPinTrackable.Value != value)
                {
                    _batt2CurrPinTrackable.Value = value;
                    OnPropertyChanged(nameof(Batt2CurrPin));
                    if (!_isSyncing && MainViewModel.IsConnected)
                    {
                        MainViewModel.SetParameterDirect("BATT2_CURR_PIN", value);
                        _batt2CurrPinTrackable.Commit();
                        ShowSaveSuccess("BATT2_CURR_PIN");
                    }
                }
            }
        }

        // ==========================================
        // 실시간 단일창 전산 연산 & 즉시 저장 로직
        // ==========================================

        private void ShowSaveSuccess(string paramName)
        {
            // Overwrites any earlier status, including a calibration error, with a success message
            // naming the parameter just written.
            BatterySaveStatusText = $"{paramName}이(가) 즉시 기체에 반영되었습니다.";
            BatterySaveStatusColor = "#00FFC2";
        }

        /// <summary>
        /// Two rows, index 0 for battery 1 and index 1 for battery 2; OnPropertyChanged refreshes
        /// them by that index.
        /// </summary>
        public List<BatteryMonitorRow> BatteryMonitorRows { get; }
        /// <summary>
        /// Same indexing as BatteryMonitorRows; the telemetry handler and OnPropertyChanged refresh
        /// one row per battery.
        /// </summary>
        public List<BatteryCalibrationRow> BatteryCalibrationRows { get; }

        /// <summary>
        /// Each single-item list holds the same row object as BatteryCalibrationRows, so a refresh
        /// through either list affects what both show.
        /// </summary>
        public List<BatteryCalibrationRow> Battery1CalibrationRows { get; }
        public List<BatteryCalibrationRow> Battery2CalibrationRows { get; }

        /// <summary>
        /// Builds the trackables, then the row objects, then the telemetry subscription, in that
        /// order.
        /// </summary>
        public BatteryMonitorCardViewModel(MainViewModel mainViewModel) : base(mainViewModel)
        {
            // Defaults used before any sync: monitor 0, capacity 3300, multiplier 10.1,
            // amps-per-volt 17.0 and both pins -1, the same fallbacks SyncBatteryUiFromParameters
            // uses for missing parameters.
            _battMonitorTrackable = RegisterTrackable(0);
            _battCapacityTrackable = RegisterTrackable(3300f);
            _battVoltMultTrackable = RegisterTrackable(10.1f);
            _battAmpPerVltTrackable = RegisterTrackable(17.0f);
            _battVoltPinTrackable = RegisterTrackable(-1);
            _battCurrPinTrackable = RegisterTrackable(-1);

            _batt2MonitorTrackable = RegisterTrackable(0);
            _batt2CapacityTrackable = RegisterTrackable(3300f);
            _batt2VoltMultTrackable = RegisterTrackable(10.1f);
            _batt2AmpPerVltTrackable = RegisterTrackable(17.0f);
            _batt2VoltPinTrackable = RegisterTrackable(-1);
            _batt2CurrPinTrackable = RegisterTrackable(-1);

            // Rows are built before the PropertyChanged subscription, so the handler's index
            // access finds them.
            BatteryMonitorRows = new List<BatteryMonitorRow>
            {
                new BatteryMonitorRow(this, 1),
                new BatteryMonitorRow(this, 2)
            };
            BatteryCalibrationRows = new List<BatteryCalibrationRow>
            {
                new BatteryCalibrationRow(this, 1),
                new BatteryCalibrationRow(this, 2)
            };
            Battery1CalibrationRows = new List<BatteryCalibrationRow> { BatteryCalibrationRows[0] };
            Battery2CalibrationRows = new List<BatteryCalibrationRow> { BatteryCalibrationRows[1] };

            // Forwards live telemetry changes: battery 1 voltage or current re-raise the matching
            // Live property and refresh calibration row 0, and battery 2 values refresh row 1.
            MainViewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.BatteryVoltage))
                {
                    OnPropertyChanged(nameof(BatteryVoltageLive));
                    BatteryCalibrationRows?[0].Refresh();
                }
                else if (e.PropertyName == nameof(MainViewModel.BatteryCurrent))
                {
                    OnPropertyChanged(nameof(BatteryCurrentLive));
                    BatteryCalibrationRows?[0].Refresh();
                }
                else if (e.PropertyName == nameof(MainViewModel.BatteryVoltage2))
                {
                    OnPropertyChanged(nameof(Battery2VoltageLive));
                    BatteryCalibrationRows?[1].Refresh();
                }
                else if (e.PropertyName == nameof(MainViewModel.BatteryCurrent2))
                {
                    OnPropertyChanged(nameof(Battery2CurrentLive));
                    BatteryCalibrationRows?[1].Refresh();
                }
            };
        }

        /// <summary>
        /// User-entered reference values for battery 2; cleared to zero at the end of each sync.
        /// </summary>
        [ObservableProperty]
        private double _measuredBatteryVoltage2;

        [ObservableProperty]
        private double _measuredCurrent2;

        /// <summary>
        /// Static list of BATT_MONITOR values offered in the selector; the values are not
        /// contiguous, so lookups go by value through IndexOfMonitorValue rather than using the
        /// value as an index.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<BatteryMonitorOption> MonitorOptionCatalog { get; } =
            new System.Collections.Generic.List<BatteryMonitorOption>
            {
                new BatteryMonitorOption(0,  "Disabled"),
                new BatteryMonitorOption(3,  "Analog Voltage Only"),
                new BatteryMonitorOption(4,  "Analog Voltage and Current"),
                new BatteryMonitorOption(5,  "Solo"),
                new BatteryMonitorOption(6,  "Bebop"),
                new BatteryMonitorOption(7,  "SMBus-Maxell"),
                new BatteryMonitorOption(8,  "UAVCAN-BatteryInfo"),
                new BatteryMonitorOption(9,  "BLHeli ESC"),
            }.AsReadOnly();

        /// <summary>
        /// Battery 2 counterpart of MonitorIndex, indexing the same shared MonitorOptions.
        /// </summary>
        private int _monitor2Index;
        public int Monitor2Index
        {
            get => _monitor2Index;
            set
            {
                // Same range rule as MonitorIndex, written as one condition.
                if (SetProperty(ref _monitor2Index, value) && value >= 0 && value < MonitorOptions.Count)
                {
                    Batt2Monitor = MonitorOptions[value].Value;
                }
            }
        }

        private int _sensor2Index;
        public int Sensor2Index
        {
            get => _sensor2Index;
            set
            {
                // Same presets as SensorIndex, applied to battery 2 and skipped during sync.
                if (SetProperty(ref _sensor2Index, value) && !_isSyncing)
                {
                    switch (value)
                    {
                        case 1: // 3DR Power Module
                            Batt2VoltMult = 10.1f;
                            Batt2AmpPerVlt = 17.0f;
                            break;
                        case 2: // AttoPilot 45A
                            Batt2VoltMult = 15.7f;
                            Batt2AmpPerVlt = 13.6f;
                            break;
                        case 3: // AttoPilot 90A
                            Batt2VoltMult = 15.7f;
                            Batt2AmpPerVlt = 30.0f;
                            break;
                        case 4: // AttoPilot 180A
                            Batt2VoltMult = 15.7f;
                            Batt2AmpPerVlt = 54.64f;
                            break;
                        case 5: // Mauch 200A
                            Batt2VoltMult = 20.0f;
                            Batt2AmpPerVlt = 50.0f;
                            break;
                    }
                }
            }
        }

        private int _hwVer2Index;
        public int HwVer2Index
        {
            get => _hwVer2Index;
            set
            {
                // Same pin table as HwVerIndex, applied to battery 2, with no sync guard; sync
                // only assigns the index that matches the current pins.
                if (SetProperty(ref _hwVer2Index, value))
                {
                    switch (value)
                    {
                        case 0: // CUAV V5/Pixhawk4 or APM1
                            Batt2VoltPin = 0;
                            Batt2CurrPin = 1;
                            break;
                        case 1: // APM2 - 2.5 non 3DR
                            Batt2VoltPin = 1;
                            Batt2CurrPin = 2;
                            break;
                        case 2: // APM2.5+/ZealotF427 - 3DR Power Module
                            Batt2VoltPin = 13;
                            Batt2CurrPin = 12;
                            break;
                        case 3: // PX4
                            Batt2VoltPin = 100;
                            Batt2CurrPin = 101;
                            break;
                        case 4: // The Cube or Pixhawk
                            Batt2VoltPin = 2;
                            Batt2CurrPin = 3;
                            break;
                        case 5: // VR Brain 4.5 - 5
                            Batt2VoltPin = 10;
                            Batt2CurrPin = 11;
                            break;
                        case 6: // VR Micro Brain 5
                            Batt2VoltPin = 10;
                            Batt2CurrPin = -1;
                            break;
                        case 7: // VR Brain 4
                            Batt2VoltPin = 6;
                            Batt2CurrPin = 7;
                            break;
                        case 8: // Cube Orange
                            Batt2VoltPin = 14;
                            Batt2CurrPin = 15;
                            break;
                        case 9: // Durandal/ZealotH743
                            Batt2VoltPin = 16;
                            Batt2CurrPin = 17;
                            break;
                        case 10: // Pixhawk 6C/Pix32 v6
                            Batt2VoltPin = 8;
                            Batt2CurrPin = 4;
                            break;
                    }
                }
            }
        }

        // ==========================================
        // 실시간 단일창 전산 연산 로직
        // ==========================================

        // 배터리 1 전압 자동교정
        public void CalibrateVoltage()
        {
            // The live value is read once, so the check and the ratio use the same sample.
            var curVolt = BatteryVoltageLive;
            // Both the telemetry value and the user entry must exceed 0.1 V, which also keeps the
            // ratio below from dividing by zero.
            if (curVolt > 0.1 && MeasuredBatteryVoltage > 0.1)
            {
                float oldVal = BattVoltMult;
                // If the current multiplier is below 0.1, fall back to the vehicle's stored
                // BATT_VOLT_MULT, then to 10.1.
                if (oldVal < 0.1f) oldVal = this.MainViewModel.Parameters.TryGetValue("BATT_VOLT_MULT", out float pVal) ? pVal : 10.1f;
                // The stored parameter can itself be below 0.1, so the default is applied again.
                if (oldVal < 0.1f) oldVal = 10.1f;
                // Scales the multiplier by measured over reported voltage. Example: multiplier
                // 10.1, vehicle reports 11.8 V, measured 12.0 V gives 10.1 × 12.0 / 11.8 ≈
                // 10.27119.
                float newVal = oldVal * (float)(MeasuredBatteryVoltage / curVolt);
                if (newVal > 0.0001f)
                {
                    // Rounded to four decimals, so the example becomes 10.2712. Setting it through
                    // BattVoltMult writes BATT_VOLT_MULT immediately when connected, and the
                    // setter's save message is then replaced by the calibration message below.
                    float rounded = (float)Math.Round(newVal, 4);
                    BattVoltMult = rounded;
                    BatterySaveStatusText = "전압 divider가 성공적으로 계산되었습니다.";
                    BatterySaveStatusColor = "#00FFC2";
                }
                else
                {
                    BatterySaveStatusText = $"오류: 계산된 divider 값({newVal:F4})이 0 이하로 유효하지 않습니다.";
                    BatterySaveStatusColor = "#FF4F5E";
                }
            }
            else
            {
                // A measured entry of 0.01 or less is treated as empty and shows no message.
                // Otherwise the live value is checked first, so when both are low the telemetry
                // message is the one reported.
                if (MeasuredBatteryVoltage > 0.01)
                {
                    if (curVolt <= 0.1) BatterySaveStatusText = "오류: 드론의 실시간 전압(Battery voltage (Calced))이 0.1V 이하이므로 계산할 수 없습니다.";
                    else BatterySaveStatusText = "오류: Measured battery voltage 입력값이 0.1V 이하입니다.";
                    BatterySaveStatusColor = "#FF4F5E";
                }
            }
        }

        // 배터리 1 전류 자동교정
        public void CalibrateCurrent()
        {
            // Follows CalibrateVoltage with a lower 0.05 A threshold and the amps-per-volt
            // parameter.
            var curCurr = BatteryCurrentLive;
            if (curCurr > 0.05 && MeasuredCurrent > 0.05)
            {
                float oldVal = BattAmpPerVlt;
                // Falls back to the vehicle's stored BATT_AMP_PERVLT, then to 17.0 if that is also
                // below 0.1.
                if (oldVal < 0.1f) oldVal = this.MainViewModel.Parameters.TryGetValue("BATT_AMP_PERVLT", out float pVal) ? pVal : 17.0f;
                if (oldVal < 0.1f) oldVal = 17.0f;
                // Example: 17.0 amps-per-volt, vehicle reports 9.5 A, measured 10.0 A gives 17.0 ×
                // 10.0 / 9.5 ≈ 17.8947 after four-decimal rounding.
                float newVal = oldVal * (float)(MeasuredCurrent / curCurr);
                if (newVal > 0.0001f)
                {
                    float rounded = (float)Math.Round(newVal, 4);
                    // Written through the setter, so when connected BATT_AMP_PERVLT is sent before
                    // the status text below replaces the setter's save message.
                    BattAmpPerVlt = rounded;
                    BatterySaveStatusText = "Amperes per volt가 성공적으로 계산되었습니다.";
                    BatterySaveStatusColor = "#00FFC2";
                }
                else
                {
                    BatterySaveStatusText = $"오류: 계산된 amperes per volt 값({newVal:F4})이 0 이하로 유효하지 않습니다.";
                    BatterySaveStatusColor = "#FF4F5E";
                }
            }
            else
            {
                // Entries of 0.01 A or less count as empty and leave the status unchanged; entries
                // between that and 0.05 A are rejected with the second message.
                if (MeasuredCurrent > 0.01)
                {
                    if (curCurr <= 0.05) BatterySaveStatusText = "오류: 드론의 실시간 전류(Current (Calced))가 0.05A 이하이므로 계산할 수 없습니다.";
                    else BatterySaveStatusText = "오류: Measured current 입력값이 0.05A 이하입니다.";
                    BatterySaveStatusColor = "#FF4F5E";
                }
            }
        }

        // 배터리 2 전압 자동교정 (단일값 즉시 저장 방식 영향 분리)
        public void CalibrateVoltage2()
        {
            // Same steps as CalibrateVoltage, reading battery 2 telemetry, MeasuredBatteryVoltage2
            // and BATT2_VOLT_MULT.
            var curVolt2 = Battery2VoltageLive;
            if (curVolt2 > 0.1 && MeasuredBatteryVoltage2 > 0.1)
            {
                float oldVal = Batt2VoltMult;
                if (oldVal < 0.1f) oldVal = this.MainViewModel.Parameters.TryGetValue("BATT2_VOLT_MULT", out float pVal) ? pVal : 10.1f;
                if (oldVal < 0.1f) oldVal = 10.1f;
                float newVal = oldVal * (float)(MeasuredBatteryVoltage2 / curVolt2);
                if (newVal > 0.0001f)
                {
                    float rounded = (float)Math.Round(newVal, 4);
                    // When connected this writes BATT2_VOLT_MULT at once, before the status text
                    // below is set.
                    Batt2VoltMult = rounded;
                    BatterySaveStatusText = "배터리2 전압 divider가 성공적으로 계산되었습니다.";
                    BatterySaveStatusColor = "#00FFC2";
                }
                else
                {
                    BatterySaveStatusText = $"오류: 계산된 divider 값({newVal:F4})이 0 이하로 유효하지 않습니다.";
                    BatterySaveStatusColor = "#FF4F5E";
                }
            }
            else
            {
                if (MeasuredBatteryVoltage2 > 0.01)
                {
                    if (curVolt2 <= 0.1) BatterySaveStatusText = "오류: 드론의 실시간 배터리2 전압(Battery voltage (Calced))이 0.1V 이하이므로 계산할 수 없습니다.";
                    else BatterySaveStatusText = "오류: Measured battery voltage 입력값이 0.1V 이하입니다.";
                    BatterySaveStatusColor = "#FF4F5E";
                }
            }
        }

        // 배터리 2 전류 자동교정 (단일값 즉시 저장 방식 영향 분리)
        public void CalibrateCurrent2()
        {
            // Same steps as CalibrateCurrent for battery 2, with BATT2_AMP_PERVLT as the stored
            // fallback.
            var curCurr2 = Battery2CurrentLive;
            if (curCurr2 > 0.05 && MeasuredCurrent2 > 0.05)
            {
                float oldVal = Batt2AmpPerVlt;
                if (oldVal < 0.1f) oldVal = this.MainViewModel.Parameters.TryGetValue("BATT2_AMP_PERVLT", out float pVal) ? pVal : 17.0f;
                if (oldVal < 0.1f) oldVal = 17.0f;
                float newVal = oldVal * (float)(MeasuredCurrent2 / curCurr2);
                if (newVal > 0.0001f)
                {
                    float rounded = (float)Math.Round(newVal, 4);
                    Batt2AmpPerVlt = rounded;
                    BatterySaveStatusText = "배터리2 Amperes per volt가 성공적으로 계산되었습니다.";
                    BatterySaveStatusColor = "#00FFC2";
                }
                else
                {
                    BatterySaveStatusText = $"오류: 계산된 amperes per volt 값({newVal:F4})이 0 이하로 유효하지 않습니다.";
                    BatterySaveStatusColor = "#FF4F5E";
                }
            }
            else
            {
                if (MeasuredCurrent2 > 0.01)
                {
                    if (curCurr2 <= 0.05) BatterySaveStatusText = "오류: 드론의 실시간 배터리2 전류(Current (Calced))가 0.05A 이하이므로 계산할 수 없습니다.";
                    else BatterySaveStatusText = "오류: Measured current 입력값이 0.05A 이하입니다.";
                    BatterySaveStatusColor = "#FF4F5E";
                }
            }
        }

        // 인라인 즉시 반영 UI상 Save 버튼은 사라지므로 관련 바인딩만 깔끔하게 처리
        public bool CanSaveBattery => MainViewModel.IsConnected && IsCardDirty;

        // ==========================================
        // Protected Overrides
        // ==========================================
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // Base handling runs first; the routing below only adds refreshes on top of it.
            base.OnPropertyChanged(e);
            // CanSaveBattery is derived from IsCardDirty, so its notification is re-raised
            // whenever dirtiness changes.
            if (e.PropertyName == nameof(IsCardDirty))
            {
                OnPropertyChanged(nameof(CanSaveBattery));
            }
            // Selector, preset and capacity changes refresh the matching battery's monitor row;
            // multiplier, amps-per-volt and measured-input changes refresh its calibration row.
            // Names not listed, such as the pin and monitor values, trigger no row refresh here.
            if (e.PropertyName == nameof(MonitorIndex))
            {
                BatteryMonitorRows?[0].Refresh();
            }
            else if (e.PropertyName == nameof(Monitor2Index))
            {
                BatteryMonitorRows?[1].Refresh();
            }
            else if (e.PropertyName == nameof(SensorIndex))
            {
                BatteryMonitorRows?[0].Refresh();
            }
            else if (e.PropertyName == nameof(Sensor2Index))
            {
                BatteryMonitorRows?[1].Refresh();
            }
            else if (e.PropertyName == nameof(HwVerIndex))
            {
                BatteryMonitorRows?[0].Refresh();
            }
            else if (e.PropertyName == nameof(HwVer2Index))
            {
                BatteryMonitorRows?[1].Refresh();
            }
            else if (e.PropertyName == nameof(BattCapacity))
            {
                BatteryMonitorRows?[0].Refresh();
            }
            else if (e.PropertyName == nameof(Batt2Capacity))
            {
                BatteryMonitorRows?[1].Refresh();
            }
            else if (e.PropertyName == nameof(BattVoltMult))
            {
                BatteryCalibrationRows?[0].Refresh();
            }
            else if (e.PropertyName == nameof(Batt2VoltMult))
            {
                BatteryCalibrationRows?[1].Refresh();
            }
            else if (e.PropertyName == nameof(BattAmpPerVlt))
            {
                BatteryCalibrationRows?[0].Refresh();
            }
            else if (e.PropertyName == nameof(Batt2AmpPerVlt))
            {
                BatteryCalibrationRows?[1].Refresh();
            }
            else if (e.PropertyName == nameof(MeasuredBatteryVoltage))
            {
                BatteryCalibrationRows?[0].Refresh();
            }
            else if (e.PropertyName == nameof(MeasuredBatteryVoltage2))
            {
                BatteryCalibrationRows?[1].Refresh();
            }
            else if (e.PropertyName == nameof(MeasuredCurrent))
            {
                BatteryCalibrationRows?[0].Refresh();
            }
            else if (e.PropertyName == nameof(MeasuredCurrent2))
            {
                BatteryCalibrationRows?[1].Refresh();
            }
        }

        // ==========================================
        // MainViewModel 파라미터 동기화 연동
        // ==========================================
        public void SyncBatteryUiFromParameters()
        {
            // Reads a parameter from the vehicle's dictionary, with a default for missing names;
            // integer parameters are truncated by the casts below, so a missing BATT_VOLT_PIN
            // becomes -1.
            float droneVal(string p, float def) => this.MainViewModel.Parameters.TryGetValue(p, out float v) ? v : def;

            // Guards the Reset calls below, which go to the trackables directly, so no property
            // setter runs and this class raises no notifications for them until the posted block
            // does.
            _isSyncing = true;
            try
            {
                int monitorVal = (int)droneVal("BATT_MONITOR", 0f);
                // Values are loaded into the trackables on the calling thread; the selector
                // indexes that depend on them are worked out later on the UI thread.
                _battMonitorTrackable.Reset(monitorVal);
                _battCapacityTrackable.Reset(droneVal("BATT_CAPACITY", 3300f));
                _battVoltMultTrackable.Reset(droneVal("BATT_VOLT_MULT", 10.1f));
                _battAmpPerVltTrackable.Reset(droneVal("BATT_AMP_PERVLT", 17.0f));
                _battVoltPinTrackable.Reset((int)droneVal("BATT_VOLT_PIN", -1f));
                _battCurrPinTrackable.Reset((int)droneVal("BATT_CURR_PIN", -1f));

                int monitor2Val = (int)droneVal("BATT2_MONITOR", 0f);
                _batt2MonitorTrackable.Reset(monitor2Val);
                _batt2CapacityTrackable.Reset(droneVal("BATT2_CAPACITY", 3300f));
                _batt2VoltMultTrackable.Reset(droneVal("BATT2_VOLT_MULT", 10.1f));
                _batt2AmpPerVltTrackable.Reset(droneVal("BATT2_AMP_PERVLT", 17.0f));
                _batt2VoltPinTrackable.Reset((int)droneVal("BATT2_VOLT_PIN", -1f));
                _batt2CurrPinTrackable.Reset((int)droneVal("BATT2_CURR_PIN", -1f));

                // Queued at Background priority and run after this method returns, so the outer
                // finally has already cleared _isSyncing by the time it executes.
                Dispatcher.UIThread.Post(() =>
                {
                    // Set again because of that ordering; without it the sensor index setters
                    // would snap near-matching values to the exact preset and write them to the
                    // vehicle.
                    _isSyncing = true;
                    try
                    {
                        // 1. Iterate and Set Battery 1 UI states
                        MonitorIndex = IndexOfMonitorValue(monitorVal);

                        // Sensor preset detection: the first preset whose multiplier is within
                        // 0.05 and whose amps-per-volt is within 0.1 wins, and anything else shows
                        // entry 0.
                        float m1 = BattVoltMult;
                        float a1 = BattAmpPerVlt;
                        // Example: multiplier 15.72 with amps-per-volt 30.05 fails the 17.0 and
                        // 13.6 checks and matches the 30.0 case, giving index 3.
                        if (Math.Abs(m1 - 10.1f) < 0.05f && Math.Abs(a1 - 17.0f) < 0.1f) SensorIndex = 1;
                        else if (Math.Abs(m1 - 15.7f) < 0.05f && Math.Abs(a1 - 13.6f) < 0.1f) SensorIndex = 2;
                        else if (Math.Abs(m1 - 15.7f) < 0.05f && Math.Abs(a1 - 30.0f) < 0.1f) SensorIndex = 3;
                        else if (Math.Abs(m1 - 15.7f) < 0.05f && Math.Abs(a1 - 54.64f) < 0.1f) SensorIndex = 4;
                        else if (Math.Abs(m1 - 20.0f) < 0.05f && Math.Abs(a1 - 50.0f) < 0.1f) SensorIndex = 5;
                        else SensorIndex = 0;

                        // Board detection needs an exact pin-pair match; anything else sets -1,
                        // which leaves both pins untouched because no HwVerIndex case handles it.
                        int v1 = BattVoltPin;
                        int c1 = BattCurrPin;
                        if (v1 == 0 && c1 == 1) HwVerIndex = 0;
                        else if (v1 == 1 && c1 == 2) HwVerIndex = 1;
                        else if (v1 == 13 && c1 == 12) HwVerIndex = 2;
                        else if (v1 == 100 && c1 == 101) HwVerIndex = 3;
                        else if (v1 == 2 && c1 == 3) HwVerIndex = 4;
                        else if (v1 == 10 && c1 == 11) HwVerIndex = 5;
                        else if (v1 == 10 && c1 == -1) HwVerIndex = 6;
                        else if (v1 == 6 && c1 == 7) HwVerIndex = 7;
                        else if (v1 == 14 && c1 == 15) HwVerIndex = 8;
                        else if (v1 == 16 && c1 == 17) HwVerIndex = 9;
                        else if (v1 == 8 && c1 == 4) HwVerIndex = 10;
                        else HwVerIndex = -1;

                        // 2. Iterate and Set Battery 2 UI states
                        Monitor2Index = IndexOfMonitorValue(monitor2Val);

                        // Same preset and board detection for battery 2, with the same tolerances
                        // and order.
                        float m2 = Batt2VoltMult;
                        float a2 = Batt2AmpPerVlt;
                        if (Math.Abs(m2 - 10.1f) < 0.05f && Math.Abs(a2 - 17.0f) < 0.1f) Sensor2Index = 1;
                        else if (Math.Abs(m2 - 15.7f) < 0.05f && Math.Abs(a2 - 13.6f) < 0.1f) Sensor2Index = 2;
                        else if (Math.Abs(m2 - 15.7f) < 0.05f && Math.Abs(a2 - 30.0f) < 0.1f) Sensor2Index = 3;
                        else if (Math.Abs(m2 - 15.7f) < 0.05f && Math.Abs(a2 - 54.64f) < 0.1f) Sensor2Index = 4;
                        else if (Math.Abs(m2 - 20.0f) < 0.05f && Math.Abs(a2 - 50.0f) < 0.1f) Sensor2Index = 5;
                        else Sensor2Index = 0;

                        int v2 = Batt2VoltPin;
                        int c2 = Batt2CurrPin;
                        if (v2 == 0 && c2 == 1) HwVer2Index = 0;
                        else if (v2 == 1 && c2 == 2) HwVer2Index = 1;
                        else if (v2 == 13 && c2 == 12) HwVer2Index = 2;
                        else if (v2 == 100 && c2 == 101) HwVer2Index = 3;
                        else if (v2 == 2 && c2 == 3) HwVer2Index = 4;
                        else if (v2 == 10 && c2 == 11) HwVer2Index = 5;
                        else if (v2 == 10 && c2 == -1) HwVer2Index = 6;
                        else if (v2 == 6 && c2 == 7) HwVer2Index = 7;
                        else if (v2 == 14 && c2 == 15) HwVer2Index = 8;
                        else if (v2 == 16 && c2 == 17) HwVer2Index = 9;
                        else if (v2 == 8 && c2 == 4) HwVer2Index = 10;
                        else HwVer2Index = -1;

                        // 3. Sync calculated values and notify dependents
                        OnPropertyChanged(nameof(BattMonitor));
                        OnPropertyChanged(nameof(BattCapacity));
                        OnPropertyChanged(nameof(BattVoltMult));
                        OnPropertyChanged(nameof(BattAmpPerVlt));
                        OnPropertyChanged(nameof(BattVoltPin));
                        OnPropertyChanged(nameof(BattCurrPin));

                        OnPropertyChanged(nameof(Batt2Monitor));
                        OnPropertyChanged(nameof(Batt2Capacity));
                        OnPropertyChanged(nameof(Batt2VoltMult));
                        OnPropertyChanged(nameof(Batt2AmpPerVlt));
                        OnPropertyChanged(nameof(Batt2VoltPin));
                        OnPropertyChanged(nameof(Batt2CurrPin));

                        OnPropertyChanged(nameof(CanSaveBattery));
                        OnPropertyChanged(nameof(IsCardDirty));

                        // Reset calibration status and inputs
                        MeasuredBatteryVoltage = 0;
                        MeasuredCurrent = 0;
                        MeasuredBatteryVoltage2 = 0;
                        MeasuredCurrent2 = 0;

                        // Refresh rows visual styling
                        if (BatteryMonitorRows != null)
                        {
                            // Refreshes every row once more, including monitor rows for the pin
                            // and monitor values that OnPropertyChanged does not route.
                            foreach (var r in BatteryMonitorRows) r.Refresh();
                        }
                        if (BatteryCalibrationRows != null)
                        {
                            foreach (var r in BatteryCalibrationRows) r.Refresh();
                        }
                        // Commit only after the index setters have run, so the card is not
                        // left dirty right after a sync.
                        CommitTrackables();
                    }
                    finally
                    {
                        // Cleared only after CommitTrackables, so everything done in this block
                        // stays free of vehicle writes and presets.
                        _isSyncing = false;
                    }
                }, DispatcherPriority.Background);
            }
            finally
            {
                // Runs right after Post returns, before the queued block; it also clears the flag
                // if reading or resetting parameters throws.
                _isSyncing = false;
            }
        }

        /// <summary>
        /// Re-raises the connection state and all four live telemetry properties without changing
        /// any value.
        /// </summary>
        public void NotifyPropertiesChanged()
        {
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(BatteryVoltageLive));
            OnPropertyChanged(nameof(BatteryCurrentLive));

            OnPropertyChanged(nameof(Battery2VoltageLive));
            OnPropertyChanged(nameof(Battery2CurrentLive));
        }

        /// <summary>
        /// Base-class hook for parameter sync; all loading goes through
        /// SyncBatteryUiFromParameters.
        /// </summary>
        protected override void OnSyncFromParameters()
        {
            SyncBatteryUiFromParameters();
        }
    }
}
