/*
 * Builds the telemetry bar's flight-mode, roll and pitch panels in code rather than markup. Each
 * text element takes its text and font size from the view model through ViewModelBinding, and
 * takes its colour from a theme resource, except the armed text, whose colour also comes from the
 * view model. The mode panel carries a context menu that lists the available modes and sends the
 * chosen one to the view model's command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace GcsX.Views;

/// <summary>
/// Telemetry overlay control: flight mode selector, armed status, and attitude indicators.
/// </summary>
public partial class TelemetryBarView : UserControl
{
    /// <summary>
    /// Each binding climbs the logical tree to the nearest UserControl ancestor and reads its
    /// DataContext, so it only resolves once the element sits inside such a control; detached, it
    /// stays unset. The logical tree also leads out of the mode menu's popup, which has no visual
    /// ancestors.
    /// </summary>
    private static ReflectionBinding ViewModelBinding(string path, string? stringFormat = null)
    {
        // The path is prefixed so that, for example, "FlightMode" resolves as
        // "DataContext.FlightMode" on the ancestor control.
        var binding = new ReflectionBinding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
                Tree = TreeType.Logical
            }
        };
        // StringFormat is set only when given, so callers without a format keep the binding's
        // default.
        if (stringFormat != null)
            binding.StringFormat = stringFormat;
        return binding;
    }

    private static TextBlock CreateLabel(string text)
    {
        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(TextBlock.FontSizeProperty, ViewModelBinding("StatusBarLabelFontSize"));
        // The resource observable re-reads "TextMutedBrush" from the label's place in the tree, so
        // the colour follows later changes to that resource.
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextMutedBrush"));
        return label;
    }

    internal static StackPanel BuildFlightModePanel()
    {
        var menu = new ContextMenu();
        menu.Bind(ItemsControl.ItemsSourceProperty, ViewModelBinding("AvailableFlightModes"));

        // Each generated MenuItem has a flight-mode entry as its DataContext. The empty bindings
        // use that entry as both header and command parameter. The command needs ViewModelBinding
        // because the item's own DataContext is not the view model.
        var menuItemStyle = new Style(x => x.OfType<MenuItem>());
        menuItemStyle.Add(new Setter(MenuItem.HeaderProperty, new ReflectionBinding()));
        menuItemStyle.Add(new Setter(MenuItem.CommandProperty, ViewModelBinding("SetFlightModeCommand")));
        menuItemStyle.Add(new Setter(MenuItem.CommandParameterProperty, new ReflectionBinding()));
        menu.Styles.Add(menuItemStyle);

        var modeValue = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        modeValue.Bind(TextBlock.TextProperty, ViewModelBinding("FlightMode"));
        modeValue.Bind(TextBlock.FontSizeProperty, ViewModelBinding("StatusBarFontSize"));
        modeValue.Bind(TextBlock.ForegroundProperty, modeValue.GetResourceObservable("AccentBrush"));

        var armedValue = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 0, 0)
        };
        armedValue.Bind(TextBlock.TextProperty, ViewModelBinding("ArmedText"));
        armedValue.Bind(TextBlock.FontSizeProperty, ViewModelBinding("StatusBarLabelFontSize"));
        // ArmedColor is bound straight to Foreground, so the view model must supply a value the
        // brush property accepts.
        armedValue.Bind(TextBlock.ForegroundProperty, ViewModelBinding("ArmedColor"));

        // A transparent background, unlike none, makes the gaps between children hit-testable, so
        // the context menu opens anywhere on the panel.
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Background = Brushes.Transparent,
            ContextMenu = menu
        };
        panel.Children.Add(CreateLabel("Mode"));
        panel.Children.Add(modeValue);
        panel.Children.Add(armedValue);
        return panel;
    }

    internal static StackPanel BuildRollPanel() => BuildAttitudePanel("Roll", "AttitudeRoll");

    internal static StackPanel BuildPitchPanel() => BuildAttitudePanel("Pitch", "AttitudePitch");

    /// <summary>
    /// The label is shown next to a value formatted to one decimal with a degree sign, so 12.345
    /// shows as "12.3°" and -5 as "-5.0°".
    /// </summary>
    private static StackPanel BuildAttitudePanel(string label, string valuePath)
    {
        // MinWidth keeps the panel from shifting as the number of digits changes.
        var value = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 45
        };
        value.Bind(TextBlock.TextProperty, ViewModelBinding(valuePath, "{0:0.0}°"));
        value.Bind(TextBlock.FontSizeProperty, ViewModelBinding("StatusBarFontSize"));
        value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("AccentCyanFg"));

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        panel.Children.Add(CreateLabel(label));
        panel.Children.Add(value);
        return panel;
    }
}
