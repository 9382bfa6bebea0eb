using CommunityToolkit.Mvvm.ComponentModel;

namespace ADBDeviceManager.Models;

/// <summary>
/// adb 设备。
/// </summary>
public partial class AdbDevice : ObservableObject
{
    public string Serial { get; init; } = string.Empty;

    /// <summary>
    /// The saved alias, or the serial when none is saved.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    public AdbDeviceStatus Status { get; init; }

    /// <summary>
    /// "USB" or "TCP/IP".
    /// </summary>
    public string ConnectionType { get; init; } = string.Empty;

    /// <summary>
    /// 是否为当前选中的设备。
    /// </summary>
    [ObservableProperty]
    private bool _isCurrent;

    public bool IsOnline => Status == AdbDeviceStatus.Online;

    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Serial : Name;
}
