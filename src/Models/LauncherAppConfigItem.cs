using System.Text.Json.Serialization;

namespace ADBDeviceManager.Models;

/// <summary>
/// 启动程序配置中的受管进程项。
/// </summary>
public sealed class LauncherAppConfigItem
{
    /// <summary>
    /// 受管进程包名。
    /// </summary>
    [JsonPropertyName("packageName")]
    public string PackageName { get; set; } = string.Empty;
}
