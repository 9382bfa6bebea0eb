/*
 * Loads the application management view's XAML and holds no other logic.
 */
using System.Windows.Controls;

namespace ADBDeviceManager.Views;

public partial class ApplicationManagementView : UserControl
{
    public ApplicationManagementView()
    {
        InitializeComponent();
    }
}
