namespace GcsX.Services;

/// <summary>
/// Gamepad reader for Linux: reads the joystick interface's 8-byte js_event records (u32 time ms,
/// s16 value, u8 type, u8 number) from a device path, GCSX_GAMEPAD_DEVICE or /dev/input/js0, on a
/// background thread, and keeps the latest state for Poll. The axis and button numbers are the
/// ones the Linux driver gives an XInput pad: axes 0/1 left stick, 2 left trigger, 3/4 right
/// stick, 5 right trigger; button 6 Back, 7 Start.
/// </summary>
public sealed class LinuxGamepadService : IGamepadService
{
    public const string DeviceEnvVar = "GCSX_GAMEPAD_DEVICE";
    public const string DefaultDevice = "/dev/input/js0";

    private const byte JsEventButton = 0x01;
    private const byte JsEventAxis = 0x02;
    private const byte JsEventInit = 0x80;

    private readonly string _path;
    private readonly object _lock = new();
    // Guarded by _lock; written by the reader thread, copied out by Poll on any thread.
    private bool _connected;
    private float _lx, _ly, _lt, _rx, _ry, _rt;
    private GamepadButtons _buttons;

    public LinuxGamepadService()
    {
        var configured = Environment.GetEnvironmentVariable(DeviceEnvVar);
        _path = string.IsNullOrWhiteSpace(configured) ? DefaultDevice : configured.Trim();
        // Opening a FIFO waits for its writer, so the device is opened on its own thread, never by Poll.
        new Thread(ReadLoop) { IsBackground = true, Name = "Gamepad reader" }.Start();
    }

    public GamepadState Poll() => Poll(0);

    /// <summary>One device per path, so every slot reads it; it reports as slot 0.</summary>
    public GamepadState Poll(int slot)
    {
        lock (_lock)
        {
            if (!_connected) return GamepadState.Disconnected;
            return new GamepadState
            {
                Connected = true,
                LeftStickX = _lx, LeftStickY = _ly,
                RightStickX = _rx, RightStickY = _ry,
                LeftTrigger = _lt, RightTrigger = _rt,
                Buttons = _buttons,
                Slot = 0,
            };
        }
    }

    // Opens the device, applies records until it closes or fails, then tries again a second later.
    private void ReadLoop()
    {
        var record = new byte[8];
        while (true)
        {
            try
            {
                using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 0);
                lock (_lock) _connected = true;
                while (stream.ReadAtLeast(record, 8, throwOnEndOfStream: false) == 8)
                    Apply(BitConverter.ToInt16(record, 4), record[6], record[7]);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            lock (_lock)
            {
                _connected = false;
                _lx = _ly = _lt = _rx = _ry = _rt = 0;
                _buttons = GamepadButtons.None;
            }
            Thread.Sleep(1000);
        }
    }

    private void Apply(short value, byte type, byte number)
    {
        static float Scale(int v) => Math.Clamp(v / 32767f, -1f, 1f);
        // Triggers rest at −32767 and read 32767 fully pressed.
        float trigger = (Scale(value) + 1f) / 2f;
        lock (_lock)
        {
            switch (type & ~JsEventInit)
            {
                case JsEventAxis:
                    // The driver's Y axes grow downward; GamepadState's grow upward.
                    switch (number)
                    {
                        case 0: _lx = Scale(value); break;
                        case 1: _ly = Scale(-value); break;
                        case 2: _lt = trigger; break;
                        case 3: _rx = Scale(value); break;
                        case 4: _ry = Scale(-value); break;
                        case 5: _rt = trigger; break;
                    }
                    break;
                case JsEventButton:
                    var button = number switch { 6 => GamepadButtons.Back, 7 => GamepadButtons.Start, _ => GamepadButtons.None };
                    _buttons = value != 0 ? _buttons | button : _buttons & ~button;
                    break;
            }
        }
    }
}
