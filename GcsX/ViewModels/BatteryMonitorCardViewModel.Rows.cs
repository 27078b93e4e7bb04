/*
 * Lets one UI template edit either of two batteries on the same card. BatteryMonitorOption pairs a
 * number with a display label. Each BatteryMonitorRow or BatteryCalibrationRow stores no values of
 * its own. It holds the parent BatteryMonitorCardViewModel and an Id: Id 1 reads and writes the
 * parent's first-battery properties, and any other Id reads and writes the second-battery ones.
 * Rows do not listen to the parent, so after the parent's values change elsewhere, Refresh must be
 * called for bindings on the row to see the change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX.Utils;

namespace GcsX.ViewModels
{
    public sealed class BatteryMonitorOption
    {
        public BatteryMonitorOption(int value, string name)
        {
            Value = value;
            // The label joins the number and the name, so value 3 with name "X" gives "3: X".
            Label = $"{value}: {name}";
        }

        public int Value { get; }
        public string Label { get; }

        /// <summary>
        /// Returning Label lets controls that show an item's string form display the label without
        /// a template.
        /// </summary>
        public override string ToString() => Label;
    }

    public class BatteryMonitorRow : ObservableObject
    {
        /// <summary>
        /// Every row property reads and writes through this reference, so two rows with the same Id
        /// edit the same values.
        /// </summary>
        private readonly BatteryMonitorCardViewModel _parent;

        public int Id { get; }
        public string Name => $"Battery {Id}";

        public BatteryMonitorRow(BatteryMonitorCardViewModel parent, int id)
        {
            _parent = parent;
            Id = id;
        }

        public int MonitorIndex
        {
            // Only Id 1 selects the first battery; 0, 2 or any other Id all map to the second.
            get => Id == 1 ? _parent.MonitorIndex : _parent.Monitor2Index;
            set
            {
                if (Id == 1) _parent.MonitorIndex = value;
                else _parent.Monitor2Index = value;
                // The notification is raised after the parent is written, so bindings on this row
                // re-read the new value through the parent.
                OnPropertyChanged(nameof(MonitorIndex));
            }
        }

        public int SensorIndex
        {
            get => Id == 1 ? _parent.SensorIndex : _parent.Sensor2Index;
            set
            {
                if (Id == 1) _parent.SensorIndex = value;
                else _parent.Sensor2Index = value;
                OnPropertyChanged(nameof(SensorIndex));
            }
        }

        public int HwVerIndex
        {
            get => Id == 1 ? _parent.HwVerIndex : _parent.HwVer2Index;
            set
            {
                if (Id == 1) _parent.HwVerIndex = value;
                else _parent.HwVer2Index = value;
                OnPropertyChanged(nameof(HwVerIndex));
            }
        }

        public float Capacity
        {
            get => Id == 1 ? _parent.BattCapacity : _parent.Batt2Capacity;
            set
            {
                if (Id == 1) _parent.BattCapacity = value;
                else _parent.Batt2Capacity = value;
                OnPropertyChanged(nameof(Capacity));
            }
        }

        /// <summary>
        /// Needed after the parent's values change by means other than this row's setters, because
        /// the row never subscribes to the parent's notifications.
        /// </summary>
        public void Refresh()
        {
            OnPropertyChanged(nameof(MonitorIndex));
            OnPropertyChanged(nameof(SensorIndex));
            OnPropertyChanged(nameof(HwVerIndex));
            OnPropertyChanged(nameof(Capacity));
        }
    }

    public class BatteryCalibrationRow : ObservableObject
    {
        private readonly BatteryMonitorCardViewModel _parent;

        public int Id { get; }
        public string Name => $"Battery {Id}";

        public BatteryCalibrationRow(BatteryMonitorCardViewModel parent, int id)
        {
            _parent = parent;
            Id = id;
        }

        public double MeasuredVoltage
        {
            get => Id == 1 ? _parent.MeasuredBatteryVoltage : _parent.MeasuredBatteryVoltage2;
            set
            {
                if (Id == 1) _parent.MeasuredBatteryVoltage = value;
                else _parent.MeasuredBatteryVoltage2 = value;
                OnPropertyChanged(nameof(MeasuredVoltage));
            }
        }

        /// <summary>
        /// Read-only pass-through with no setter, so bindings only pick up a new reading when
        /// Refresh runs.
        /// </summary>
        public double LiveVoltage => Id == 1 ? _parent.BatteryVoltageLive : _parent.Battery2VoltageLive;

        public float VoltMult
        {
            get => Id == 1 ? _parent.BattVoltMult : _parent.Batt2VoltMult;
            set
            {
                if (Id == 1) _parent.BattVoltMult = value;
                else _parent.Batt2VoltMult = value;
                OnPropertyChanged(nameof(VoltMult));
            }
        }

        public double MeasuredCurrent
        {
            get => Id == 1 ? _parent.MeasuredCurrent : _parent.MeasuredCurrent2;
            set
            {
                if (Id == 1) _parent.MeasuredCurrent = value;
                else _parent.MeasuredCurrent2 = value;
                OnPropertyChanged(nameof(MeasuredCurrent));
            }
        }

        public double LiveCurrent => Id == 1 ? _parent.BatteryCurrentLive : _parent.Battery2CurrentLive;

        public float AmpPerVlt
        {
            get => Id == 1 ? _parent.BattAmpPerVlt : _parent.Batt2AmpPerVlt;
            set
            {
                if (Id == 1) _parent.BattAmpPerVlt = value;
                else _parent.Batt2AmpPerVlt = value;
                OnPropertyChanged(nameof(AmpPerVlt));
            }
        }

        /// <summary>
        /// Covers the live voltage and current as well as the editable values, so one call updates
        /// every binding on a calibration row.
        /// </summary>
        public void Refresh()
        {
            OnPropertyChanged(nameof(MeasuredVoltage));
            OnPropertyChanged(nameof(LiveVoltage));
            OnPropertyChanged(nameof(VoltMult));
            OnPropertyChanged(nameof(MeasuredCurrent));
            OnPropertyChanged(nameof(LiveCurrent));
            OnPropertyChanged(nameof(AmpPerVlt));
        }
    }
}
