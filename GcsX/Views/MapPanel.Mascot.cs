/*
 * Opens and closes the 3D mascot window, opens a model preview window, and deletes the cached
 * mascot model, all from UI handlers. Both opening paths first await EnsureModelWithProgressAsync.
 * That method returns at once when MascotModelProvider reports a cached model, and otherwise shows
 * a topmost progress window while the model downloads. The only state kept is the open mascot
 * window. ToggleMascot and DeleteMascotModel close and clear it, and the window's own Closed
 * handler clears it when the user closes it.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GcsX.Services;

namespace GcsX.Views;

public class WindowDockingManager
{
    /// <summary>
    /// Null whenever no mascot window is open; a non-null value makes the next ToggleMascot call
    /// close it instead of opening one.
    /// </summary>
    private MascotWindow _mascotWindow;

    /// <summary>Toggle entry called from the toolbar.</summary>
    public async void ToggleMascot(Visual ownerVisual, Func<string, Task> showMessageFunc)
    {
        // The method is async void, so this catch keeps a failed download or window creation from
        // escaping the UI handler; failures are only logged.
        try
        {
            if (_mascotWindow != null)
            {
                // Errors from closing are ignored so the field is still cleared and the toggle
                // cannot get stuck in the open state.
                try { _mascotWindow.Close(); } catch { }
                _mascotWindow = null;
                return;
            }

            // 안정화(소프트웨어 렌더링) 모드에서는 3D 마스코트 창을 열지 않는다.
            if (string.Equals(Environment.GetEnvironmentVariable("GCSX_SAFE_RENDER"), "1",
                StringComparison.Ordinal))
            {
                await showMessageFunc("안정화(소프트웨어 렌더링) 모드에서는\n3D 마스코트를 표시할 수 없습니다.\n\n(이 PC는 GPU 렌더 프리징 방지를 위해\nsafe_render 모드로 실행 중입니다.)");
                return;
            }

            // Model download behind a progress window — skipped entirely once cached.
            await EnsureModelWithProgressAsync(ownerVisual);
            if (_mascotWindow != null) return; // double-click guard

            _mascotWindow = new MascotWindow();
            // Clears the field when the user closes the window directly, so the next toggle opens
            // a new one.
            _mascotWindow.Closed += (_, _) => _mascotWindow = null;

            // If the top level is not a Window, or there is none, the mascot opens as an unowned
            // window.
            var owner = TopLevel.GetTopLevel(ownerVisual) as Window;
            if (owner != null)
                _mascotWindow.Show(owner);
            else
                _mascotWindow.Show();
        }
        catch (Exception ex)
        {
            MascotModelProvider.Log($"open mascot failed: {ex.Message}");
        }
    }

    /// <summary>도움말 메뉴 캐릭터 3D: 캐시 최신화(다운로드) 후 in-app 모델러 창 오픈.</summary>
    public async void Show3DModelPreview(Visual ownerVisual)
    {
        try
        {
            await EnsureModelWithProgressAsync(ownerVisual);
            // Unlike the mascot, preview windows are not tracked, so each call opens another one.
            var w = new Model3DWindow();
            if (TopLevel.GetTopLevel(ownerVisual) is Window owner)
                w.Show(owner);
            else
                w.Show();
        }
        catch (Exception ex)
        {
            MascotModelProvider.Log($"3D preview failed: {ex.Message}");
        }
    }

    /// <summary>도움말 메뉴 캐릭터 파일 삭제: 캐시를 지우고 다음 실행 시 재다운로드.</summary>
    public void DeleteMascotModel(Visual ownerVisual)
    {
        // 마스코트가 열려 있으면 먼저 닫아 파일 잠금을 풀고 3D 렌더를 멈춘다.
        if (_mascotWindow != null)
        {
            try { _mascotWindow.Close(); } catch { }
            _mascotWindow = null;
        }

        // DeleteCached's result only picks which message is shown; the dialog appears either way.
        var deleted = MascotModelProvider.DeleteCached();
        var message = deleted
            ? "캐릭터 파일을 지웠습니다.\n마스코트를 다시 열면 서버에서 재다운로드합니다."
            : "지울 캐릭터 파일이 없습니다.\n(마스코트를 열면 서버에서 받아옵니다.)";

        var okButton = new Button { Content = "확인", HorizontalAlignment = HorizontalAlignment.Center };
        var panel = new StackPanel { Spacing = 14, Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = Brushes.White,
            TextAlignment = TextAlignment.Center
        });
        panel.Children.Add(okButton);

        var dlg = new Window
        {
            Title = "캐릭터 파일",
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 34)),
            Width = 320,
            Height = 130,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border { Child = panel }
        };
        // The dialog is shown non-modally, so this method returns before the user presses the
        // button.
        okButton.Click += (_, _) => dlg.Close();

        if (TopLevel.GetTopLevel(ownerVisual) is Window owner2)
            dlg.Show(owner2);
        else
            dlg.Show();
    }

    /// <summary>
    /// Downloads the mascot model when it is not cached yet, showing a topmost
    /// progress window with the exact percentage (UI Progress&lt;double&gt;).
    /// </summary>
    private async Task EnsureModelWithProgressAsync(Visual ownerVisual)
    {
        // Cached → nothing to download: no bar even on the very first open.
        var cached = MascotModelProvider.IsCached();
        MascotModelProvider.Log($"open mascot: cached={cached}");
        if (cached) return;

        var text = new TextBlock
        {
            Text = $"마스코트 모델 다운로드 중… 0%",
            Foreground = Brushes.White,
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var bar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Width = 240,
            Height = 6
        };
        var panel = new StackPanel
        {
            Spacing = 12,
            Margin = new Thickness(22)
        };
        panel.Children.Add(text);
        panel.Children.Add(bar);

        var dlg = new Window
        {
            Title = "다운로드",
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 34)),
            Width = 300,
            Height = 96,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Topmost = true,
            Content = new Border { Child = panel }
        };

        // Progress<double> marshals OnProgressChanged back onto this UI thread.
        var progress = new Progress<double>(p =>
        {
            // p is a fraction: a report of 0.42 sets the bar to 42 and the text to 42%.
            bar.Value = p * 100;
            text.Text = $"마스코트 모델 다운로드 중… {p * 100:0}%";
        });

        var owner = TopLevel.GetTopLevel(ownerVisual) as Window;
        if (owner != null) dlg.Show(owner); else dlg.Show();
        try
        {
            // Download failures are not caught here. The finally closes the progress window and
            // the exception reaches the caller's catch, which logs it, so no mascot or preview
            // window opens.
            await MascotModelProvider.EnsureAsync(progress);
        }
        finally
        {
            try { dlg.Close(); } catch { }
        }
    }
}
