/*
 * View model rows for a servo output card. Each ServoChannel holds five trackable parameter values
 * registered with its parent card, plus a live output position. The function, min, trim, max and
 * reverse setters write the trackable value, raise change notifications and report a SERVO{n}_*
 * parameter change to the parent. Reset loads values without reporting them. ServoFunction is the
 * value/label pair used for function selection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GcsX.Utils;

namespace GcsX.ViewModels
{
    public class ServoChannel : ObservableObject
    {
        /// <summary>
        /// Supplies the function option list, registers the trackables and receives every parameter
        /// change this channel reports.
        /// </summary>
        private readonly ServoOutputCardViewModel _parent;
        private ushort _position;

        public int ChannelNumber { get; }
        public string ChannelLabel => ChannelNumber.ToString();

        /// <summary>
        /// Starts true, so a channel counts as available until something sets it otherwise.
        /// </summary>
        private bool _isAvailable = true;
        public bool IsAvailable
        {
            get => _isAvailable;
            set => SetProperty(ref _isAvailable, value);
        }

        // Trackable Properties
        public TrackableProperty<int> FunctionTrackable { get; }
        public TrackableProperty<int> MinTrackable { get; }
        public TrackableProperty<int> TrimTrackable { get; }
        public TrackableProperty<int> MaxTrackable { get; }
        public TrackableProperty<int> ReverseTrackable { get; }

        // Non-trackable real-time position
        public ushort Position 
        { 
            get => _position; 
            set 
            { 
                // ProgressBarValue is derived from Position, so it is re-notified only when the
                // stored value actually changed.
                if (SetProperty(ref _position, value))
                {
                    OnPropertyChanged(nameof(ProgressBarValue));
                }
            }
        }

        /// <summary>
        /// Clamps only the low end at 800: a position of 0 shows as 800, while 1500 passes through
        /// unchanged. There is no upper clamp.
        /// </summary>
        public ushort ProgressBarValue => Position >= 800 ? Position : (ushort)800;

        public int Function
        {
            get => FunctionTrackable.Value;
            set
            {
                // The equality guard keeps a set to the same value from sending a parameter change
                // to the parent.
                if (FunctionTrackable.Value != value)
                {
                    FunctionTrackable.Value = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(SelectedFunction));
                    // The parameter name is built from the channel number; channel 3 gives
                    // "SERVO3_FUNCTION".
                    _parent.OnParameterChanged($"SERVO{ChannelNumber}_FUNCTION", value);
                }
            }
        }

        public ServoFunction? SelectedFunction
        {
            get
            {
                int currentVal = Function;
                // A value missing from the options list is shown as a new ServoFunction labelled
                // "Unknown". The getter therefore never returns null, though it builds a fresh
                // instance on each such read.
                return _parent.FunctionOptions.FirstOrDefault(o => o.Value == currentVal) ?? new ServoFunction(currentVal, "Unknown");
            }
            set
            {
                // Null selections are ignored. Assigning Function already raises SelectedFunction,
                // so the notification below is a second one.
                if (value != null && Function != value.Value)
                {
                    Function = value.Value;
                    OnPropertyChanged(); // Notify that the Selected property changed
                }
            }
        }

        public int Min
        {
            get => MinTrackable.Value;
            set
            {
                if (MinTrackable.Value != value)
                {
                    MinTrackable.Value = value;
                    OnPropertyChanged();
                    _parent.OnParameterChanged($"SERVO{ChannelNumber}_MIN", value);
                }
            }
        }

        public int Trim
        {
            get => TrimTrackable.Value;
            set
            {
                if (TrimTrackable.Value != value)
                {
                    TrimTrackable.Value = value;
                    OnPropertyChanged();
                    _parent.OnParameterChanged($"SERVO{ChannelNumber}_TRIM", value);
                }
            }
        }

        public int Max
        {
            get => MaxTrackable.Value;
            set
            {
                if (MaxTrackable.Value != value)
                {
                    MaxTrackable.Value = value;
                    OnPropertyChanged();
                    _parent.OnParameterChanged($"SERVO{ChannelNumber}_MAX", value);
                }
            }
        }

        public bool IsReversed
        {
            // Any stored value other than exactly 1 reads as not reversed.
            get => ReverseTrackable.Value == 1;
            set
            {
                int val = value ? 1 : 0;
                if (ReverseTrackable.Value != val)
                {
                    ReverseTrackable.Value = val;
                    OnPropertyChanged();
                    // Reported as 1 or 0, for example SERVO5_REVERSED = 1.
                    _parent.OnParameterChanged($"SERVO{ChannelNumber}_REVERSED", val);
                }
            }
        }

        public ServoChannel(ServoOutputCardViewModel parent, int channelNumber)
        {
            _parent = parent;
            ChannelNumber = channelNumber;
            
            // These are the defaults until Reset runs: function 0, range 1100/1500/1900, not
            // reversed. Every channel registers its five trackables in this same order.
            FunctionTrackable = parent.RegisterTrackableInternal(0);
            MinTrackable = parent.RegisterTrackableInternal(1100);
            TrimTrackable = parent.RegisterTrackableInternal(1500);
            MaxTrackable = parent.RegisterTrackableInternal(1900);
            ReverseTrackable = parent.RegisterTrackableInternal(0);
        }

        /// <summary>
        /// Loads a full set of values. Each trackable is reset and every bound property is
        /// re-notified, including SelectedFunction. _parent.OnParameterChanged is never called
        /// here, so a load produces no parameter change reports.
        /// </summary>
        public void Reset(int function, int min, int trim, int max, int reverse)
        {
            FunctionTrackable.Reset(function);
            MinTrackable.Reset(min);
            TrimTrackable.Reset(trim);
            MaxTrackable.Reset(max);
            ReverseTrackable.Reset(reverse);
            
            // Notify visual update
            OnPropertyChanged(nameof(Function));
            OnPropertyChanged(nameof(SelectedFunction));
            OnPropertyChanged(nameof(Min));
            OnPropertyChanged(nameof(Trim));
            OnPropertyChanged(nameof(Max));
            OnPropertyChanged(nameof(IsReversed));
        }

        /// <summary>
        /// Raises Position and ProgressBarValue without changing _position, so bindings refresh
        /// even when the Position setter would see no change.
        /// </summary>
        public void NotifyPositionChanged()
        {
            OnPropertyChanged(nameof(Position));
            OnPropertyChanged(nameof(ProgressBarValue));
        }
    }

    /// <summary>
    /// An entry pairing a function value with its label; ToString formats it as "value: name", so
    /// value 4 with name X gives "4: X".
    /// </summary>
    public class ServoFunction
    {
        public int Value { get; }
        public string Name { get; }

        public ServoFunction(int value, string name)
        {
            Value = value;
            Name = name;
        }

        public override string ToString()
        {
            return $"{Value}: {Name}";
        }
    }
}
