using System.Windows.Controls;

namespace ADBDeviceManager.Views
{
    /// <summary>
    /// Interaction logic for CommandView.xaml
    /// </summary>
    public partial class CommandView : UserControl
    {
        public CommandView()
        {
            // Loads the layout from XAML; this view has no other code-behind.
            InitializeComponent();
        }

    }
}
