/*
 * Shows a 3D model in a small window and keeps its view settings across runs. The constructor
 * loads a saved state from a JSON file under the user's application-data folder, pushes its
 * angles, scale and motion mode into the Model3DView, and picks a model file. Keyboard keys and
 * the right-click menu change the view directly. CaptureAndSave then copies the view's values back
 * into the shared state, refreshes the angle label and restarts a 500 ms timer, so a burst of
 * changes writes the file once. Window moves update the saved position the same way, and closing
 * the window writes the state immediately.
 */
using System;
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using GcsX.Controls;

namespace GcsX.Views;

// 오프라인 3D 마스콧.  항상 위에 뜨는 작은 투명·테두리없는 창.
//  - Model3DView 로 모델을 그린다.
//  - 좌클릭 드래그=창 이동, 더블클릭=닫기, 우클릭=움직임/초기화 메뉴.
//      ↑ ↓     pitch
//      ← →     yaw
//      Q E     roll
//      +/-     크기
//      M       인사
//      H       조작키/설명 표시 토글
//  - 위치/각도/크기/모드는 settings/mascot.json.

public partial class MascotWindow : Window
{
    private Model3DView? _view;
    private TextBlock? _angleText;
    private Border? _helpBox;

    /// <summary>
    /// Serialized as-is to the settings file, so JSON properties that are missing keep these
    /// defaults and a fresh state faces yaw 180 at scale 1. HasPosition tells a saved (0,0)
    /// position apart from having no saved position.
    /// </summary>
    private sealed class MascotState
    {
        public double Pitch { get; set; }
        public double Yaw { get; set; } = 180.0;
        public double Roll { get; set; }
        public double Scale { get; set; } = 1.0;
        /// <summary>
        /// Stored as an int: it is cast to MascotMotion on load and back to int on capture.
        /// </summary>
        public int Motion { get; set; }
        public int PosX { get; set; }
        public int PosY { get; set; }
        public bool HasPosition { get; set; }
    }

    /// <summary>
    /// Shared by the load, input, move and save paths. Every save writes this object, not the view,
    /// so view changes must pass through CaptureAndSave first.
    /// </summary>
    private MascotState _state = new();
    private DispatcherTimer? _saveTimer;

    /// <summary>
    /// These bounds are applied only by the +/- keys. The scale-reset item sets 1.0 directly, and a
    /// loaded scale is not clamped.
    /// </summary>
    private const double MaxScale = 1.7;
    private const double MinScale = 0.30;

    public MascotWindow()
    {
        InitializeComponent();
        _view = this.FindControl<Model3DView>("MascotView");
        _angleText = this.FindControl<TextBlock>("AngleText");
        _helpBox = this.FindControl<Border>("HelpBox");

        // State is loaded before the offsets are copied so the view starts at the saved angles.
        // The model path is assigned only when one was found.
        _state = LoadState();
        if (_view != null)
        {
            _view.PitchOffset = _state.Pitch;
            _view.YawOffset = _state.Yaw;
            _view.RollOffset = _state.Roll;
            _view.UserScale = _state.Scale;
            _view.MotionMode = (MascotMotion)_state.Motion;
            var path = ResolveModelPath();
            if (path != null) _view.ModelPath = path;
        }

        KeyDown += OnKeyDown;
        PointerPressed += OnPointerPressed;
        Opened += OnOpened;
        PositionChanged += OnPositionChanged;
        Closing += OnClosing;
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        // With no saved position, the window goes to the bottom-right of the working area, 40 px
        // from the right and 60 px from the bottom. For example, a 1920x1040 area at the origin
        // and a 200x200 window give (1680, 780).
        if (_state.HasPosition)
        {
            Position = new PixelPoint(_state.PosX, _state.PosY);
        }
        else
        {
            var wa = WorkArea();
            Position = new PixelPoint(
                (int)(wa.X + wa.Width - Width - 40),
                (int)(wa.Y + wa.Height - Height - 60));
        }
        // Focus is taken so the key handler receives arrow and letter keys right after opening.
        Focus();
        UpdateAngleText();
    }

