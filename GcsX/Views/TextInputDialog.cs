/*
 * Prompts for one line of text and closes with the box's text on OK or Enter, or with null on
 * Cancel or Escape.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace GcsX.Views;

public partial class TextInputDialog : Window
{
    public TextInputDialog()
    {
        InitializeComponent();
    }

    public TextInputDialog(string prompt, string initialText)
        : this()
    {
        PromptText.Text = prompt;
        InputBox.Text = initialText;

        // Selecting and focusing waits for Opened, so typing replaces the initial text.
        Opened += (_, _) =>
        {
            InputBox.SelectAll();
            InputBox.Focus();
        };
        InputBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Accept();
                // Marking the key handled keeps Enter from also reaching other handlers.
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Close(null);
                e.Handled = true;
            }
        };
    }

    private void OnOk(object? sender, RoutedEventArgs e) => Accept();

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);

    private void Accept() => Close(InputBox.Text);
}
