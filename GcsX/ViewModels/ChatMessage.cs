/*
 * Holds one chat entry for binding: sender, user flag, text, time, attached images and usage text,
 * each raising change notifications through SetProperty. HasImages and HasUsageInfo are computed,
 * so their notifications are raised by hand whenever their sources change.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GcsX.ViewModels;

public class ChatMessage : ObservableObject
{
    private string _sender = string.Empty;
    private bool _isUser;
    private string _message = string.Empty;
    private DateTime _timestamp;
    private object? _imageSource;

    public string Sender
    {
        get => _sender;
        set => SetProperty(ref _sender, value);
    }

    public bool IsUser
    {
        get => _isUser;
        set => SetProperty(ref _isUser, value);
    }

    public string Message
    {
        get => _message;
        set => SetProperty(ref _message, value);
    }

    public DateTime Timestamp
    {
        get => _timestamp;
        set => SetProperty(ref _timestamp, value);
    }

    public ObservableCollection<object> ImageSources { get; } = new();

    public object? ImageSource
    {
        get => _imageSource;
        // Each non-null new image is added to ImageSources only once, and replacing ImageSource
        // leaves earlier images in the collection.
        set { if (SetProperty(ref _imageSource, value)) { if (value != null && !ImageSources.Contains(value)) ImageSources.Add(value); OnPropertyChanged(nameof(HasImages)); } }
    }

    public bool HasImages => ImageSources.Count > 0;

    private string _usageText = string.Empty;
    public string UsageText
    {
        get => _usageText;
        set { if (SetProperty(ref _usageText, value)) OnPropertyChanged(nameof(HasUsageInfo)); }
    }

    public bool HasUsageInfo => !string.IsNullOrEmpty(UsageText);

    public ChatMessage()
    {
        // Covers direct edits to ImageSources, which bypass the ImageSource setter.
        ImageSources.CollectionChanged += (s, e) => OnPropertyChanged(nameof(HasImages));
    }
}
