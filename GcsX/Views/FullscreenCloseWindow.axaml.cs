/*
 * A window whose close button hands each click to an optional callback, and which loads its
 * control tree from XAML at construction.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using System;

namespace GcsX.Views;

public partial class FullscreenCloseWindow : Window
{
    public Action? OnCloseRequested { get; set; }

    public FullscreenCloseWindow()
    {
        InitializeComponent();

        var closeBtn = this.FindControl<Button>("CloseBtn");
        // The handler reads OnCloseRequested when the click happens, so the callback may be set
        // after construction; if no CloseBtn is found, no handler is attached.
        if (closeBtn != null)
            closeBtn.Click += (s, e) => OnCloseRequested?.Invoke();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
