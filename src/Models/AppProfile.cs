namespace ADBDeviceManager.Models;

/// <summary>应用预设</summary>
public sealed class AppProfile
{
    public string Name { get; set; } = string.Empty;

    public string PackageName { get; set; } = string.Empty;
}
