/*
 * Shows a modal update-check window over the given owner, comparing the installed ClickOnce
 * version with the version the deployment server publishes, and can launch the update. The local
 * RunCheckAsync resets the status controls and awaits UpdateCheckService.CheckAsync. It then fills
 * the two version rows and a status-specific message, running once when the window opens and again
 * from the retry button. One CancellationTokenSource, cancelled on close, keeps a late result off
 * the closed window, and the last server version is kept for the update confirmation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GcsX.Services;

namespace GcsX.Views;

/// <summary>
/// 배포 서버에 게시된 버전을 조회해 현재 설치본과 비교하고, 새 버전이 있으면 업데이트를 시작하는 창.
/// 업데이트를 시작하면 이 창과 소유 창을 닫는다.
/// </summary>
internal static class UpdateCheckDialog
{
    /// <summary>
    /// Shared palette parsed once; Accent and Secondary also serve as the primary and secondary
    /// button backgrounds in MakeButton.
    /// </summary>
    private static readonly IBrush Background = Brush.Parse("#1E1E22");
    private static readonly IBrush Text = Brush.Parse("#E1E1E6");
    private static readonly IBrush Muted = Brush.Parse("#9A9AA5");
    private static readonly IBrush Accent = Brush.Parse("#FFB454");
    private static readonly IBrush Danger = Brush.Parse("#F87171");
    private static readonly IBrush Ok = Brush.Parse("#4ADE80");
    private static readonly IBrush Secondary = Brush.Parse("#2A2A30");

    public static async Task ShowAsync(Window owner)
    {
        var statusText = new TextBlock { Text = "서버에서 최신 버전을 확인하는 중...", Foreground = Text, FontSize = 13, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        var progress = new ProgressBar { IsIndeterminate = true, Height = 4, Foreground = Accent, Background = Secondary };

        var currentValue = new TextBlock { Text = "확인 중...", Foreground = Text, FontSize = 13 };
        var serverValue = new TextBlock { Text = "확인 중...", Foreground = Text, FontSize = 13 };
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 2, 0, 0)
        };
        AddVersionRow(grid, 0, "현재 버전", currentValue);
        AddVersionRow(grid, 1, "서버 버전", serverValue);

        var detailText = new TextBlock { Foreground = Muted, FontSize = 12, LineHeight = 18, TextWrapping = TextWrapping.Wrap, IsVisible = false };

        var closeButton = MakeButton("닫기", primary: false);
        var retryButton = MakeButton("다시 확인", primary: false);
        retryButton.IsVisible = false;
        var updateButton = MakeButton("지금 업데이트", primary: true);
        updateButton.IsVisible = false;

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };
        buttonRow.Children.Add(closeButton);
        buttonRow.Children.Add(retryButton);
        buttonRow.Children.Add(updateButton);

        var content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 14
        };
        content.Children.Add(statusText);
        content.Children.Add(progress);
        content.Children.Add(grid);
        content.Children.Add(detailText);
        content.Children.Add(buttonRow);

        var dialog = new Window
        {
            Title = "업데이트 확인",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Background,
            Content = content
        };

        // The using declaration disposes the source only after ShowDialog returns, which is after
        // Closed has already cancelled it.
        using var cts = new CancellationTokenSource();
        // Set by each completed check and read by the update button's confirmation text; null when
        // the server version could not be read.
        string pendingServerVersion = null;

        // Retry and update buttons are hidden while a check runs, so retry cannot start a second
        // overlapping check; the update button reappears only for UpdateAvailable.
        async Task RunCheckAsync()
        {
            statusText.Text = "서버에서 최신 버전을 확인하는 중...";
            statusText.Foreground = Text;
            detailText.IsVisible = false;
            updateButton.IsVisible = false;
            retryButton.IsVisible = false;
            progress.IsVisible = true;
            progress.IsIndeterminate = true;
            currentValue.Text = "확인 중...";
            serverValue.Text = "확인 중...";

            var result = await UpdateCheckService.CheckAsync(cts.Token);
            // Checked after the await, so a result arriving after the window closed is dropped
            // without updating any control.
            if (cts.IsCancellationRequested) return;

            progress.IsIndeterminate = false;
            progress.IsVisible = false;
            retryButton.IsVisible = true;
            pendingServerVersion = result.ServerVersion;

            // A null version is shown as a muted placeholder: no installed version for a
            // non-ClickOnce run, and a failure note when the server version is missing.
            currentValue.Text = result.CurrentVersion ?? "해당 없음 (ClickOnce 설치 아님)";
            currentValue.Foreground = result.CurrentVersion == null ? Muted : Text;
            serverValue.Text = result.ServerVersion ?? "확인 실패";
            serverValue.Foreground = result.ServerVersion == null ? Muted : Text;

            // Only UpdateAvailable shows the update button; NotDeployed and Failed explain
            // themselves in the detail text, and UpToDate leaves it hidden.
            switch (result.Status)
            {
                case UpdateCheckStatus.UpToDate:
                    statusText.Text = "최신 버전을 사용 중입니다.";
                    statusText.Foreground = Ok;
                    break;
                case UpdateCheckStatus.UpdateAvailable:
                    statusText.Text = $"새 버전 {result.ServerVersion} 을(를) 사용할 수 있습니다.";
                    statusText.Foreground = Accent;
                    detailText.Text = "업데이트를 적용하면 gcs X가 종료된 후 새 버전으로 다시 시작됩니다. 진행 중인 비행 작업이 있다면 먼저 마무리하세요.";
                    detailText.IsVisible = true;
                    updateButton.IsVisible = true;
                    break;
                case UpdateCheckStatus.NotDeployed:
                    statusText.Text = "이 실행 파일은 ClickOnce로 설치된 버전이 아닙니다.";
                    statusText.Foreground = Muted;
                    detailText.Text = $"개발용 실행 또는 직접 빌드한 바이너리이므로 설치된 버전 번호가 없고, 자동 업데이트도 적용되지 않습니다. 위의 서버 버전은 배포 서버가 현재 게시 중인 버전입니다.\n{UpdateCheckService.DeploymentUrl}";
                    detailText.IsVisible = true;
                    break;
                case UpdateCheckStatus.Failed:
                    statusText.Text = "업데이트를 확인하지 못했습니다.";
                    statusText.Foreground = Danger;
                    detailText.Text = result.FailureReason ?? "알 수 없는 오류입니다.";
                    detailText.IsVisible = true;
                    break;
            }
        }

        // The first check starts from Opened so the window appears before the network call; the
        // task is discarded, and results surface only through the controls.
        dialog.Opened += (_, _) => _ = RunCheckAsync();

        // 창이 닫히면 진행 중인 확인을 취소해 닫힌 창의 컨트롤을 더 이상 갱신하지 않는다.
        dialog.Closed += (_, _) => cts.Cancel();

        closeButton.Click += (_, _) => dialog.Close();
        retryButton.Click += (_, _) => _ = RunCheckAsync();
        updateButton.Click += async (_, _) =>
        {
            // If the user declines, nothing changes and the dialog stays on its current status.
            if (!await DialogController.ShowConfirmAsync(dialog, "업데이트 적용", $"새 버전 {pendingServerVersion} 을(를) 설치합니다.\n\nClickOnce 설치 관리자가 실행되고, 업데이트를 적용하기 위해 gcs X가 종료됩니다. 설치가 끝나면 새 버전이 실행됩니다.\n\n계속할까요?", "업데이트"))
                return;

            if (UpdateCheckService.TryLaunchUpdate(out var error))
            {
                dialog.Close();
                // The owner is closed as well, matching the confirmation's warning that the
                // application exits to apply the update.
                owner.Close();
            }
            else
            {
                // On failure the launch error replaces the status text, and the update button
                // stays visible for another attempt.
                statusText.Text = "업데이트를 시작하지 못했습니다.";
                statusText.Foreground = Danger;
                detailText.Text = error ?? "알 수 없는 오류입니다.";
                detailText.IsVisible = true;
            }
        };

        // Awaiting ShowDialog keeps ShowAsync pending until the window closes, whether through its
        // buttons or the update path.
        await dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Puts a muted label with a minimum width in column 0 and the given value block in column 1 of
    /// the same row. The value is made to wrap so long text, such as the non-ClickOnce placeholder,
    /// stays inside the 440-wide window.
    /// </summary>
    private static void AddVersionRow(Grid grid, int row, string label, TextBlock value)
    {
        var labelBlock = new TextBlock
        {
            Text = label,
            Foreground = Muted,
            FontSize = 13,
            Margin = new Thickness(0, 0, 12, 0),
            MinWidth = 72
        };
        Grid.SetRow(labelBlock, row);
        Grid.SetColumn(labelBlock, 0);
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 1);
        value.TextWrapping = TextWrapping.Wrap;
        grid.Children.Add(labelBlock);
        grid.Children.Add(value);
    }

    /// <summary>
    /// primary selects the accent background, dark text and bold weight; otherwise the secondary
    /// background with normal-weight text.
    /// </summary>
    private static Button MakeButton(string content, bool primary) => new()
    {
        Content = content,
        Height = 32,
        MinWidth = 84,
        Padding = new Thickness(14, 0),
        Background = primary ? Accent : Secondary,
        Foreground = primary ? Brush.Parse("#121214") : Text,
        FontWeight = primary ? FontWeight.Bold : FontWeight.Normal,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center,
        CornerRadius = new CornerRadius(6)
    };
}
