/*
 * Shows each serial port's protocol, baud rate and UART option bits, read from a parameter
 * dictionary, and sends the user's edits back as parameter writes through a callback.
 * SyncFromParameters scans SERIAL0 to SERIAL9, creates a SerialPortRow for each port that has a
 * _PROTOCOL key, keeps the rows sorted by name, and has each row load its own values. While a row
 * loads, a flag stops its change hooks from writing those values back. Receiver presets build a
 * plan, ask for confirmation, write and verify the values, refresh the rows, and then offer a
 * reboot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GcsX.ViewModels
{
    /// <summary>
    /// 드롭다운 항목용 래퍼.
    /// 리스트에 없는 값은 [번호] Unknown 으로 동적 추가한다.
    /// </summary>
    public sealed class SerialOptionItem
    {
        /// <summary>
        /// Holds the raw parameter value; for baud items this is the coded value, such as 115 for
        /// 115200, not the rate itself.
        /// </summary>
        public float Value { get; }
        public string Label { get; }
        public SerialOptionItem(float value, string label) { Value = value; Label = label; }
        /// <summary>
        /// Returns Label, so a control that renders items through ToString shows the label text.
        /// </summary>
        public override string ToString() => Label;
    }

    public partial class SerialPortRow : ObservableObject
    {
        // 목록에 없는 값은 SyncFrom 에서 [번호] Unknown으로 동적 추가해 선택 상태를 유지한다.
        public static readonly ObservableCollection<SerialOptionItem> ProtocolList =
            new ObservableCollection<SerialOptionItem>
        {
            new(-1, "[-1] None (사용 안 함)"),
            new(1,  "[1] MAVLink 1"),
            new(2,  "[2] MAVLink 2"),
            new(3,  "[3] FrSky D"),
            new(4,  "[4] FrSky SPort"),
            new(5,  "[5] GPS"),
            new(7,  "[7] Alexmos Gimbal"),
            new(8,  "[8] Gimbal (SToRM32)"),
            new(9,  "[9] Rangefinder"),
            new(10, "[10] FrSky SPort Passthrough"),
            new(11, "[11] Lidar360"),
            new(13, "[13] Beacon"),
            new(14, "[14] Volz Servo"),
            new(15, "[15] SBus Servo Out"),
            new(16, "[16] ESC Telemetry"),
            new(17, "[17] Devo Telemetry"),
            new(18, "[18] OpticalFlow"),
            new(19, "[19] Robotis Servo"),
            new(20, "[20] NMEA Output"),
            new(21, "[21] WindVane"),
            new(22, "[22] SLCAN"),
            new(23, "[23] RCIN"),
            new(24, "[24] EFI Serial"),
            new(25, "[25] LTM Telemetry"),
            new(26, "[26] RunCam"),
            new(27, "[27] HoTT Telemetry"),
            new(28, "[28] Scripting"),
            new(29, "[29] Crossfire VTX"),
            new(30, "[30] Generator"),
            new(31, "[31] Winch"),
            new(32, "[32] MSP"),
            new(33, "[33] DJI FPV"),
            new(34, "[34] AirSpeed"),
            new(35, "[35] ADSB"),
            new(36, "[36] AHRS"),
            new(37, "[37] SmartAudio"),
            new(38, "[38] FETtec OneWire"),
            new(39, "[39] Torqeedo"),
            new(40, "[40] AIS"),
            new(41, "[41] CoDevESC"),
            new(42, "[42] DisplayPort (MSP)"),
            new(43, "[43] MAVLink High Latency"),
            new(44, "[44] IRC Tramp"),
            new(45, "[45] DDS XRCE"),
            new(46, "[46] IMUDATA"),
        };

        /// <summary>
        /// Each entry pairs the stored parameter value with the rate shown, for example 57 shows
        /// "57600". Both lists are static, so an item added for one row appears in every row's
        /// dropdown.
        /// </summary>
        public static readonly ObservableCollection<SerialOptionItem> BaudList =
            new ObservableCollection<SerialOptionItem>
        {
            new(1,   "1200"),
            new(2,   "2400"),
            new(4,   "4800"),
            new(9,   "9600"),
            new(19,  "19200"),
            new(38,  "38400"),
            new(57,  "57600"),
            new(100, "100000"),
            new(111, "111100"),
            new(115, "115200"),
            new(230, "230400"),
            new(256, "256000"),
            new(460, "460800"),
            new(500, "500000"),
            new(921, "921600"),
            new(1500, "1500000"),
            new(2000, "2000000"),
        };

        public string PortName { get; }
        /// <summary>
        /// Joined with "_PROTOCOL", "_BAUD" and "_OPTIONS" to build every key this row reads or
        /// writes.
        /// </summary>
        private string ParamPrefix { get; }   // ArduPilot 파라미터 prefix (예: "SERIAL1")
        private readonly Action<string, float> _writeParam;
        /// <summary>
        /// True only while SyncFrom runs; the change hooks check it so that values loaded from
        /// parameters are not written straight back.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Kept as a whole so that toggling one checkbox rewrites the full mask, including bits
        /// that have no checkbox.
        /// </summary>
        private int _rawOptions;   // SERIAL{n}_OPTIONS 원본 값 (UART 옵션 비트마스크)

        // --- UI Bound Properties ---
        [ObservableProperty] private string _sitlPortText;
        /// <summary>
        /// Setting this runs OnSelectedProtocolChanged, which refreshes IsBaudEnabled and, outside
        /// a sync, writes _PROTOCOL.
        /// </summary>
        [ObservableProperty] private SerialOptionItem _selectedProtocol;
        [ObservableProperty] private SerialOptionItem _selectedBaud;

        // SERIALn_OPTIONS 비트마스크:
        //   1 InvertRX / 2 InvertTX / 4 HalfDuplex / 8 Swap TX/RX
        [ObservableProperty] private bool _invertRx;
        [ObservableProperty] private bool _invertTx;
        [ObservableProperty] private bool _halfDuplex;
        [ObservableProperty] private bool _swapTxRx;

        /// <summary>
        /// False when no protocol is selected or when its value cast to int is in
        /// BaudlessProtocols, so protocol 23 gives false and protocol 2 gives true.
        /// </summary>
        public bool IsBaudEnabled => SelectedProtocol != null && !BaudlessProtocols.Contains((int)SelectedProtocol.Value);

        // baud 자체가 무의미한 프로토콜: -1=None, 23=RCIN
        private static readonly System.Collections.Generic.HashSet<int> BaudlessProtocols =
            new System.Collections.Generic.HashSet<int> { -1, 23 };

        /// <summary>
        /// writeParam receives the full parameter name and the new value; the row never changes the
        /// parameter dictionary itself.
        /// </summary>
        public SerialPortRow(string portName, Action<string, float> writeParam)
        {
            PortName = portName;
            ParamPrefix = portName;
            _writeParam = writeParam;
        }

        // 목록에 없는 값은 전달된 라벨로 항목을 만들어 추가하되,
        // 값 순서대로 삽입한다.
        private static SerialOptionItem GetOrAddOption(
            ObservableCollection<SerialOptionItem> list, float value, string unknownLabel)
        {
            // Matches within 0.5 rather than by exact equality, so a float that arrives slightly
            // off a whole number still finds its item.
            var existing = list.FirstOrDefault(o => Math.Abs(o.Value - value) < 0.5f);
            if (existing != null) return existing;

            var item = new SerialOptionItem(value, unknownLabel);
            // Advances to the first item whose value is not lower, which keeps the list sorted; an
            // unknown baud of 300 goes between 256 and 460.
            int i = 0;
            while (i < list.Count && list[i].Value < value) i++;
            list.Insert(i, item);
            return item;
        }

        public void SyncFrom(IReadOnlyDictionary<string, float> parameters)
        {
            // Set before any assignment so that every setter hook sees it; the finally block
            // clears it even if an assignment throws.
            _syncing = true;
            try
            {
                // A missing key leaves the previous selection unchanged instead of clearing it.
                if (parameters.TryGetValue($"{ParamPrefix}_PROTOCOL", out float p))
                    SelectedProtocol = GetOrAddOption(ProtocolList, p, $"[{p:F0}] Unknown");

                if (parameters.TryGetValue($"{ParamPrefix}_BAUD", out float b))
                    SelectedBaud = GetOrAddOption(BaudList, b, $"{b:F0}");

                if (parameters.TryGetValue($"{ParamPrefix}_OPTIONS", out float o))
                {
                    // The cast drops any fraction. For example, 9 turns on InvertRx (bit 1) and
                    // SwapTxRx (bit 8) and turns off the other two flags.
                    _rawOptions = (int)o;
                    InvertRx   = (_rawOptions & 1) != 0;
                    InvertTx   = (_rawOptions & 2) != 0;
                    HalfDuplex = (_rawOptions & 4) != 0;
                    SwapTxRx   = (_rawOptions & 8) != 0;
                }

                // Raised here as well because the generated setter skips the protocol hook when
                // the same item is assigned again.
                OnPropertyChanged(nameof(IsBaudEnabled));
            }
            finally
            {
                _syncing = false;
            }
        }

        // 비트마스크의 다른 비트는 보존하고 지정 비트만 토글
        private void WriteOptionBit(int bit, bool set)
        {
            if (_syncing) return;
            // For example, with a mask of 9, clearing bit 8 leaves 1 and then setting bit 2 gives
            // 3; the whole mask is sent as a float.
            _rawOptions = set ? (_rawOptions | bit) : (_rawOptions & ~bit);
            _writeParam($"{ParamPrefix}_OPTIONS", _rawOptions);
        }

        // --- Partial Methods for ObservableProperty changes ---
        partial void OnSelectedProtocolChanged(SerialOptionItem value)
        {
            // Runs before the sync guard, so baud enablement follows both loaded and user-chosen
            // protocols.
            OnPropertyChanged(nameof(IsBaudEnabled));
            if (_syncing || value == null) return;
            _writeParam($"{ParamPrefix}_PROTOCOL", value.Value);
        }

        partial void OnSelectedBaudChanged(SerialOptionItem value)
        {
            // A null selection, such as a cleared dropdown, is never written.
            if (_syncing || value == null) return;
            _writeParam($"{ParamPrefix}_BAUD", value.Value);
        }

        /// <summary>
        /// Each flag maps to the same bit that SyncFrom reads, so a load and a later edit agree.
        /// </summary>
        partial void OnInvertRxChanged(bool value)   => WriteOptionBit(1, value);
        partial void OnInvertTxChanged(bool value)   => WriteOptionBit(2, value);
        partial void OnHalfDuplexChanged(bool value) => WriteOptionBit(4, value);
        partial void OnSwapTxRxChanged(bool value)   => WriteOptionBit(8, value);
    }

    public partial class SerialPortsCardViewModel : CardViewModelBase
    {
        public override string Title => "Serial Ports";
        public override string Description => "Configure the protocol, baud rate and options for each serial port.";
        public override string Icon => "🔌";

        /// <summary>
        /// Kept in ordinal name order by the insertion loop in SyncFromParameters.
        /// </summary>
        public ObservableCollection<SerialPortRow> Ports { get; } = new();
        /// <summary>
        /// The port that the preset commands target; it defaults to the SERIAL1 row when that row
        /// exists.
        /// </summary>
        [ObservableProperty] private SerialPortRow? _presetPort;
        [ObservableProperty] private bool _isApplyingPreset;
        [ObservableProperty] private string _presetStatus = string.Empty;
        [ObservableProperty] private string _presetWarnings = string.Empty;

        public SerialPortsCardViewModel(MainViewModel mainViewModel) : base(mainViewModel)
        {
        }

        /// <summary>
        /// Posted to the UI thread because Ports and the row properties are bound to the view.
        /// </summary>
        protected override void OnSyncFromParameters()
        {
            // 항상 UI 스레드로 마샬한 뒤 포트 행 갱신을 수행한다.
            Dispatcher.UIThread.Post(SyncFromParameters);
        }

        /// <summary>사용자가 포트·변경 값을 확인하고 승인한 뒤 기록 → 재부팅까지 수행.</summary>
        private async Task ApplyPresetAsync(Services.ReceiverPresetKind kind, string label)
        {
            // Stops a second apply from starting while one is still running.
            if (IsApplyingPreset || PresetPort == null) return;
            if (!MainViewModel.IsConnected)
            {
                PresetStatus = "기체에 연결되어 있지 않습니다.";
                return;
            }

            // Takes the digits after "SERIAL", so "SERIAL4" gives 4; rows only get names of that
            // form.
            int n = int.Parse(PresetPort.PortName["SERIAL".Length..]);
            var plan = Services.ReceiverPreset.Build(kind, n, MainViewModel.Parameters);
            if (plan.Error != null)
            {
                PresetStatus = plan.Error;
                return;
            }

            var confirm = MainViewModel.ShowConfirmAsync;
            if (confirm == null) { PresetStatus = "확인 창을 표시할 수 없어 적용하지 않았습니다."; return; }

            // Each line shows the current value, or "-" when the parameter is absent, then the new
            // value, with up to two decimals.
            string changes = string.Join("\n", plan.Writes.Select(w =>
                $"  {w.Name}: {(MainViewModel.Parameters.TryGetValue(w.Name, out float cur) ? cur.ToString("0.##") : "-")} → {w.Value:0.##}"));
            string warn = plan.Warnings.Count == 0 ? "" :
                "\n\n확인 필요 (변경하지 않음):\n" + string.Join("\n", plan.Warnings.Select(w => "  ⚠ " + w));
            // Declining returns before IsApplyingPreset is set, so nothing is written.
            if (!await confirm($"{label} 프리셋 — {PresetPort.PortName}",
                $"다음 값을 기체에 기록합니다.\n\n{changes}{warn}\n\n계속할까요?", "적용"))
                return;

            IsApplyingPreset = true;
            try
            {
                // The returned names are listed in the failure message, and an empty result counts
                // as success.
                var unverified = await MainViewModel.WriteParametersVerifiedAsync(plan.Writes);
                // Refreshes the rows from the updated parameters before the status is reported.
                SyncFromParameters();
                PresetStatus = unverified.Count == 0
                    ? $"{label} 설정 완료 ({plan.Writes.Count}개)." + (plan.Warnings.Count > 0 ? " 위 확인 필요 항목을 점검하세요." : "")
                    : "기록 실패: " + string.Join(", ", unverified) + ". 연결을 확인하고 다시 적용하세요.";
                PresetWarnings = string.Join("\n", plan.Warnings.Select(w => "⚠ " + w));

                // A reboot is offered only after every write has been verified.
                if (unverified.Count == 0 &&
                    await confirm("재부팅 필요", "시리얼 포트 설정은 FC를 재부팅해야 적용됩니다.\n지금 재부팅할까요?", "재부팅"))
                    MainViewModel.SendRebootToVehicle(false);
            }
            finally
            {
                IsApplyingPreset = false;
            }
        }

        /// <summary>
        /// The toolkit generates a command property from this method, with the Async suffix removed
        /// from its name.
        /// </summary>
        [RelayCommand]
        private Task ApplyElrsMavlinkPresetAsync() => ApplyPresetAsync(
            Services.ReceiverPresetKind.ElrsMavlink, "ELRS MAVLink 수신기");

        [RelayCommand]
        private Task ApplyCrsfPresetAsync() => ApplyPresetAsync(
            Services.ReceiverPresetKind.Crsf, "CRSF 수신기");

        public void SyncFromParameters()
        {
            var parameters = MainViewModel.Parameters;
            // Treats the connection as SITL only when the connection type is exactly "TCP
            // Network".
            bool isSitl    = MainViewModel.SelectedConnectionType == "TCP Network";

            for (int i = 0; i <= 9; i++)
            {
                string portName = $"SERIAL{i}";
                // Ports without a _PROTOCOL key are skipped, but rows created for them earlier are
                // not removed here.
                if (!parameters.ContainsKey($"{portName}_PROTOCOL")) continue;

                // 항상 정렬된 위치를 유지하는 방식으로 포트 행 확보
                var row = Ports.FirstOrDefault(p => p.PortName == portName);
                if (row == null)
                {
                    row = new SerialPortRow(portName, (param, value) => MainViewModel.SetParameterDirectly(param, value));
                    int insertIdx = 0;
                    // Ordinal comparison puts the single-digit names SERIAL0 to SERIAL9 in numeric
                    // order.
                    while (insertIdx < Ports.Count && string.CompareOrdinal(Ports[insertIdx].PortName, portName) < 0)
                        insertIdx++;
                    Ports.Insert(insertIdx, row);
                }

                row.SyncFrom(parameters);

                // Picks a default only when nothing is selected. Under SITL, SERIAL2 then shows
                // "TCP 5763", and otherwise the text is null.
                if (PresetPort == null && i == 1) PresetPort = row;

                // SITL 모드: CONNECT TO 텍스트 설정 (SERIAL0=5760, SERIALn = 5761+n)
                row.SitlPortText = isSitl
                    ? $"TCP {(i == 0 ? 5760 : 5761 + i)}"
                    : null;
            }

            // 연결이 끊긴 상태면 항목 비움
            if (!MainViewModel.IsConnected) { Ports.Clear(); PresetPort = null; }

            // 강제 바인딩 재갱신
            OnPropertyChanged(nameof(HasPorts));
        }

        /// <summary>
        /// Not raised automatically when Ports changes, so each method that edits Ports raises it
        /// explicitly.
        /// </summary>
        public bool HasPorts => Ports.Count > 0;

        /// <summary>
        /// Clears the rows and the preset target on the UI thread, like the sync path does.
        /// </summary>
        public void OnDisconnected()
        {
            Dispatcher.UIThread.Post(() =>
            {
                Ports.Clear();
                PresetPort = null;
                OnPropertyChanged(nameof(HasPorts));
            });
        }

        /// <summary>
        /// An empty property name tells bindings that every property of this object has changed.
        /// </summary>
        public void NotifyPropertiesChanged() => OnPropertyChanged(string.Empty);
    }
}
