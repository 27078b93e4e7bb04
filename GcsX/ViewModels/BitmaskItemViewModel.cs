/*
 * Represents one bit of a bitmask as a checkable item, and runs a caller-supplied callback each
 * time its checked state actually changes.
 */
using System;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GcsX.ViewModels
{
    public class BitmaskItemViewModel : ViewModelBase
    {
        private readonly System.Action _onChanged;

        public int Bit { get; }
        public string Description { get; }

        private bool _isChecked;
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // SetProperty returns false when the value is unchanged, so re-setting the same
                // state does not run the callback.
                if (SetProperty(ref _isChecked, value))
                {
                    _onChanged?.Invoke();
                }
            }
        }

        public BitmaskItemViewModel(int bit, string description, bool isChecked, System.Action onChanged)
        {
            Bit = bit;
            Description = description;
            // Assigns the field directly, so construction neither raises a notification nor runs
            // the callback.
            _isChecked = isChecked;
            _onChanged = onChanged;
        }
    }
}
