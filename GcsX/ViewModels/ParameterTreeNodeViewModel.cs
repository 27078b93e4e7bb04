/*
 * Backs one node of a parameter tree, which is either a group with child nodes or a parameter
 * leaf. A leaf holds its current value, the value it was loaded with, an optional value read from
 * a file, and optional enum or bitmask options. Edits arrive as text through ValueText, or as an
 * option pick through SelectedOption and ToggleOption, which in turn write ValueText. ValueText
 * parses the text, stores the float, refreshes the bitmask labels, raises every dependent display
 * property and calls the constructor's callback with the node's path. Equality checks use
 * ValuesDiffer, so small float round-off does not count as a change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;

namespace GcsX.ViewModels;

public partial class ParameterTreeNodeViewModel : ViewModelBase
{
    /// <summary>
    /// Called only from the ValueText setter, and only when the parsed number differs or the text
    /// was normalized. Setting Value or calling UpdateValue never calls it.
    /// </summary>
    private readonly Action<string, float>? _onValueChanged;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _fullPath = string.Empty;

    [ObservableProperty]
    private bool _isParameter = false;

    [ObservableProperty]
    private string _defaultVal = string.Empty;

    [ObservableProperty]
    private string _units = string.Empty;

    [ObservableProperty]
    private string _optionsText = string.Empty;

    /// <summary>
    /// Decides whether Options is read as a single-choice list or as a set of bit flags, so both
    /// derived flags are re-raised.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasEnumOptions))]
    [NotifyPropertyChangedFor(nameof(HasBitmaskOptions))]
    private bool _isBitmask = false;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOptions))]
    [NotifyPropertyChangedFor(nameof(HasEnumOptions))]
    [NotifyPropertyChangedFor(nameof(HasBitmaskOptions))]
    private List<ParameterOption>? _options;

    [ObservableProperty]
    private string _description = string.Empty;

    public bool HasOptions => Options != null && Options.Count > 0;
    public bool HasEnumOptions => HasOptions && !IsBitmask;
    public bool HasBitmaskOptions => HasOptions && IsBitmask;
    
    /// <summary>
    /// Lists the options whose rounded key is a single bit that is set in the rounded Value.
    /// Example: Value 5 with keys 1 "[✓] A", 2 "[ ] B" and 4 "[✓] C" gives "A, C ▼". Keys such as 0
    /// or 3 are never listed.
    /// </summary>
    public string SelectedBitmaskText
    {
        get
        {
            if (!IsBitmask || Options == null || Options.Count == 0)
                return "None ▼";
                
            var selected = new List<string>();
            int intValue = (int)Math.Round(Value);
            
            foreach (var opt in Options)
            {
                // Power-of-two test: 4 & 3 is 0, so 4 passes, while 6 & 5 is 4, so 6 fails.
                int optInt = (int)Math.Round(opt.Key);
                // Check if it's a single power of two (not 0) AND it is set in intValue
                if (optInt > 0 && (optInt & (optInt - 1)) == 0 && (intValue & optInt) != 0)
                {
                    var text = opt.Value;
                    // Strip the [ ] or [✓] prefix for clean display
                    if (text.StartsWith("[✓] ")) text = text.Substring(4);
                    else if (text.StartsWith("[ ] ")) text = text.Substring(4);
                    
                    // Strip the optional prefix (e.g. "0:" or "1:")
                    int colonIdx = text.IndexOf(':');
                    // Everything up to and including the first colon is dropped, wherever that
                    // colon falls in the label.
                    if (colonIdx >= 0) text = text.Substring(colonIdx + 1).Trim();
                    
                    selected.Add(text);
                }
            }
            
            if (selected.Count == 0)
                return "None ▼";
                
            return string.Join(", ", selected) + " ▼";
        }
    }
    /// <summary>
    /// The "All" node is matched before the IsParameter check, so it keeps its own icon.
    /// </summary>
    public string Icon
        => FullPath switch
        {
            "All" => "📋",
            _ when IsParameter => "⚙\uFE0F",
            _ => "📁"
        };
    public string IconColor
        => FullPath switch
        {
            "All" => "#00FFC2",
            _ when IsParameter => "#00FFC2",
            _ => "#8E8E9F"
        };
    /// <summary>
    /// Returns the first option whose key is within 0.0001 of Value. In bitmask mode a combined
    /// value such as 3, with keys 1 and 2, matches no option and gives null.
    /// </summary>
    public ParameterOption? SelectedOption
    {
        get
        {
            if (Options == null || Options.Count == 0)
                return null;
            return Options.FirstOrDefault(o => Math.Abs(o.Key - Value) < 0.0001f);
        }
        // A null value is ignored. Bitmask mode toggles one bit: with Value 5, picking key 4 gives
        // 1 and picking key 2 gives 7, while key 0 clears everything. Enum mode writes the key
        // itself. Both go through ValueText, so parsing, notifications and the callback all apply.
        set
        {
            if (value != null)
            {
                if (IsBitmask)
                {
                    float optKey = value.Key;
                    int intValue = (int)Math.Round(Value);
                    int newValue;
                    if (optKey == 0)
                    {
                        newValue = 0; // Reset to 0
                    }
                    else
                    {
                        int optInt = (int)Math.Round(optKey);
                        if ((intValue & optInt) != 0)
                        {
                            newValue = intValue & ~optInt; // Remove bit
                        }
                        else
                        {
                            newValue = intValue | optInt; // Add bit
                        }
                    }
                    ValueText = newValue.ToString();
                }
                else
                {
                    ValueText = value.Key.ToString("0.####");
                }
                // Raised even when ValueText kept the same number, so bindings re-read the getter,
                // which may now return a different option or null.
                OnPropertyChanged(nameof(SelectedOption));
            }
        }
    }

    private float _originalValue;
    public float OriginalValue
    {
        get => _originalValue;
        set
        {
            // Changing the baseline does not touch Value. Only the comparison-based colors and
            // IsModified are refreshed.
            if (SetProperty(ref _originalValue, value))
            {
                OnPropertyChanged(nameof(OriginalValueText));
                OnPropertyChanged(nameof(IsModified));
                OnPropertyChanged(nameof(ValueColor));
                OnPropertyChanged(nameof(ValueBackground));
                OnPropertyChanged(nameof(OriginalValueColor));
                OnPropertyChanged(nameof(OriginalValueBackground));
            }
        }
    }

    public string OriginalValueText => OriginalValue.ToString("0.####");

    private float _value;
    public float Value
    {
        get => _value;
        set
        {
            if (SetProperty(ref _value, value))
            {
                // Writes the backing field directly, because the ValueText setter would reparse
                // the text and fire the callback.
                _valueText = value.ToString("0.####");
                UpdateBitmaskCheckmarks();
                OnPropertyChanged(nameof(ValueText));
                OnPropertyChanged(nameof(IsModified));
                OnPropertyChanged(nameof(IsOutOfRange));
                OnPropertyChanged(nameof(ValueColor));
                OnPropertyChanged(nameof(ValueBackground));
                OnPropertyChanged(nameof(OriginalValueColor));
                OnPropertyChanged(nameof(OriginalValueBackground));
                OnPropertyChanged(nameof(SelectedOption));
                OnPropertyChanged(nameof(IsFileValueDifferent));
                OnPropertyChanged(nameof(FileValueColor));
                OnPropertyChanged(nameof(FileValueBackground));
            }
        }
    }

    private float? _rangeMin;
    private float? _rangeMax;

    /// <summary>
    /// Strips redundant leading zeros: "007" becomes "7" and "-05" becomes "-5". "0", "-0" and
    /// "0.5" stay as they are, because the check needs a digit after the zero.
    /// </summary>
    private string NormalizeLeadingZeros(string val)
    {
        if (string.IsNullOrEmpty(val)) return val;
        while (val.Length > 1 && val[0] == '0' && char.IsDigit(val[1]))
            val = val.Substring(1);
        while (val.Length > 2 && val.StartsWith("-0") && char.IsDigit(val[2]))
            val = "-" + val.Substring(2);
        return val;
    }

    private string _valueText = "";
    public string ValueText
    {
        get => _valueText;
        set
        {
            string normalized = NormalizeLeadingZeros(value);
            // Forces the update branch even when the number is unchanged, so typing "05" over 5
            // rewrites the shown text to "5".
            bool isDisplayNormalized = (normalized != value);
            value = normalized;

            // Text that fails to parse leaves Value alone. Only ".", "-" or text ending in "." is
            // kept as partial input. Anything else, such as empty text or letters, is dropped
            // without a notification.
            if (string.IsNullOrWhiteSpace(value) || !float.TryParse(value, out float parsed))
            {
                if (value == "." || value == "-" || (value != null && value.EndsWith(".")))
                {
                    _valueText = value ?? "";
                    OnPropertyChanged(nameof(ValueText));
                }
                return;
            }

            // A real change updates the field and text together, then raises the same dependents
            // as the Value setter, and finally reports the path and new number.
            if (ValuesDiffer(_value, parsed) || isDisplayNormalized)
            {
                _value = parsed;
                _valueText = value;
                UpdateBitmaskCheckmarks();
                OnPropertyChanged(nameof(ValueText));
                OnPropertyChanged(nameof(Value));
                OnPropertyChanged(nameof(IsModified));
                OnPropertyChanged(nameof(IsOutOfRange));
                OnPropertyChanged(nameof(ValueColor));
                OnPropertyChanged(nameof(ValueBackground));
                OnPropertyChanged(nameof(OriginalValueColor));
                OnPropertyChanged(nameof(OriginalValueBackground));
                OnPropertyChanged(nameof(SelectedOption));
                OnPropertyChanged(nameof(IsFileValueDifferent));
                OnPropertyChanged(nameof(FileValueColor));
                OnPropertyChanged(nameof(FileValueBackground));

                _onValueChanged?.Invoke(FullPath, _value);
            }
            else
            {
                // Same number written differently, such as "5.0" while Value is 5: only the text
                // is stored, and there is no callback.
                if (_valueText != value)
                {
                    _valueText = value;
                    OnPropertyChanged(nameof(ValueText));
                }
            }
        }
    }

    /// <summary>
    /// Returns true when <paramref name="a"/> and <paramref name="b"/> differ by more than
    /// a tiny floating-point epsilon, so that inexact binary round-trips of the text
    /// value do not mark the parameter as modified with no real change.
    /// </summary>
    public static bool ValuesDiffer(float a, float b)
    {
        // The tolerance is relative, with a floor of 1e-9. For 1000 against 1000.0005 the
        // tolerance is 0.001, so they do not differ. For 0 against 1e-8 the floor applies, so they
        // do differ.
        float eps = Math.Max(1e-9f, 1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)));
        return Math.Abs(a - b) > eps;
    }

    /// <summary>
    /// Group nodes never count as modified, whatever their stored numbers are.
    /// </summary>
    public bool IsModified => IsParameter && ValuesDiffer(Value, OriginalValue);

    /// <summary>
    /// Stores the bounds and refreshes the warning. Afterwards IsOutOfRange is re-raised only when
    /// the value changes.
    /// </summary>
    public void SetRange(float? min, float? max)
    {
        _rangeMin = min;
        _rangeMax = max;
        OnPropertyChanged(nameof(IsOutOfRange));
        OnPropertyChanged(nameof(RangeWarningText));
    }

    public bool IsOutOfRange =>
        IsParameter && Utils.ParameterRange.IsOutside(_value, _rangeMin, _rangeMax);

    /// <summary>
    /// Formats the same bounds that IsOutOfRange checks.
    /// </summary>
    public string RangeWarningText =>
        "권장 범위 " + Utils.ParameterRange.Format(_rangeMin, _rangeMax) + " 밖의 값";

    /// <summary>
    /// Parsed once and shared by every node instead of being created per binding read.
    /// </summary>
    private static readonly IBrush ModifiedValueColorBrush = Avalonia.Media.Brush.Parse("#FF4F5E");
    private static readonly IBrush NormalValueColorBrush = Avalonia.Media.Brush.Parse("#00E5FF");
    private static readonly IBrush ModifiedValueBgBrush = Avalonia.Media.Brush.Parse("#4D1C22");
    
    public IBrush ValueColor => IsModified ? ModifiedValueColorBrush : NormalValueColorBrush;
    public IBrush ValueBackground => IsModified ? ModifiedValueBgBrush : Brushes.Transparent;

    private static readonly IBrush ModifiedOriginalColorBrush = Avalonia.Media.Brush.Parse("#86EFAC");
    private static readonly IBrush NormalOriginalColorBrush = Avalonia.Media.Brush.Parse("#E1E1E6");
    private static readonly IBrush ModifiedOriginalBgBrush = Avalonia.Media.Brush.Parse("#1E4629");

    public IBrush OriginalValueColor => IsModified ? ModifiedOriginalColorBrush : NormalOriginalColorBrush;
    public IBrush OriginalValueBackground => IsModified ? ModifiedOriginalBgBrush : Brushes.Transparent;

    private float? _fileValue;
    public float? FileValue
    {
        get => _fileValue;
        set
        {
            if (SetProperty(ref _fileValue, value))
            {
                OnPropertyChanged(nameof(FileValueText));
                OnPropertyChanged(nameof(IsFileValueDifferent));
                OnPropertyChanged(nameof(HasFractionalFileValue));
                OnPropertyChanged(nameof(FileValueColor));
                OnPropertyChanged(nameof(FileValueBackground));
            }
        }
    }

    public string FileValueText => FileValue?.ToString("0.####") ?? string.Empty;

    /// <summary>
    /// False when no file value has been loaded.
    /// </summary>
    public bool IsFileValueDifferent =>
        FileValue.HasValue && ValuesDiffer(Value, FileValue.Value);

    /// <summary>
    /// True only for option-based parameters whose file value is not a whole number. For example
    /// 2.5 gives true, while 3.0000001 falls within 1e-6 and gives false.
    /// </summary>
    public bool HasFractionalFileValue =>
        FileValue.HasValue && HasOptions &&
        Math.Abs(FileValue.Value - MathF.Round(FileValue.Value)) > 1e-6f;

    private static readonly IBrush DifferentFileColorBrush = Avalonia.Media.Brush.Parse("#38BDF8");
    private static readonly IBrush SameFileColorBrush = Avalonia.Media.Brush.Parse("#E1E1E6");
    private static readonly IBrush DifferentFileBgBrush = Avalonia.Media.Brush.Parse("#1D3B54");

    public IBrush FileValueColor => IsFileValueDifferent ? DifferentFileColorBrush : SameFileColorBrush;
    public IBrush FileValueBackground => IsFileValueDifferent ? DifferentFileBgBrush : Brushes.Transparent;

    [ObservableProperty]
    private bool _isExpanded = false;

    public ObservableCollection<ParameterTreeNodeViewModel> Children { get; } = new();

    public ParameterTreeNodeViewModel()
    {
        // Parameterless constructor needed for AXAML compiler to compile DataType bindings
    }

    /// <summary>
    /// Assigns the backing fields directly, so construction raises no value notifications and never
    /// calls the callback. The original and current values start equal, so IsModified is false.
    /// </summary>
    public ParameterTreeNodeViewModel(string name, string fullPath, bool isParameter = false, float value = 0f, Action<string, float>? onValueChanged = null)
    {
        Name = name;
        FullPath = fullPath;
        IsParameter = isParameter;
        _originalValue = value;
        _value = value;
        _valueText = value.ToString("0.####");
        _onValueChanged = onValueChanged;
    }

    /// <summary>
    /// Rebases the node on a new number: after both setters run, IsModified is false and the
    /// callback has not been called.
    /// </summary>
    public void UpdateValue(float newValue)
    {
        OriginalValue = newValue;
        Value = newValue;
    }

    /// <summary>
    /// Rewrites the label of each single-bit option with a checked or unchecked prefix that matches
    /// Value. Any existing prefix is stripped first, so repeated calls never stack prefixes.
    /// Combined or zero keys are left untouched.
    /// </summary>
    public void UpdateBitmaskCheckmarks()
    {
        if (!IsBitmask || Options == null) return;
        
        int intValue = (int)Math.Round(Value);
        foreach (var opt in Options)
        {
            int optInt = (int)Math.Round(opt.Key);
            if (optInt > 0 && (optInt & (optInt - 1)) == 0)
            {
                bool isSet = (intValue & optInt) != 0;
                var text = opt.Value;
                if (text.StartsWith("[✓] ") || text.StartsWith("[ ] "))
                {
                    text = text.Substring(4);
                }
                // Assigning through ParameterOption.Value raises its change event, so list items
                // showing the label refresh.
                opt.Value = isSet ? $"[✓] {text}" : $"[ ] {text}";
            }
        }
        OnPropertyChanged(nameof(SelectedBitmaskText));
    }

    /// <summary>
    /// The generated command passes the chosen option to the SelectedOption setter, which toggles a
    /// bit or selects a value.
    /// </summary>
    [RelayCommand]
    private void ToggleOption(ParameterOption option)
    {
        SelectedOption = option; // Handled by SelectedOption.set with bitwise logic
    }
}

/// <summary>
/// Pairs a fixed numeric key with a label that can change. UpdateBitmaskCheckmarks rewrites that
/// label, and the change is observable.
/// </summary>
public class ParameterOption : ObservableObject
{
    public float Key { get; }

    private string _value = string.Empty;
    public string Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }

    public ParameterOption(float key, string value)
    {
        Key = key;
        Value = value;
    }

    // Combo boxes without an item template (the PID card's RC-option lists) show this text.
    public override string ToString() => Value;
}
