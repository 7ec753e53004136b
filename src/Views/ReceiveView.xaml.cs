using System.Windows.Controls;

namespace PhotoDriveViewer.Views;

public partial class ReceiveView : UserControl
{
    public ReceiveView()
    {
        // InitializeComponent loads the XAML, so the named elements exist only after this call.
        InitializeComponent();
    }
}
