using System.Windows.Controls;

namespace ADBDeviceManager.Views
{
    /// <summary>
    /// Interaction logic for DeviceView.xaml
    /// </summary>
    public partial class DeviceView : UserControl
    {
        public DeviceView()
        {
            // Loads the layout from XAML; this view has no other code-behind.
            InitializeComponent();
        }
    }
}
