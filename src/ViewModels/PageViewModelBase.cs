/*
 * Shared base for page view models: it holds the selected device and a status line as observable
 * properties, and offers helpers that check for an online device and show message boxes.
 */
using ADBDeviceManager.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;

namespace ADBDeviceManager.ViewModels;

public abstract partial class PageViewModelBase : ObservableObject
{
    [ObservableProperty]
    private AdbDevice? _currentDevice;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>
    /// Succeeds only when a device is selected and online; otherwise serial is set to empty and an
    /// information box is shown before returning false.
    /// </summary>
    protected bool RequireDevice(out string serial)
    {
        if (CurrentDevice is not null && CurrentDevice.IsOnline)
        {
            serial = CurrentDevice.Serial;
            return true;
        }

        serial = string.Empty;
        MessageBox.Show("请先选择一台在线设备。", "没有可用设备", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    protected static void ShowError(string message)
    {
        MessageBox.Show(message, "操作失败", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
