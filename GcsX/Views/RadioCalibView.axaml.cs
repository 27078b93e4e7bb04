using Avalonia.Controls;

namespace GcsX.Views
{
    public partial class RadioCalibView : UserControl
    {
        public RadioCalibView()
        {
            // Bindings are compiled against RadioCalibCardViewModel, so DataContext must be one.
            InitializeComponent();
        }
    }
}
