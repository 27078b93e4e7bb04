/*
 * Lets the user edit five hotkey strings. The parameterized constructor fills five text boxes and
 * attaches one shared key handler, which replaces a box's text with the pressed key combination.
 * Save closes with a five-string tuple, with null text becoming empty; Cancel closes with null, so
 * the caller can tell them apart.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace GcsX.Views
{
    /// <summary>
    /// 키보드 단축키 설정을 위한 창 코드
    /// </summary>
    public partial class HotkeysWindow : Window
    {
        /// <summary>
        /// Used alone, this leaves the boxes empty and attaches no key handlers.
        /// </summary>
        public HotkeysWindow()
        {
            InitializeComponent();
        }

        public HotkeysWindow(string writeAll, string reboot, string search, string openFile, string resetDefaults) : this()
        {
            WriteAllInput.Text = writeAll;
            RebootInput.Text = reboot;
            SearchInput.Text = search;
            OpenFileInput.Text = openFile;
            ResetDefaultsInput.Text = resetDefaults;

            // KeyDown을 핸들링하여 입력된 조합키를 텍스트로 즉시 변환
            WriteAllInput.KeyDown += OnHotkeyTextBoxKeyDown;
            RebootInput.KeyDown += OnHotkeyTextBoxKeyDown;
            SearchInput.KeyDown += OnHotkeyTextBoxKeyDown;
            OpenFileInput.KeyDown += OnHotkeyTextBoxKeyDown;
            ResetDefaultsInput.KeyDown += OnHotkeyTextBoxKeyDown;
        }

        private void OnHotkeyTextBoxKeyDown(object? sender, KeyEventArgs e)
        {
            // Marking the event handled keeps the TextBox from inserting the typed character, so
            // text changes only through the assignment below.
            e.Handled = true;
            if (sender is TextBox tb)
            {
                var sb = new System.Text.StringBuilder();
                // Modifiers are always written in Ctrl, Shift, Alt order, so pressing Shift+Ctrl+S
                // yields "Ctrl+Shift+S".
                if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) sb.Append("Ctrl+");
                if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) sb.Append("Shift+");
                if (e.KeyModifiers.HasFlag(KeyModifiers.Alt)) sb.Append("Alt+");

                // Ctrl, Shift, Alt, Win 단독 키 입력은 제외
                if (e.Key != Key.LeftCtrl && e.Key != Key.RightCtrl &&
                    e.Key != Key.LeftShift && e.Key != Key.RightShift &&
                    e.Key != Key.LeftAlt && e.Key != Key.RightAlt &&
                    e.Key != Key.LWin && e.Key != Key.RWin)
                {
                    // A lone modifier press leaves the text unchanged, so holding Ctrl before the
                    // letter never shows a dangling "Ctrl+".
                    sb.Append(e.Key.ToString());
                    tb.Text = sb.ToString();
                }
            }
        }

        private void OnSave(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close((WriteAllInput.Text ?? "", RebootInput.Text ?? "", SearchInput.Text ?? "", OpenFileInput.Text ?? "", ResetDefaultsInput.Text ?? ""));
        }

        private void OnCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close(null);
        }
    }
}
