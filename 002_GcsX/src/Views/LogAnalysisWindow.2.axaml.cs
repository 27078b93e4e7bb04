using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using GcsX.Services;
using GcsX.ViewModels;

namespace GcsX.Views;

public partial class LogAnalysisWindow : Window
{
    private void add(byte g, string t)
    {
        var item = new TypeItem(t, 0, Groups[g])
        {
            IsChecked = t == "CTL",
            CanGroupSelect = false
        };
        item.PropertyChanged += Item_PropertyChanged;
        Groups[g].Types.Add(item);
    }
}

public partial class Group : ObservableObject
{
    public bool? GroupCheck;
    public bool CanGroupSelect = true;

    public Group(string name, byte id)
    {
        Name = name;
        ID = id;
    }

    [ObservableProperty]
    public partial string Name { get; set; }

    [ObservableProperty]
    public partial bool CanDelete { get; set; }

    public byte ID { get; set; }
    public List<TypeItem> Types { get; set; } = new();

    [ObservableProperty]
    public partial bool? IsChecked { get; set; }

    [ObservableProperty]
    public partial bool GroupExpand { get; set; }

    [ObservableProperty]
    public partial string Preview { get; set; } = "None";

    public void UpdateHeader()
    {
        GroupCheck = IsChecked;
        if (Types.Count == 0) return;

        foreach (var t in Types)
        {
            // Group 0 items copy the header state, including null. In numbered groups an item is
            // checked when its owning group's ID equals this one or the header is fully checked.
            t.IsChecked = ID == 0 ? GroupCheck : ID == t.Group.ID || GroupCheck == true;
        }

        var preview = string.Join(", ", Types.Where(t => t.IsChecked == true).Select(t => t.Type));
        // Long previews are cut to 16 characters plus "...". For example, "VSTA, GPS1, GPS2" is
        // exactly 16 characters and stays whole, while "VSTA, GPS1, GPS2, CMPS" becomes "VSTA,
        // GPS1, GPS2...".
        Preview = string.IsNullOrWhiteSpace(preview) ? "None" : preview.Length > 16 ? preview[..16] + "..." : preview;
        IsChecked = GroupCheck;
    }

    public void UpdateTypes(TypeItem t)
    {
        // Group 0 items keep no flags or preview here.
        if (ID == 0) return;
        // A checked item is taken out of group-wide selection until it is unchecked.
        t.CanGroupSelect = t.IsChecked != true;
        // A checked item records this group's ID in GroupFlag, and an unchecked one is reset to 0.
        t.GroupFlag = t.IsChecked == true ? ID : (byte)0;

        if (Types.Count == 0) return;

        var preview = string.Join(", ", Types.Where(t => t.IsChecked == true).Select(t => t.Type));
        Preview = string.IsNullOrWhiteSpace(preview) ? "None" : preview.Length > 16 ? preview[..16] + "..." : preview;
    }
}

public partial class TypeItem : ObservableObject
{
    public TypeItem(string type, byte typeByte, Group group)
    {
        Type = type;
        TypeByte = typeByte;
        Group = group;
    }

    [ObservableProperty]
    public partial bool? IsChecked { get; set; }

    [ObservableProperty]
    public partial bool CanGroupSelect { get; set; } = true;

    public byte Flag { get; set; }
    public byte GroupFlag { get; set; }
    public string Type { get; set; }
    public byte TypeByte { get; set; }
    public Group Group { get; set; }
}
