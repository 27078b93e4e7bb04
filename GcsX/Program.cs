using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using GcsX.Services;
using GcsX.ViewModels;
using GcsX.Views;

namespace GcsX; 

public class App: Application
{
    public override void Initialize()
    {
        GcsX.Utils.StartupTimeline.Mark("  app: platform + renderer");
        // Loads the shared styles before any window or view exists, so they apply from the first
        // layout.
        AvaloniaXamlLoader.Load(this);
        GcsX.Utils.StartupTimeline.Mark("  app: App.axaml styles");
    }

    public override void OnFrameworkInitializationCompleted()
    {
        GcsX.Utils.StartupTimeline.Mark("framework init");
        // Exactly one lifetime branch runs. If none matches, no view is created, but base
        // initialization still runs.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();
            GcsX.Utils.StartupTimeline.Mark("MainWindow ctor");
            // SpeechService is read at this moment, so a platform host must assign it before
            // framework init completes. Setting it later does not reach this view model.
            window.DataContext = new MainViewModel(SpeechService);
            GcsX.Utils.StartupTimeline.Mark("MainViewModel ctor");
            // Close the pre-Avalonia splash as soon as the OS shows our
            // window.
            window.Opened += (_, _) =>
            {
                NativeSplash.Close();
                GcsX.Utils.StartupTimeline.Mark("window opened");
                // The first paint runs on the UI thread after window.Opened;
                // mark it and write the timeline.
                Dispatcher.UIThread.Post(
                    () =>
                    {
                        GcsX.Utils.StartupTimeline.Mark("first frame");
                        // Runs at Background priority, below rendering, so the first frame has
                        // already been drawn when this mark is taken. Writing here saves the
                        // timeline even if the app exits early.
                        GcsX.Utils.StartupTimeline.Write();
                    },
                    DispatcherPriority.Background);
                // Write the timeline again later so late marks are captured.
                Avalonia.Threading.DispatcherTimer.RunOnce(
                    new System.Action(GcsX.Utils.StartupTimeline.Write),
                    System.TimeSpan.FromSeconds(6));
            };
            desktop.MainWindow = window;
        }
        else if (ApplicationLifetime is IActivityApplicationLifetime activityLifetime)
        {
            // On activity-based platforms the view may be created more than once, so each call
            // builds a fresh view model instead of reusing one.
            activityLifetime.MainViewFactory = () => new Views.MainView
            {
                DataContext = new ViewModels.MainViewModel(SpeechService),
            };
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime lifetime)
        {
            // Skip the Window chrome and embed MainView straight into the
            // host's single-view container.
            lifetime.MainView = new Views.MainView
            {
                DataContext = new ViewModels.MainViewModel(SpeechService),
            };
        }
        // Called last, after the main window or view has been assigned.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Platform-specific speech implementation.</summary>
    public static ISpeechService? SpeechService { get; set; } = new NullSpeechService();

    /// <summary>Platform-specific port metadata provider.</summary>
    public static GcsX.Services.IPortInfoProvider? PortInfoProvider { get; set; } = new GcsX.Services.NullPortInfoProvider();

    /// <summary>Platform-specific gamepad provider.</summary>
    public static GcsX.Services.IGamepadService? GamepadService { get; set; } = new GcsX.Services.NullGamepadService();
}

/// <summary>Entry point: the splash and start-up timeline come first, then the platform hooks,
/// then the classic desktop lifetime.</summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        GcsX.Utils.StartupTimeline.Mark("main");
        // The render watchdog leaves settings/safe_render after a stall; later readers only check
        // the environment variable.
        bool safeRender = string.Equals(Environment.GetEnvironmentVariable("GCSX_SAFE_RENDER"), "1", StringComparison.Ordinal)
            || File.Exists(Path.Combine(AppConfigStore.SettingsDirectory, "safe_render"));
        if (safeRender) Environment.SetEnvironmentVariable("GCSX_SAFE_RENDER", "1");

        // The platform hooks are assigned before the framework starts: App reads SpeechService when
        // it makes the main view model. The port hook keeps its Null default.
        if (OperatingSystem.IsLinux()) App.GamepadService = new LinuxGamepadService();
        App.SpeechService = new FifoSpeechService();

        BuildAvaloniaApp(safeRender).StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp(bool safeRender = false)
    {
        var builder = AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
        if (safeRender)
        {
            builder = builder
                .With(new Win32PlatformOptions { RenderingMode = new[] { Win32RenderingMode.Software } })
                .With(new X11PlatformOptions { RenderingMode = new[] { X11RenderingMode.Software } });
        }
        return builder;
    }
}
