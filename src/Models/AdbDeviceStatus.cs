namespace ADBDeviceManager.Models;

/// <summary>
/// adb 报告的设备状态。
/// </summary>
public enum AdbDeviceStatus
{
    Online,
    Offline,
    Unauthorized,
    Unknown
}
