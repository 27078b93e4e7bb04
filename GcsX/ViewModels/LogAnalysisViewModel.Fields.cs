using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GcsX.ViewModels;

/// <summary>
/// Named graph profiles — one-click access to fields that are always logged,
/// so common analysis doesn't require hunting through the field tree.
/// </summary>
public class GraphProfile
{
    public string Name { get; }
    public string[] Fields { get; }

    public GraphProfile(string name, params string[] fields)
    {
        Name = name;
        // The array is stored as passed, so a caller that keeps the params array can still change
        // the profile's fields.
        Fields = fields;
    }

    public override string ToString() => Name;
}

/// <summary>
/// Group of fields from a single log message type (e.g. ATT, GPS).
/// </summary>
public class LogMessageGroupViewModel : ObservableObject
{
    public string Name { get; }
    public ObservableCollection<LogFieldViewModel> Fields { get; } = new();

    private bool _isExpanded;
    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    private readonly LogAnalysisViewModel _parent;

    public LogMessageGroupViewModel(string name, LogAnalysisViewModel parent)
    {
        Name = name;
        _parent = parent;
    }
}

/// <summary>
/// Individual field with its time-series data.
/// </summary>
public class LogFieldViewModel : ObservableObject
{
    public string Name { get; }
    public string? Description { get; }
    /// <summary>
    /// Uses the owning group's name, so "ATT.Roll" style names stay unique across message types.
    /// </summary>
    public string FullName => $"{_group.Name}.{Name}";
    public List<double> Values { get; }
    public List<double> Timestamps { get; }

    private bool _isChecked;
    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // Only a real change notifies the parent, so setting the same value twice never
            // re-triggers chart updates.
            if (SetProperty(ref _isChecked, value))
                _parent.OnFieldCheckStateChanged(this);
        }
    }

    private readonly LogMessageGroupViewModel _group;
    private readonly LogAnalysisViewModel _parent;

    public LogFieldViewModel(string name, List<double> values, List<double> timestamps, LogMessageGroupViewModel group, LogAnalysisViewModel parent, string? description = null)
    {
        Name = name;
        Description = description;
        Values = values;
        Timestamps = timestamps;
        _group = group;
        _parent = parent;

        // Parse enum value labels from description lines of the form "N:label"
        if (description != null)
        {
            _valueLabelMap = new();
            foreach (var line in description.Split('\n'))
            {
                var colonIdx = line.IndexOf(':');
                // A colon at index 0 or a non-integer prefix is skipped; a repeated number keeps
                // the last label.
                if (colonIdx > 0 && int.TryParse(line.Substring(0, colonIdx).Trim(), out var num))
                    _valueLabelMap[num] = line.Substring(colonIdx + 1).Trim();
            }
            // Null rather than empty lets FormatValue skip the lookup for fields without enum
            // labels.
            if (_valueLabelMap.Count == 0) _valueLabelMap = null;
        }
    }

    private Dictionary<int, string>? _valueLabelMap;

    /// <summary>Format a value with its enum label if available.</summary>
    public string FormatValue(double value)
    {
        if (_valueLabelMap != null)
        {
            var intVal = (int)Math.Round(value);
            // Only near-integers get a label: 2.004 shows "2 (label)", while 2.4 falls through to
            // "2.400".
            if (Math.Abs(value - intVal) < 0.01 && _valueLabelMap.TryGetValue(intVal, out var label))
                return $"{intVal} ({label})";
        }
        return value.ToString("F3");
    }
}

/// <summary>
/// A series that can be added to the chart.
/// </summary>
public partial class ChartSeriesViewModel : ObservableObject
{
    public LogFieldViewModel Field { get; }
    public string Color { get; }

    [ObservableProperty] private bool _isSelected;

    public double MinValue { get; }
    public double MaxValue { get; }

    public ChartSeriesViewModel(LogFieldViewModel field, string color)
    {
        Field = field;
        Color = color;
        // With no samples MinValue and MaxValue both stay 0, since Min and Max throw on an empty
        // list.
        if (field.Values.Count > 0)
        {
            MinValue = field.Values.Min();
            MaxValue = field.Values.Max();
        }
    }
}
