/*
 * Builds the small label-and-value readouts for yaw, two battery voltages and altitude. Each
 * public builder passes a caption, a property path, a format string, a brush resource key and a
 * minimum value width to one shared factory, which creates a new StackPanel on every call. Text
 * sizes and values bind to the DataContext of the nearest enclosing UserControl, and colours come
 * from resource lookups.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace GcsX.Views
{
    public partial class TelemetryBarView : UserControl
    {
        private partial class ReadoutTemplates
        {
            /// <summary>
            /// The serviceProvider argument is unused by all four builders.
            /// </summary>
            public static object BuildYawPanel(IServiceProvider serviceProvider)
            {
                return CreateReadout("Yaw", "AttitudeYaw", "{0:0.0}°", "AccentCyanFg", 45);
            }

            public static object BuildVolt1Panel(IServiceProvider serviceProvider)
            {
                return CreateReadout("Volt 1", "BatteryVoltage", "{0:0.00} V", "ValueYellowFg", 48);
            }

            public static object BuildVolt2Panel(IServiceProvider serviceProvider)
            {
                return CreateReadout("Volt 2", "BatteryVoltage2", "{0:0.00} V", "ValueYellowFg", 48);
            }

            public static object BuildAltitudePanel(IServiceProvider serviceProvider)
            {
                return CreateReadout("Altitude", "Altitude", "{0:0.0} m", "AccentBrush", 50);
            }

            private static StackPanel CreateReadout(string label, string valueProperty, string valueFormat, string valueBrushKey, double valueMinWidth)
            {
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4
                };

                var labelBlock = new TextBlock();
                panel.Children.Add(labelBlock);
                labelBlock.Text = label;
                labelBlock.Bind(TextBlock.FontSizeProperty, BindToView("StatusBarLabelFontSize"));
                // The brush is looked up by resource key from the block's place in the tree, so a
                // change to that resource updates the colour.
                labelBlock.Bind(TextBlock.ForegroundProperty, labelBlock.GetResourceObservable("TextMutedBrush"));
                labelBlock.VerticalAlignment = VerticalAlignment.Center;

                var valueBlock = new TextBlock();
                panel.Children.Add(valueBlock);
                var valueBinding = BindToView(valueProperty);
                // The format is applied to the bound value, so 12.6 with "{0:0.00} V" shows as
                // "12.60 V".
                valueBinding.StringFormat = valueFormat;
                valueBlock.Bind(TextBlock.TextProperty, valueBinding);
                valueBlock.Bind(TextBlock.FontSizeProperty, BindToView("StatusBarFontSize"));
                valueBlock.FontWeight = FontWeight.SemiBold;
                valueBlock.Bind(TextBlock.ForegroundProperty, valueBlock.GetResourceObservable(valueBrushKey));
                valueBlock.VerticalAlignment = VerticalAlignment.Center;
                // A fixed minimum width stops the value from shrinking when it has fewer digits,
                // so later readouts keep their position.
                valueBlock.MinWidth = valueMinWidth;

                return panel;
            }

            /// <summary>
            /// ReflectionBinding resolves the path by name at runtime, so a misspelt property is
            /// not caught at compile time.
            /// </summary>
            private static ReflectionBinding BindToView(string viewModelProperty)
            {
                return new ReflectionBinding("DataContext." + viewModelProperty)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                };
            }
        }
    }
}
