using System.Windows.Controls;

namespace ADBDeviceManager.Views
{
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            // Loads the layout from XAML; this view has no other code-behind.
            InitializeComponent();
        }
    }
}
