/*
 * Loads the control's XAML layout and adds no logic of its own.
 */
using System.Windows.Controls;

namespace ADBDeviceManager.Views;

public partial class FilePushView : UserControl
{
    public FilePushView()
    {
        InitializeComponent();
    }
}
