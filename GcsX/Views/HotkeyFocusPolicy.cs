using Avalonia.Input;

namespace GcsX.Views;

public static class HotkeyFocusPolicy
{
    /// <summary>
    /// The main window handles bare-key hotkeys as global shortcuts. When a key arrives while focus is
    /// in a text box, this decides whether the text box should get it instead. Returns true when the
    /// event belongs to the text input and the hotkeys must not hijack it.
    /// Ctrl+Alt (AltGr) produces typed characters and goes to the text box. Other Alt or Meta combos
    /// stay with the app. Bare and Shift keys are typed, except the function keys F1–F24. With Ctrl,
    /// only the text-editing shortcuts are left to the text box: Backspace, navigation, Insert/Delete,
    /// select all, copy, paste, cut, undo and redo.
    /// </summary>
    public static bool ShouldYieldToTextInput(Key key, KeyModifiers mods)
    {
        bool ctrl = mods.HasFlag(KeyModifiers.Control);
        bool alt = mods.HasFlag(KeyModifiers.Alt);
        bool meta = mods.HasFlag(KeyModifiers.Meta);

        // Must precede the Alt check, or AltGr characters would be lost to hotkeys.
        if (ctrl && alt) return true;
        if (alt || meta) return false;

        if (!ctrl)
        {
            // Function keys stay global shortcuts; every other key is typed into the box.
            return key < Key.F1 || key > Key.F24;
        }

        switch (key)
        {
            case Key.Back:
            // This range relies on the Key enum order, where End, Home, Left, Up, Right and Down
            // are contiguous, so Ctrl plus arrows, Home and End stay in the box.
            case >= Key.End and <= Key.Down:
            case Key.Insert or Key.Delete:
            case Key.A or Key.C or Key.V:
            // X, Y and Z cover cut, redo and undo; the range depends on letters being contiguous.
            case >= Key.X and <= Key.Z:
                return true;
            default:
                return false;
        }
    }
}
