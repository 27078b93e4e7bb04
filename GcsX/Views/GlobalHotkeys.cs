/*
 * Parses hotkey strings such as "Ctrl+Shift+R", matches them against key events, and wires a
 * window-wide reboot shortcut. On each key press the handler fetches the current view model,
 * requires a connection and a matching hotkey, and yields when a text box has focus. It then asks
 * for confirmation before sending the reboot.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GcsX.ViewModels;

namespace GcsX.Views;

// 핫키 파서/매처+재부팅 핸들러. 파서 포맷: '+'분리, 수식키=Ctrl|Shift|Alt, 나머지=키.
public static class GlobalHotkeys
{
    public static bool Matches(KeyEventArgs e, string hotkeyStr)
    {
        if (string.IsNullOrEmpty(hotkeyStr)) return false;
        string[] parts = hotkeyStr.Split('+');
        bool ctrl = false, shift = false, alt = false;
        Key key = Key.None;
        foreach (string part in parts)
        {
            // Modifier names are compared lowercased. A part that is neither a modifier nor a Key
            // name is ignored, and if several key parts parse, the last one wins.
            string p = part.Trim().ToLowerInvariant();
            if (p == "ctrl" || p == "control") ctrl = true;
            else if (p == "shift") shift = true;
            else if (p == "alt") alt = true;
            else if (Enum.TryParse(part.Trim(), true, out Key k)) key = k;
        }
        // A string holding only modifiers, such as "Ctrl+Shift", never matches.
        if (key == Key.None) return false;
        bool actualCtrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool actualShift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        bool actualAlt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        // Modifiers must match exactly, so "Ctrl+R" does not fire for Ctrl+Shift+R.
        return e.Key == key && actualCtrl == ctrl && actualShift == shift && actualAlt == alt;
    }

    // 재부팅 핫키 핸들러. 탑레벨에 터널로 붙이고 텍스트 입력 포커스면 양보.
    public static void AttachReboot(Window window, Func<MainViewModel?> vmProvider)
    {
        // Tunnel routing lets the window see the key before the focused control does.
        window.AddHandler(InputElement.KeyDownEvent, async (_, e) =>
        {
            MainViewModel? vm = vmProvider();
            if (vm == null || !vm.IsConnected) return;
            if (!Matches(e, vm.RebootHotkey)) return;
            if (IsTextInputFocused(window)) return;
            // This is set before the await so later handlers that skip handled events ignore this
            // key while the dialog is open.
            e.Handled = true;
            if (await DialogController.ShowConfirmAsync(window, "Reboot Autopilot", "기체(오토파일럿)를 재부팅합니다. 계속할까요?", "재부팅"))
                vm.SendRebootToVehicle(false);
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    private static bool IsTextInputFocused(Window window)
    {
        // Walking up the visual tree also counts focus on a part nested inside a TextBox.
        Visual? v = window.FocusManager?.GetFocusedElement() as Visual;
        while (v != null)
        {
            if (v is TextBox) return true;
            v = v.GetVisualParent();
        }
        return false;
    }
}
