/*
 * Part of the map view that manages camera video around the map. It hands each camera session out
 * to its own window and back, and swaps the map control with a maximized camera view. Shared state
 * is the _undockedWindows map from session to window. Both handlers post their work to the UI
 * thread.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GcsX.ViewModels;
using Mapsui;
using Mapsui.UI.Avalonia;

namespace GcsX.Views
{
    public partial class MapAreaView : UserControl
    {
        /// <summary>
        /// These are the current layout bounds, so they read zero before VideoBand has been laid
        /// out.
        /// </summary>
        private (double Width, double Height) GetVideoAreaSize() => (VideoBand.Bounds.Width, VideoBand.Bounds.Height);

        private static UniformGrid CreateVideoBandPanel()
        {
            // A single row lines cells up side by side, and ZIndex 20 draws the band above
            // lower-indexed siblings.
            return new UniformGrid { Rows = 1, ZIndex = 20 };
        }

        private void OnUndockRequested(RtspCameraSession session, bool isUndocked)
        {
            // The work is posted to the UI thread because it creates, shows and closes windows.
            Dispatcher.UIThread.Post(() =>
            {
                if (isUndocked)
                {
                    // This guard stops a repeated undock request from opening a second window for
                    // the same session.
                    if (!_undockedWindows.ContainsKey(session))
                    {
                        var win = new RtspCameraWindow { DataContext = session };
                        GlobalHotkeys.AttachReboot(win, () => DataContext as MainViewModel);
                        _undockedWindows[session] = win;
                        // When a main window is found, the new window is shown as owned by it;
                        // otherwise it is shown on its own.
                        if (TopLevel.GetTopLevel(this) is Window mainWin)
                        {
                            win.Show(mainWin);
                        }
                        else
                        {
                            win.Show();
                        }
                    }
                }
                else
                {
                    if (_undockedWindows.TryGetValue(session, out var win))
                    {
                        // An unknown session is ignored, so a redock without a prior undock does
                        // nothing.
                        _undockedWindows.Remove(session);
                        win.Close();
                    }
                }
            });
        }

        private void OnActiveMapCameraChanged(MainViewModel mainVm, RtspCameraSession? swappedSession)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (swappedSession != null)
                {
                    // Detach map control from its current slot
                    DetachMapControl();

                    // Put the map into the band slot of the swapped camera
                    var oldHost = FindBandMapSlot(swappedSession);
                    // If no band slot is found, the map stays detached while the camera is
                    // maximized.
                    if (oldHost != null)
                    {
                        oldHost.Content = MapControl;
                    }

                    // Show the swapped camera in the maximized layout
                    MaximizedVideoLayout.DataContext = swappedSession;
                    MaximizedVideoLayout.IsVisible = true;
                }
                else
                {
                    MaximizedVideoLayout.IsVisible = false;
                    MaximizedVideoLayout.DataContext = null;
                    DetachMapControl();
                    // The Contains check keeps the map from being added to MapCell twice.
                    if (!MapCell.Children.Contains(MapControl))
                        MapCell.Children.Add(MapControl);
                }
                mainVm.RtspCamera.UpdateSessionsDimensions();
                // A nested Post queues the refresh behind the current work, so it runs after the
                // reparenting.
                Dispatcher.UIThread.Post(() => MapControl.Refresh(ChangeType.Continuous));
            });
        }
    }
}
