namespace ADBDeviceManager.Models;

/// <summary>程序设置</summary>
public sealed class AppSettings
{
    public string AdbPath { get; set; } = "adb.exe";

    /// <summary>
    /// Empty until configured; remote control reports it as not configured.
    /// </summary>
    public string ScrcpyPath { get; set; } = string.Empty;

    public bool AutoRefresh { get; set; } = true;

    public int RefreshIntervalMs { get; set; } = 3000;
}
