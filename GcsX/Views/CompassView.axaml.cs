/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace GcsX.Views;

public partial class CompassView : UserControl
{
    public CompassView()
    {
        InitializeComponent();
    }
}
