/*
 * Hosts a parameters control, logs a startup timing mark, and passes search-box focus requests to
 * it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using GcsX.Utils;

namespace GcsX.Views
{
    public partial class ParametersView : UserControl
    {
        public ParametersView()
        {
            InitializeComponent();
            StartupTimeline.Mark("      sub: ParametersView");
        }

        /// <summary>
        /// Does nothing if no ParametersCtrl control is found.
        /// </summary>
        public void FocusSearchBox() => this.FindControl<ParametersControl>("ParametersCtrl")?.FocusSearchBox();
    }
}
