using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GcsX.Views
{
    public partial class SitlSimulationCardView : UserControl
    {
        /// <summary>
        /// View only; all state and commands come from the bound SitlSimulationCardViewModel.
        /// </summary>
        public SitlSimulationCardView()
        {
            InitializeComponent();
        }
    }
}
