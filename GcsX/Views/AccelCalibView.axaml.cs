using Avalonia.Controls;

namespace GcsX.Views
{
    public partial class AccelCalibView : UserControl
    {
        /// <summary>
        /// Markup binds to AccelCalibCardViewModel, so DataContext must supply one.
        /// </summary>
        public AccelCalibView()
        {
            InitializeComponent();
        }
    }
}
