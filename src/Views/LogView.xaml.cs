/*
 * Shows log text and keeps the newest output in view.
 */
namespace ADBDeviceManager.Views;

/// <summary>
/// Interaction logic for LogView.xaml
/// </summary>
public partial class LogView : System.Windows.Controls.UserControl
{
    public LogView()
    {
        InitializeComponent();
    }

    private void LogOutputBox_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Scrolling on each text change keeps newly appended lines visible.
        LogOutputBox.ScrollToEnd();
    }
}
