using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GcsX.Utils;

/// <summary>
/// A card value that remembers its baseline (the last synced or committed value, OriginalValue)
/// and reports IsDirty while the edited Value differs from it.
/// </summary>
public sealed class TrackableProperty<T> : ObservableObject, ITrackableProperty
{
    private T _value;
    private T _originalValue;

    public TrackableProperty(T initial)
    {
        _value = initial;
        _originalValue = initial;
    }

    public T Value
    {
        get => _value;
        set => Set(value, _originalValue);
    }

    public T OriginalValue => _originalValue;

    public bool IsDirty => !EqualityComparer<T>.Default.Equals(_value, _originalValue);

    /// <summary>Accepts the current value as the baseline; raises IsDirty but no Value change.</summary>
    public void Commit() => Set(_value, _value);

    public void Rollback() => Set(_originalValue, _originalValue);

    /// <summary>Sets value and baseline together, e.g. after a read from the vehicle.</summary>
    public void Reset(T value) => Set(value, value);

    private void Set(T value, T original)
    {
        bool wasDirty = IsDirty;
        _originalValue = original;
        SetProperty(ref _value, value, nameof(Value));
        if (wasDirty != IsDirty)
            OnPropertyChanged(nameof(IsDirty));
    }
}
