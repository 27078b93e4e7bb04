using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using GcsX.Controls;

namespace GcsX.Views;

public partial class TelemetryBarView : UserControl
{
    private const int RcChannelCount = 16;
    private const int RcChannelsPerGroup = 4;

    private static Control BuildRcChannelsPanel()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };

        var caption = new TextBlock
        {
            Text = "RC",
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 2, 0)
        };
        caption.Bind(TextBlock.FontSizeProperty, ViewModelBinding("StatusBarLabelFontSize"));
        // A resource observable keeps the caption colour following theme changes.
        caption.Bind(TextBlock.ForegroundProperty, caption.GetResourceObservable("TextMutedBrush"));
        panel.Children.Add(caption);

        // Steps by four from 1, giving groups that start at 1, 5, 9 and 13; the count must stay a
        // multiple of the group size or the last group reads channels past RcChannelCount.
        for (int first = 1; first <= RcChannelCount; first += RcChannelsPerGroup)
        {
            var channels = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 1
            };

            // The group label shows only its first channel number.
            var groupLabel = new TextBlock { Text = first.ToString() };
            groupLabel.Classes.Add("pwm-group-label");
            channels.Children.Add(groupLabel);

            for (int channel = first; channel < first + RcChannelsPerGroup; channel++)
            {
                var bar = new PwmProgressBar();
                bar.Classes.Add("pwm-cell");
                bar.Classes.Add("pwm-rc");
                ToolTip.SetTip(bar, "RC CH" + channel);
                // Channel numbers are 1-based, so this binds RcCh1 to RcCh16.
                bar.Bind(PwmProgressBar.ValueProperty, ViewModelBinding("RcCh" + channel));
                channels.Children.Add(bar);
            }

            var group = new Border { Child = channels };
            group.Classes.Add("pwm-group");
            panel.Children.Add(group);
        }

        return panel;
    }

    private static ReflectionBinding ViewModelBinding(string property)
    {
        // The path is resolved against the nearest ancestor UserControl, not the bar's own
        // DataContext, so the bars show the host view's values even inside a panel with another
        // data context. The logical tree is climbed, as in the overload in
        // TelemetryBarView.ModeAndAttitude.cs, so the Mode item's menu (in a popup, without visual
        // ancestors) also finds it.
        return new ReflectionBinding("DataContext." + property)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
                Tree = TreeType.Logical
            }
        };
    }
}
