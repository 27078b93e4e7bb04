using Avalonia.Controls;
using GcsX.Utils;

namespace GcsX.Views
{
    public partial class WorkspacePanelView : UserControl
    {
        public WorkspacePanelView()
        {
            InitializeComponent();
            // Records this view in the startup timeline only after InitializeComponent has built
            // its controls.
            StartupTimeline.Mark("      sub: WorkspacePanelView");
        }
    }
}
