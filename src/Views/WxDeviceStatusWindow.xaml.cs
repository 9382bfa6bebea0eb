/*
 * Status window bound to the given view model that starts a status refresh once it loads.
 */
using ADBDeviceManager.ViewModels;
using System.Windows;

namespace ADBDeviceManager.Views;

/// <summary>
/// WxDevice设备状态窗口的代码后置类
/// </summary>
public partial class WxDeviceStatusWindow : Window
{
    public WxDeviceStatusWindow(WxDeviceStatusViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        // 窗口加载时自动刷新状态
        Loaded += async (s, e) =>
        {
            // The refresh is awaited inside the Loaded handler, so the window is already on screen
            // while it runs.
            await viewModel.RefreshStatusCommand.ExecuteAsync(null);
        };
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
