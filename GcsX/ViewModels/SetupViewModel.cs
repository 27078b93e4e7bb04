/*
 * Owns the setup page's card view models and creates each one lazily, the first time its property
 * is read. Most forwarding methods (MAVLink events, connection changes, refresh requests) first
 * check that the card already exists, so a card that was never opened is not built just to receive
 * a message. The class listens to MainViewModel.PropertyChanged. When the setup-view flag or the
 * current section changes, it queues a single activation pass on the UI thread. That pass
 * collapses every created card outside the current section and then expands the matching card,
 * creating it if needed. SidebarItemViewModel reads its selected and dirty state through delegates
 * and re-raises IsDirty whenever its card's IsCardDirty changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GcsX.Models;
using MAVLink;

namespace GcsX.ViewModels
{
    /// <summary>
    /// Facade over the setup cards: the view binds to the card properties, and MainViewModel calls
    /// the Notify and Handle methods.
    /// </summary>
    public class SetupViewModel : ViewModelBase
    {
        private readonly MainViewModel _mainViewModel;

        /// <summary>
        /// Each Lazy runs its factory on the first read of the matching card property.
        /// IsValueCreated then tells whether that card exists yet without creating it.
        /// Lazy&lt;T&gt; built from a Func uses ExecutionAndPublication, so concurrent first reads
        /// still run the factory once.
        /// </summary>
        private readonly Lazy<HardwareIdCardViewModel> _hardwareIdCard;
        private readonly Lazy<GeoFenceCardViewModel> _geoFenceCard;
        private readonly Lazy<EscCalibCardViewModel> _escCalibCard;
        private readonly Lazy<FailsafeCardViewModel> _failsafeCard;
        private readonly Lazy<FlightModesCardViewModel> _flightModesCard;
        private readonly Lazy<CompassCardViewModel> _compassCard;
        private readonly Lazy<FrameTypeCardViewModel> _frameTypeCard;
        private readonly Lazy<RadioCalibCardViewModel> _radioCalibCard;
        private readonly Lazy<AccelCalibCardViewModel> _accelCalibCard;
        private readonly Lazy<PidTuningCardViewModel> _pidTuningCard;
        private readonly Lazy<MotorTestCardViewModel> _motorTestCard;
        private readonly Lazy<BatteryMonitorCardViewModel> _batteryMonitorCard;
        private readonly Lazy<ServoOutputCardViewModel> _servoOutputCard;
        private readonly Lazy<SitlSimulationCardViewModel> _sitlCard;
        private readonly Lazy<NtripRtkCardViewModel> _ntripRtkCard;
        private readonly Lazy<AntennaCardViewModel> _antennaCard;
        private readonly Lazy<InsPositionCardViewModel> _insPositionCard;
        private readonly Lazy<SerialPortsCardViewModel> _serialPortsCard;
        private readonly Lazy<JoystickCardViewModel> _joystickCard;
        private readonly Lazy<GimbalCardViewModel> _gimbalCard;
        private readonly Lazy<CompassMotCardViewModel> _compassMotCard;

        /// <summary>
        /// One entry per section name. IsCreated lets the collapse pass skip cards that were never
        /// built. Get reads the card property and therefore creates the card on demand. Section
        /// strings are compared with MainViewModel.CurrentSetupSection by plain string equality, so
        /// their spelling must match exactly.
        /// </summary>
        private readonly List<(string Section, Func<bool> IsCreated, Func<CardViewModelBase> Get)> _sectionCards;
        /// <summary>
        /// Set while an activation pass is posted but has not run yet. It coalesces a burst: if
        /// IsSetupView and CurrentSetupSection both change in one turn, only one pass is posted.
        /// </summary>
        private bool _cardActivationQueued;

        public HardwareIdCardViewModel HardwareIdCard => _hardwareIdCard.Value;
        public GeoFenceCardViewModel GeoFenceCard => _geoFenceCard.Value;
        public EscCalibCardViewModel EscCalibCard => _escCalibCard.Value;
        public FailsafeCardViewModel FailsafeCard => _failsafeCard.Value;
        public FlightModesCardViewModel FlightModesCard => _flightModesCard.Value;
        public CompassCardViewModel CompassCard => _compassCard.Value;
        public FrameTypeCardViewModel FrameTypeCard => _frameTypeCard.Value;
        public RadioCalibCardViewModel RadioCalibCard => _radioCalibCard.Value;
        public AccelCalibCardViewModel AccelCalibCard => _accelCalibCard.Value;
        public PidTuningCardViewModel PidTuningCard => _pidTuningCard.Value;
        public MotorTestCardViewModel MotorTestCard => _motorTestCard.Value;
        public BatteryMonitorCardViewModel BatteryMonitorCard => _batteryMonitorCard.Value;
        public ServoOutputCardViewModel ServoOutputCard => _servoOutputCard.Value;
        public SitlSimulationCardViewModel SitlCard => _sitlCard.Value;
        public NtripRtkCardViewModel NtripRtkCard => _ntripRtkCard.Value;
        public AntennaCardViewModel AntennaCard => _antennaCard.Value;
        public InsPositionCardViewModel InsPositionCard => _insPositionCard.Value;
        public SerialPortsCardViewModel SerialPortsCard => _serialPortsCard.Value;
        public JoystickCardViewModel JoystickCard => _joystickCard.Value;
        public GimbalCardViewModel GimbalCard => _gimbalCard.Value;
        public CompassMotCardViewModel CompassMotCard => _compassMotCard.Value;

        /// <summary>
        /// Reading any compass item goes through CompassCard, so it creates the compass card if it
        /// does not exist yet.
        /// </summary>
        public CompassSetupItem Compass1 => CompassCard.Compass1;
        public CompassSetupItem Compass2 => CompassCard.Compass2;
        public CompassSetupItem Compass3 => CompassCard.Compass3;

        /// <summary>
        /// Unlike the running and step properties below, this one forces the radio calibration card
        /// to be created, because it returns the card's own collection.
        /// </summary>
        public ObservableCollection<RadioChannelCalib> RadioChannels => RadioCalibCard.RadioChannels;
        /// <summary>
        /// Reports false without creating the card, so callers can poll it cheaply before the card
        /// has ever been opened.
        /// </summary>
        public bool IsRadioCalRunning => _radioCalibCard.IsValueCreated && RadioCalibCard.IsRadioCalRunning;
        /// <summary>
        /// Step is 0 while the card does not exist, the same value a card that has not started
        /// would be expected to report.
        /// </summary>
        public int RadioCalStep => _radioCalibCard.IsValueCreated ? RadioCalibCard.RadioCalStep : 0;
        /// <summary>
        /// Does nothing if the radio calibration card has not been created.
        /// </summary>
        public void UpdateRadioCalFinalStatusText()
        {
            if (_radioCalibCard.IsValueCreated)
                RadioCalibCard.UpdateRadioCalFinalStatusText();
        }
        public bool IsAccelCalRunning => _accelCalibCard.IsValueCreated && AccelCalibCard.IsAccelCalRunning;
        /// <summary>
        /// Settable timestamp that starts at DateTime.MinValue. Nothing in this class reads or
        /// changes it after initialization.
        /// </summary>
        public DateTime LastRadioCalTextUpdateTime { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Only stores the factories; no card is constructed here. Each factory captures
        /// mainViewModel, so every card shares the same MainViewModel.
        /// </summary>
        public SetupViewModel(MainViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;
            _hardwareIdCard = new Lazy<HardwareIdCardViewModel>(() => new HardwareIdCardViewModel(mainViewModel));
            _geoFenceCard = new Lazy<GeoFenceCardViewModel>(() => new GeoFenceCardViewModel(mainViewModel));
            _escCalibCard = new Lazy<EscCalibCardViewModel>(() => new EscCalibCardViewModel(mainViewModel));
            _failsafeCard = new Lazy<FailsafeCardViewModel>(() => new FailsafeCardViewModel(mainViewModel));
            _flightModesCard = new Lazy<FlightModesCardViewModel>(() => new FlightModesCardViewModel(mainViewModel));
            _compassCard = new Lazy<CompassCardViewModel>(() => new CompassCardViewModel(mainViewModel));
            _frameTypeCard = new Lazy<FrameTypeCardViewModel>(() => new FrameTypeCardViewModel(mainViewModel));
            _radioCalibCard = new Lazy<RadioCalibCardViewModel>(() => new RadioCalibCardViewModel(mainViewModel));
            _accelCalibCard = new Lazy<AccelCalibCardViewModel>(() => new AccelCalibCardViewModel(mainViewModel));
            _pidTuningCard = new Lazy<PidTuningCardViewModel>(() => new PidTuningCardViewModel(mainViewModel));
            _motorTestCard = new Lazy<MotorTestCardViewModel>(() => new MotorTestCardViewModel(mainViewModel));
            _batteryMonitorCard = new Lazy<BatteryMonitorCardViewModel>(() => new BatteryMonitorCardViewModel(mainViewModel));
            _servoOutputCard = new Lazy<ServoOutputCardViewModel>(() => new ServoOutputCardViewModel(mainViewModel));
            _sitlCard = new Lazy<SitlSimulationCardViewModel>(() => new SitlSimulationCardViewModel(mainViewModel));
            _ntripRtkCard = new Lazy<NtripRtkCardViewModel>(() => new NtripRtkCardViewModel(mainViewModel));
            _antennaCard = new Lazy<AntennaCardViewModel>(() => new AntennaCardViewModel(mainViewModel));
            _insPositionCard = new Lazy<InsPositionCardViewModel>(() => new InsPositionCardViewModel(mainViewModel));
            _serialPortsCard = new Lazy<SerialPortsCardViewModel>(() => new SerialPortsCardViewModel(mainViewModel));
            _joystickCard = new Lazy<JoystickCardViewModel>(() => new JoystickCardViewModel(mainViewModel));
            _gimbalCard = new Lazy<GimbalCardViewModel>(() => new GimbalCardViewModel(mainViewModel));
            _compassMotCard = new Lazy<CompassMotCardViewModel>(() => new CompassMotCardViewModel(mainViewModel));

            // List order is the order both activation loops visit the cards. Each section name
            // appears once, so at most one card is expanded per pass.
            _sectionCards = new List<(string, Func<bool>, Func<CardViewModelBase>)>
            {
                ("FrameType", () => _frameTypeCard.IsValueCreated, () => FrameTypeCard),
                ("AccelCalib", () => _accelCalibCard.IsValueCreated, () => AccelCalibCard),
                ("Compass", () => _compassCard.IsValueCreated, () => CompassCard),
                ("RadioCalib", () => _radioCalibCard.IsValueCreated, () => RadioCalibCard),
                ("EscCalib", () => _escCalibCard.IsValueCreated, () => EscCalibCard),
                ("FlightModes", () => _flightModesCard.IsValueCreated, () => FlightModesCard),
                ("Failsafe", () => _failsafeCard.IsValueCreated, () => FailsafeCard),
                ("HardwareId", () => _hardwareIdCard.IsValueCreated, () => HardwareIdCard),
                ("GeoFence", () => _geoFenceCard.IsValueCreated, () => GeoFenceCard),
                ("PidTuning", () => _pidTuningCard.IsValueCreated, () => PidTuningCard),
                ("MotorTest", () => _motorTestCard.IsValueCreated, () => MotorTestCard),
                ("Battery", () => _batteryMonitorCard.IsValueCreated, () => BatteryMonitorCard),
                ("ServoOutput", () => _servoOutputCard.IsValueCreated, () => ServoOutputCard),
                ("SITL", () => _sitlCard.IsValueCreated, () => SitlCard),
                ("NtripRtk", () => _ntripRtkCard.IsValueCreated, () => NtripRtkCard),
                ("Antenna", () => _antennaCard.IsValueCreated, () => AntennaCard),
                ("InsPosition", () => _insPositionCard.IsValueCreated, () => InsPositionCard),
                ("SerialPorts", () => _serialPortsCard.IsValueCreated, () => SerialPortsCard),
                ("Joystick", () => _joystickCard.IsValueCreated, () => JoystickCard),
                ("Gimbal", () => _gimbalCard.IsValueCreated, () => GimbalCard),
                ("CompassMot", () => _compassMotCard.IsValueCreated, () => CompassMotCard),
            };

            // Subscribed last, after _sectionCards is filled, because the handler path ends in
            // UpdateCardActivation, which iterates that list.
            _mainViewModel.PropertyChanged += OnMainPropertyChanged;
        }

        /// <summary>
        /// Entry point for activation; outside a running Avalonia application it works
        /// synchronously, otherwise it defers to the UI thread.
        /// </summary>
        private void QueueCardActivation()
        {
            // With no Application.Current there is no app to post to, so the pass runs immediately
            // on the calling thread.
            if (Application.Current is null)
            {
                UpdateCardActivation();
                return;
            }

            // A pass is already pending and will read the latest MainViewModel state when it runs,
            // so a second post is unnecessary.
            if (_cardActivationQueued)
                return;

            _cardActivationQueued = true;
            Dispatcher.UIThread.Post(() =>
            {
                // The flag is cleared before the pass runs, so a property change raised during
                // UpdateCardActivation can queue a fresh pass instead of being lost.
                _cardActivationQueued = false;
                UpdateCardActivation();
            });
        }

        /// <summary>
        /// Performs the expand and collapse work that QueueCardActivation schedules.
        /// </summary>
        private void UpdateCardActivation()
        {
            // Leaving the setup view yields an empty section, which matches no entry, so every
            // created card collapses and none expands.
            var newSection = _mainViewModel.IsSetupView ? _mainViewModel.CurrentSetupSection : string.Empty;

            // First loop, collapse: checks isCreated before calling get, so collapsing never
            // builds a card. Example: moving from "Compass" to "RadioCalib" sets
            // CompassCard.IsCardExpanded to false, and any other created card is collapsed as
            // well.
            foreach (var (section, isCreated, get) in _sectionCards)
            {
                if (section != newSection && isCreated())
                    get().IsCardExpanded = false;
            }

            // Second loop, expand: get() creates the target card if needed. Running it after the
            // collapse loop means the old card is already collapsed when the new one opens. In the
            // example above, RadioCalibCard is created on first visit and expanded.
            foreach (var (section, _, get) in _sectionCards)
            {
                if (section == newSection)
                    get().IsCardExpanded = true;
            }
        }

        /// <summary>
        /// Ignores all other MainViewModel properties; only the two that decide which card should
        /// be open trigger activation.
        /// </summary>
        private void OnMainPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.IsSetupView)
                || e.PropertyName == nameof(MainViewModel.CurrentSetupSection))
            {
                QueueCardActivation();
            }
        }

        // Delegate connection/page properties to MainViewModel
        public bool IsConnected => _mainViewModel.IsConnected;
        /// <summary>
        /// These are read live from MainViewModel on each get. Change notification for them is
        /// raised only by NotifyConnectionChanged or NotifySetupSectionsChanged below.
        /// </summary>
        public bool IsFlightModesReady => _mainViewModel.IsFlightModesReady;
        public bool IsFailsafeReady => _mainViewModel.IsFailsafeReady;
        public bool IsParametersReady => _mainViewModel.IsParametersReady;
        public bool IsFrameTypeSelected => _mainViewModel.IsFrameTypeSelected;
        public bool IsAccelCalibSelected => _mainViewModel.IsAccelCalibSelected;
        public bool IsCompassSelected => _mainViewModel.IsCompassSelected;
        public bool IsRadioCalibSelected => _mainViewModel.IsRadioCalibSelected;
        public bool IsEscCalibSelected => _mainViewModel.IsEscCalibSelected;
        public bool IsFlightModesSelected => _mainViewModel.IsFlightModesSelected;
        public bool IsFailsafeSelected => _mainViewModel.IsFailsafeSelected;
        public bool IsHardwareIdSelected => _mainViewModel.IsHardwareIdSelected;
        public bool IsGeoFenceSelected => _mainViewModel.IsGeoFenceSelected;
        public bool IsPidTuningSelected => _mainViewModel.IsPidTuningSelected;
        public bool IsSitlSelected => _mainViewModel.IsSitlSelected;
        public bool IsNtripRtkSelected => _mainViewModel.IsNtripRtkSelected;
        public bool IsAntennaSelected => _mainViewModel.IsAntennaSelected;
        public bool IsInsPositionSelected => _mainViewModel.IsInsPositionSelected;
        public bool IsSerialPortsSelected => _mainViewModel.IsSerialPortsSelected;

        /// <summary>
        /// Only cards that already exist are refreshed. The compass card gets its general property
        /// refresh, while flight modes uses its dedicated method.
        /// </summary>
        public void NotifyFlightModesAndCompassChanged()
        {
            if (_flightModesCard.IsValueCreated) FlightModesCard.NotifyFlightModesAndCompassChanged();
            if (_compassCard.IsValueCreated) CompassCard.NotifyPropertiesChanged();
        }

        /// <summary>
        /// Skipped while the flight modes card does not exist.
        /// </summary>
        public void NotifyFltModeActiveSlotsChanged()
        {
            if (_flightModesCard.IsValueCreated) FlightModesCard.NotifyFltModeActiveSlotsChanged();
        }

        /// <summary>
        /// Raises change notification for the 15 selection flags above so sidebar and page bindings
        /// re-read MainViewModel. Card expansion is handled separately by OnMainPropertyChanged.
        /// </summary>
        public void NotifySetupSectionsChanged()
        {
            OnPropertyChanged(nameof(IsFrameTypeSelected));
            OnPropertyChanged(nameof(IsAccelCalibSelected));
            OnPropertyChanged(nameof(IsCompassSelected));
            OnPropertyChanged(nameof(IsRadioCalibSelected));
            OnPropertyChanged(nameof(IsEscCalibSelected));
            OnPropertyChanged(nameof(IsFlightModesSelected));
            OnPropertyChanged(nameof(IsFailsafeSelected));
            OnPropertyChanged(nameof(IsHardwareIdSelected));
            OnPropertyChanged(nameof(IsGeoFenceSelected));
            OnPropertyChanged(nameof(IsPidTuningSelected));
            OnPropertyChanged(nameof(IsSitlSelected));
            OnPropertyChanged(nameof(IsNtripRtkSelected));
            OnPropertyChanged(nameof(IsAntennaSelected));
            OnPropertyChanged(nameof(IsInsPositionSelected));
            OnPropertyChanged(nameof(IsSerialPortsSelected));
        }

        /// <summary>
        /// First raises this view model's own connection and readiness flags, then refreshes every
        /// card that already exists. Cards never opened are skipped and will read fresh state when
        /// they are created.
        /// </summary>
        public void NotifyConnectionChanged()
        {
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(IsFlightModesReady));
            OnPropertyChanged(nameof(IsFailsafeReady));
            OnPropertyChanged(nameof(IsParametersReady));

            // The hardware ID card rebuilds its IDs here rather than only re-raising property
            // notifications.
            if (_hardwareIdCard.IsValueCreated)
                HardwareIdCard.RefreshHardwareIds();

            if (_geoFenceCard.IsValueCreated) GeoFenceCard.NotifyPropertiesChanged();
            if (_escCalibCard.IsValueCreated) EscCalibCard.NotifyPropertiesChanged();
            if (_failsafeCard.IsValueCreated) FailsafeCard.NotifyPropertiesChanged();
            if (_flightModesCard.IsValueCreated) FlightModesCard.NotifyPropertiesChanged();
            if (_compassCard.IsValueCreated) CompassCard.NotifyPropertiesChanged();
            if (_frameTypeCard.IsValueCreated) FrameTypeCard.NotifyPropertiesChanged();
            if (_radioCalibCard.IsValueCreated) RadioCalibCard.NotifyPropertiesChanged();
            if (_accelCalibCard.IsValueCreated) AccelCalibCard.NotifyPropertiesChanged();
            if (_pidTuningCard.IsValueCreated) PidTuningCard.NotifyPropertiesChanged();
            if (_motorTestCard.IsValueCreated) MotorTestCard.NotifyPropertiesChanged();
            if (_batteryMonitorCard.IsValueCreated) BatteryMonitorCard.NotifyPropertiesChanged();
            if (_servoOutputCard.IsValueCreated) ServoOutputCard.NotifyPropertiesChanged();
            if (_sitlCard.IsValueCreated) SitlCard.NotifyPropertiesChanged();
            if (_ntripRtkCard.IsValueCreated) NtripRtkCard.NotifyPropertiesChanged();
            if (_antennaCard.IsValueCreated) AntennaCard.NotifyPropertiesChanged();
            if (_insPositionCard.IsValueCreated) InsPositionCard.NotifyPropertiesChanged();
            // The serial ports card is notified first and then re-synced from the current
            // parameters.
            if (_serialPortsCard.IsValueCreated) { SerialPortsCard.NotifyPropertiesChanged(); SerialPortsCard.SyncFromParameters(); }
        }

        /// <summary>
        /// No-op when the failsafe card has not been created.
        /// </summary>
        public void SyncFailsafeUiFromParameters()
        {
            if (_failsafeCard.IsValueCreated)
                FailsafeCard.SyncFailsafeUiFromParameters();
        }

        /// <summary>
        /// No-op when the frame type card has not been created.
        /// </summary>
        public void NotifyFrameProperties()
        {
            if (_frameTypeCard.IsValueCreated)
                FrameTypeCard.NotifyFrameProperties();
        }

        /// <summary>
        /// No-op when the frame type card has not been created.
        /// </summary>
        public void UpdateMotorPreview()
        {
            if (_frameTypeCard.IsValueCreated)
                FrameTypeCard.UpdateMotorPreview();
        }

        /// <summary>
        /// A command acknowledgement that arrives before the accelerometer card exists is dropped
        /// rather than creating the card.
        /// </summary>
        public void HandleSimpleAccelCalAck(MAV_RESULT result)
        {
            if (_accelCalibCard.IsValueCreated)
                AccelCalibCard.HandleSimpleAccelCalAck(result);
        }

        /// <summary>
        /// Reports false without creating the accelerometer card.
        /// </summary>
        public bool IsSimpleCalRunning => _accelCalibCard.IsValueCreated && AccelCalibCard.IsSimpleCalRunning;

        /// <summary>
        /// Status text is passed on only when the accelerometer card exists; otherwise it is
        /// discarded.
        /// </summary>
        public void HandleAccelCalStatusText(string text)
        {
            if (_accelCalibCard.IsValueCreated)
                AccelCalibCard.HandleAccelCalStatusText(text);
        }

        /// <summary>
        /// Position updates are passed on only when the accelerometer card exists; otherwise they
        /// are discarded.
        /// </summary>
        public void HandleAccelCalPosition(int posVal)
        {
            if (_accelCalibCard.IsValueCreated)
                AccelCalibCard.HandleAccelCalPosition(posVal);
        }

        /// <summary>
        /// Magnetometer calibration progress is dropped unless the compass card has been created.
        /// </summary>
        public void HandleMagCalProgress(mavlink_mag_cal_progress_t p)
        {
            if (_compassCard.IsValueCreated)
                CompassCard.HandleMagCalProgress(p);
        }

        /// <summary>
        /// The final magnetometer calibration report is also dropped unless the compass card
        /// exists.
        /// </summary>
        public void HandleMagCalReport(mavlink_mag_cal_report_t r)
        {
            if (_compassCard.IsValueCreated)
                CompassCard.HandleMagCalReport(r);
        }
    }

    /// <summary>
    /// One sidebar entry. Title, icon and section are fixed at construction, while selection and
    /// dirty state are computed through delegates.
    /// </summary>
    public class SidebarItemViewModel : ObservableObject
    {
        /// <summary>
        /// Evaluated on every IsSelected read, so selection always reflects the state the delegate
        /// reads.
        /// </summary>
        private readonly Func<bool> _isSelectedFunc;
        /// <summary>
        /// Either reads the card's IsCardDirty or always returns false when no card was given.
        /// </summary>
        private readonly Func<bool> _isDirtyFunc;
        public string Title { get; init; }
        public string Icon { get; init; }
        public string Section { get; init; }
        /// <summary>
        /// The card argument is optional. Without one, the entry can never show as dirty and no
        /// event subscription is made.
        /// </summary>
        public SidebarItemViewModel(string title, string icon, string section, Func<bool> isSelectedFunc, CardViewModelBase? card = null)
        {
            Title = title; Icon = icon; Section = section; _isSelectedFunc = isSelectedFunc;
            if (card != null)
            {
                // Turns the card's IsCardDirty change into an IsDirty change on this item, so the
                // sidebar marker updates without a manual refresh.
                card.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(CardViewModelBase.IsCardDirty)) OnPropertyChanged(nameof(IsDirty)); };
                _isDirtyFunc = () => card.IsCardDirty;
            }
            else
                _isDirtyFunc = () => false;
        }
        /// <summary>
        /// Raises no change notification of its own; NotifyStateChanged must be called when
        /// selection changes.
        /// </summary>
        public bool IsSelected => _isSelectedFunc();
        public bool IsDirty => _isDirtyFunc();
        /// <summary>
        /// Forces bindings to re-read both computed flags, for example after the current section
        /// has changed.
        /// </summary>
        public void NotifyStateChanged()
        {
            OnPropertyChanged(nameof(IsSelected));
            OnPropertyChanged(nameof(IsDirty));
        }
    }
}
