using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;

namespace GcsX.Views
{
    /// <summary>
    /// Miniature, borderless, always-on-top flight map window.
    /// Can be dragged by its header bar and restored via the restore button.
    /// </summary>
    public partial class MiniMapWindow : Window
    {
        /// <summary>Called when the user clicks the "restore" button or double-taps the map.</summary>
        public Action? OnRestoreRequested { get; set; }

        public MiniMapWindow()
        {
            InitializeComponent();

            // Each lookup is null-checked, so a renamed element silently drops that behaviour
            // instead of throwing.
            var restoreBtn = this.FindControl<Button>("RestoreBtn");
            if (restoreBtn != null)
            {
                // With no handler assigned, restore clicks do nothing.
                restoreBtn.Click += (s, e) => OnRestoreRequested?.Invoke();
            }

            // Make the minimap draggable via the header bar
            var header = this.FindControl<Border>("HeaderBorder");
            if (header != null)
            {
                // Header PointerPressed bubbles up from RestoreBtn, so BeginMoveDrag starts a
                // window drag on any press in the header strip; the button still raises Click
                // because Button handles its own press first.
                header.PointerPressed += (s, e) => BeginMoveDrag(e);
            }

            // Double-clicking the minimap itself also triggers restore
            var miniMapContainer = this.FindControl<ContentControl>("MiniMapContainer");
            if (miniMapContainer != null)
            {
                miniMapContainer.DoubleTapped += (s, e) => OnRestoreRequested?.Invoke();
            }
        }
    }
}
