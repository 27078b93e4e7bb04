/*
 * Builds the log-analysis window's type groups and wires them to the shared main view model. The
 * constructor fills each group with one checkbox item per vehicle-status and flight-status type
 * and registers the groups in the IO store settings. Closing removes them from the settings again.
 * Opening asks for an analysis file name and, only once one is chosen, fills the tree with a "View
 * All" entry followed by the groups. Group and TypeItem keep the check state, owning-group flag
 * and preview text in step.
 */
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
    public LogAnalysisWindow()
    {
        InitializeComponent();
        DataContext = MainWindow.Instance.DataContext;
        if (DataContext is not MainDockViewModel) return;

        (DataContext as MainDockViewModel)!.DataStatus.ConnectionSettings = App.Settings.ConnectionSettings;

        // Both sources supply the type lists that every numbered group repeats.
        var vs = (DataContext as MainDockViewModel)!.DataStatus.VehicleStatus;
        var fs = (DataContext as MainDockViewModel)!.DataStatus.FlightStatus;

        // Held only for the "View All" tree entry added once a file is chosen.
        var gr = new Group("Group 0", 0);
        // The first argument indexes Groups, so the entries at those positions must already exist.
        add(0, "VSTA");
        add(1, "GPS1");
        add(1, "GPS2");
        add(0, "CMPS");
        add(0, "AHRS");
        add(0, "BARO");
        add(0, "POW");
        add(0, "CTRL");
        add(0, "PWMO");
        add(0, "PWMI");
        add(0, "CAM");
        add(0, "CONFIG");
        add(0, "NAV");
        add(0, "CTL");
        add(0, "IMU");
        add(0, "CMD");

        // Groups are numbered from 1 up to and including NumLogWindow, so a setting of 3 gives
        // Groups 1, 2 and 3.
        for (int i = 1; i <= ((MainDockViewModel)DataContext).IoStore.Settings.NumLogWindow; i++)
        {
            var g = new Group($"Group {i}", (byte)i);
            Groups.Add(g);
            ((MainDockViewModel)DataContext).IoStore.Settings.Groups.Add(g);

            foreach (var t in vs.Types)
            {
                var item = new TypeItem(t.Type, t.TypeByte, g)
                {
                    IsChecked = t.Type == "CTL"
                };
                item.PropertyChanged += Item_PropertyChanged;
                g.Types.Add(item);
            }

            foreach (var t in fs.Types)
            {
                // Flight-status types get a "DFA_" prefix, so they stay apart from vehicle-status
                // types of the same name.
                var item = new TypeItem($"DFA_{t.Type}", t.TypeByte, g)
                {
                    IsChecked = t.Type == "CTL"
                };
                item.PropertyChanged += Item_PropertyChanged;
                g.Types.Add(item);
            }
        }

        Closing += (s, e) =>
        {
            if (DataContext == null) return;

            (DataContext as MainDockViewModel)!.DataStatus.ConnectionSettings = new ();

            // Removes by ID and only the first match, so each group this window added is taken out
            // once.
            foreach (var g in Groups)
            {
                (DataContext as MainDockViewModel)!.IoStore.Settings.Groups.RemoveFirstItem(gg => g.ID == gg.ID);
            }
        };

        Opened += async (s, e) =>
        {
            var p = await StorageProvider.SaveFilePickerAsync(new ()
            {
                Title = "Analysis file name",
            });

            // A cancelled picker or one with no local path leaves the tree empty and the title
            // unchanged.
            if (p is null) return;

            if (p.TryGetLocalPath() is null) return;

            filePath = p.TryGetLocalPath()!;
            // Keeps only the text after the last backslash; a path without backslashes is used
            // whole.
            Title = filePath.Split('\\')[^1];

            Items.Add(("View All", gr));
            foreach (var g in Groups)
            {
                Items.Add((g.Name, g));
                g.UpdateHeader();
            }
        };
    }

    private void OnGroupNodePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (TreeView.SelectedItem is not Group g) return;

        // A null state stays null, because negating a nullable bool keeps null.
        g.IsChecked = !g.IsChecked;
    }

    private void add(byte g, string t)
    {
        // These fixed items have TypeByte 0 and cannot be group-selected.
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
            // Group 0 copies its own state to every item, including null. Other groups check an
            // item when its owning group has this ID or the group is checked; for ID 2, an item
            // owned by group 2 is checked even when the group is unchecked.
            t.IsChecked = ID == 0 ? GroupCheck : ID == t.Group.ID || GroupCheck == true;
        }

        var preview = string.Join(", ", Types.Where(t => t.IsChecked == true).Select(t => t.Type));
        // Over 16 characters it is cut and given "...", so "CTL, DFA_CTL, IMU" becomes "CTL,
        // DFA_CTL, IM...".
        Preview = string.IsNullOrWhiteSpace(preview) ? "None" : preview.Length > 16 ? preview[..16] + "..." : preview;
        // Writes the saved state back after the item loop.
        IsChecked = GroupCheck;
    }

    public void UpdateTypes(TypeItem t)
    {
        if (ID == 0) return;
        // A checked item is locked from group selection and tagged with this group's ID;
        // unchecking clears both.
        t.CanGroupSelect = t.IsChecked != true;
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
