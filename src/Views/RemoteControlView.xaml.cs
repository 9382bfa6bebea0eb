using System.Windows.Controls;

namespace ADBDeviceManager.Views
{
    /// <summary>
    /// Interaction logic for RemoteControlView.xaml
    /// </summary>
    public partial class RemoteControlView : UserControl
    {
        public RemoteControlView()
        {
            // Loads the layout from XAML; this view has no other code-behind.
            InitializeComponent();
        }
    }
}