    /// <summary>
    /// Each reported move marks the position as saved and restarts the save timer rather than
    /// writing at once.
    /// </summary>
    private void OnPositionChanged(object? sender, PixelPointEventArgs e)
    {
        _state.PosX = Position.X;
        _state.PosY = Position.Y;
        _state.HasPosition = true;
        ScheduleSave();
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e) => SaveState();

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (_view == null) return;
        // Each arrow or Q/E press shifts one angle by 15. For example, from the default yaw of
        // 180, one Right press gives 195.
        const double step = 15.0;

        switch (e.Key)
        {
            case Key.Up:
                _view.PitchOffset -= step;
                break;
            case Key.Down:
                _view.PitchOffset += step;
                break;
            case Key.Left:
                _view.YawOffset -= step;
                break;
            case Key.Right:
                _view.YawOffset += step;
                break;
            case Key.Q:
                _view.RollOffset -= step;
                break;
            case Key.E:
                _view.RollOffset += step;
                break;
            case Key.Add: case Key.OemPlus:
                // Scale grows by 10% per press and is capped at MaxScale. For example, 1.6 × 1.10
                // = 1.76 becomes 1.7.
                _view.UserScale = Math.Min(MaxScale, _view.UserScale * 1.10);
                break;
            case Key.Subtract: case Key.OemMinus:
                // Dividing by 1.10 shrinks the scale, with MinScale as the floor. For example,
                // 0.32 / 1.10 ≈ 0.29 becomes 0.30.
                _view.UserScale = Math.Max(MinScale, _view.UserScale / 1.10);
                break;
            // Wave and help toggle return early: they change nothing that is persisted and leave
            // the key unhandled.
            case Key.M:
                _view.TriggerWave(4f);
                return;
            case Key.H:
                if (_helpBox != null) _helpBox.IsVisible = !_helpBox.IsVisible;
                return;
            default:
                return;
        }
        // Reached only by the angle and scale keys, so only those changes are saved and marked
        // handled.
        CaptureAndSave();
        e.Handled = true;
    }

    /// <summary>
    /// Called by the menu's motion items; it saves the new mode along with the current angles and
    /// scale.
    /// </summary>
    private void SetMotion(MascotMotion m)
    {
        if (_view == null) return;
        _view.MotionMode = m;
        CaptureAndSave();
    }

    // 현재 뷰 값을 .json 에 기록.
    private void CaptureAndSave()
    {
        // View values are copied into _state before scheduling, since SaveState serializes only
        // _state.
        if (_view == null) return;
        _state.Pitch = _view.PitchOffset;
        _state.Yaw = _view.YawOffset;
        _state.Roll = _view.RollOffset;
        _state.Scale = _view.UserScale;
        _state.Motion = (int)_view.MotionMode;
        ScheduleSave();
        UpdateAngleText();
    }

    private void UpdateAngleText()
    {
        if (_angleText == null || _view == null) return;
        _angleText.Text = $"P={_view.PitchOffset:0} Y={_view.YawOffset:0} R={_view.RollOffset:0} x{_view.UserScale:0.00}\n(화살표/Q/E 각도, +/- 크기, 우클릭=움직임)";
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The right button is checked first so a right click always opens the menu. A second click
        // closes the window before any drag starts.
        var p = e.GetCurrentPoint(this).Properties;
        if (p.IsRightButtonPressed)
        {
            ShowContextMenu();
            e.Handled = true;
            return;
        }
        if (e.ClickCount >= 2)
        {
            Close();
            return;
        }
        if (p.IsLeftButtonPressed)
        {
            // A left press also plays the wave animation, then hands the pointer to the platform's
            // window-move drag.
            _view?.TriggerWave(4f);
            BeginMoveDrag(e);
        }
    }

    // 우클릭 -> 컨텍스트 메뉴: 움직임 모드 선택, 각도/크기 초기화, 닫기.
    private void ShowContextMenu()
    {
        // The menu is rebuilt on every right click so the motion marker reflects the current mode.
        if (_view == null) return;
        var menu = new ContextMenu();
        AddMotionItem(menu, "정지", MascotMotion.None);
        AddMotionItem(menu, "걷기", MascotMotion.Walk);
        AddMotionItem(menu, "달리기", MascotMotion.Run);
        AddMotionItem(menu, "인사", MascotMotion.Wave);
        AddMotionItem(menu, "끄덕임", MascotMotion.Nod);
        AddMotionItem(menu, "점프", MascotMotion.Jump);
        menu.Items.Add(new Separator());
        var zero = new MenuItem { Header = "각도 초기화" };
        zero.Click += (_, _) =>
        {
            _view.PitchOffset = 0.0; _view.YawOffset = 0.0; _view.RollOffset = 0.0;
            CaptureAndSave();
        };
        menu.Items.Add(zero);
        var scaleReset = new MenuItem { Header = "크기 초기화" };
        scaleReset.Click += (_, _) => { _view.UserScale = 1.0; CaptureAndSave(); };
        menu.Items.Add(scaleReset);
        menu.Items.Add(new Separator());
        var close = new MenuItem { Header = "닫기" };
        close.Click += (_, _) => Close();
        menu.Items.Add(close);
        menu.Open(this);
    }

    private void AddMotionItem(ContextMenu menu, string label, MascotMotion mode)
    {
        // The current mode gets a dot and the other modes get three spaces, so the labels line up.
        var item = new MenuItem
        {
            Header = (_view?.MotionMode == mode ? "● " : "   ") + label,
        };
        item.Click += (_, _) => SetMotion(mode);
        menu.Items.Add(item);
    }

    private PixelRect WorkArea()
    {
        // Falls back to the primary screen, and then to a fixed 1280x720 area at the origin if no
        // screen is available.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        return screen?.WorkingArea ?? new PixelRect(0, 0, 1280, 720);
    }

    // ------------------------------------------------------------- persistence --

    private static string StatePath()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GcsX", "settings");
        return Path.Combine(dir, "mascot.json");
    }

    // appdata/settings/model.glb 가 우선, 없으면 Downloads 안의 첫 .glb 를 쓴다.
    private static string? ResolveModelPath()
    {
        // Any error while probing is swallowed and yields null, leaving the view without a model
        // path. When Downloads holds several .glb files, the choice follows Directory.GetFiles
        // order, which is not sorted.
        try
        {
            var primary = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GcsX", "settings", "model.glb");
            if (File.Exists(primary)) return primary;

            var dlFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (Directory.Exists(dlFolder))
            {
                var found = Directory.GetFiles(dlFolder, "*.glb");
                if (found.Length > 0) return found[0];
            }
        }
        catch
        {
        }
        return null;
    }

    private static MascotState LoadState()
    {
        // A missing, unreadable or malformed file gives a default state. A JSON null also gives
        // one, through the ?? fallback.
        try
        {
            var p = StatePath();
            if (File.Exists(p))
            {
                var json = File.ReadAllText(p);
                return JsonSerializer.Deserialize<MascotState>(json) ?? new MascotState();
            }
        }
        catch
        {
        }
        return new MascotState();
    }

    /// <summary>
    /// The timer is created once and restarted on each call, so saving happens 500 ms after the
    /// last change. Removing and then re-adding the Tick handler keeps exactly one subscription.
    /// </summary>
    private void ScheduleSave()
    {
        if (_saveTimer == null)
        {
            _saveTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500),
            };
        }
        _saveTimer.Stop();
        _saveTimer.Tick -= OnSaveTick;
        _saveTimer.Tick += OnSaveTick;
        _saveTimer.Start();
    }

    private void OnSaveTick(object? sender, EventArgs e)
    {
        // The timer is stopped first so it fires once per burst of changes rather than every 500
        // ms.
        _saveTimer?.Stop();
        SaveState();
    }

    private void SaveState()
    {
        try
        {
            var p = StatePath();
            // The settings folder is created on demand. Write failures are ignored so a failed
            // save does not interrupt the window.
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            var json = JsonSerializer.Serialize(_state,
                new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(p, json);
        }
        catch
        {
        }
    }
}
