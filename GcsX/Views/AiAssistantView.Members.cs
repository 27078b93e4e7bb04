using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using GcsX.ViewModels;

namespace GcsX.Views;

public partial class AiAssistantView : UserControl
{
    public AiAssistantView()
    {
        // The converters must be in Resources before the first chat bubble is built.
        AddChatConverters();
        // Named controls exist only after the XAML is loaded, so the FindControl calls must come
        // after this line. The ! makes a missing name throw here.
        InitializeComponent();

        this.FindControl<ItemsControl>("ChatMessagesList")!.ItemTemplate = CreateChatMessageTemplate();
        this.FindControl<ItemsControl>("PastedImagesList")!.ItemTemplate = new FuncDataTemplate<PastedImageItem>((_, _) => BuildPastedImageItem());
        this.FindControl<ItemsControl>("PastedImagesList")!.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ListTemplates.BuildPastedImagesPanel(null!));
        this.FindControl<ItemsControl>("ScriptRowsList")!.ItemTemplate = new FuncDataTemplate<ParameterScriptRow>((_, _) => (Control)ListTemplates.BuildScriptRow(null!));
        this.FindControl<ItemsControl>("ScriptProblemsList")!.ItemTemplate = new FuncDataTemplate<string>((_, _) => (Control)ListTemplates.BuildScriptProblem(null!));
        // One template instance is shared by both model combo boxes.
        var modelTemplate = new FuncDataTemplate<ModelItem>((_, _) => (Control)ListTemplates.BuildModelItem(null!));
        this.FindControl<ComboBox>("ModelComboBox")!.ItemTemplate = modelTemplate;
        this.FindControl<ComboBox>("OpenRouterModelComboBox")!.ItemTemplate = modelTemplate;
        this.FindControl<ComboBox>("ThinkingComboBox")!.ItemTemplate = CreateDisplayNameTemplate();
    }

    /// <summary>
    /// Null when DataContext is not a MainViewModel; the click handlers then do nothing.
    /// </summary>
    private AiAgentViewModel? AiAgent => (DataContext as MainViewModel)?.AiAgent;

    private void OnChatMessageImageClick(object? sender, PointerPressedEventArgs e)
    {
        // The thumbnail's DataContext is the image source itself (the chat image list holds sources).
        if (sender is Control { DataContext: { } source } && AiAgent is { } ai)
        {
            ai.OpenImagePreview(source);
            // Marks the press as handled so parent controls do not react to it.
            e.Handled = true;
        }
    }

    private void OnPastedImageClick(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { DataContext: PastedImageItem { ImageSource: { } source } } && AiAgent is { } ai)
        {
            ai.OpenImagePreview(source);
            e.Handled = true;
        }
    }
}
