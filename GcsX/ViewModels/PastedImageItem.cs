/*
 * Pairs a pasted image's Base64 text with a displayable image object.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GcsX.ViewModels;

public class PastedImageItem : ObservableObject
{
    public string Base64 { get; set; } = string.Empty;
    public object? ImageSource { get; set; }
}
