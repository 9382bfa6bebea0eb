using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ADBDeviceManager.Models;

/// <summary>
/// 启动程序应用列表配置。
/// </summary>
public sealed class LauncherAppsConfig
{
    /// <summary>
    /// 远端配置文件路径。
    /// </summary>
    public const string RemotePath =
        "/system/etc/link.zalritia.launcher/files/apps.json";

    /// <summary>
    /// 需要强制解冻的设置包名。
    /// </summary>
    public const string SettingsPackageName = "com.android.settings";

    /// <summary>
    /// 受管理的业务应用列表。
    /// </summary>
    [JsonPropertyName("apps")]
    public List<LauncherAppConfigItem> Apps { get; set; } = [];

    /// <summary>
    /// 待启动的业务应用包名。
    /// </summary>
    [JsonPropertyName("mainApp")]
    public string MainApp { get; set; } = string.Empty;

    /// <summary>
    /// 启动延迟时间，单位为毫秒。
    /// </summary>
    [JsonPropertyName("launchDelayTime")]
    public int LaunchDelayTime { get; set; } = 5000;

    /// <summary>
    /// 设备状态轮询时间，单位为毫秒。
    /// </summary>
    [JsonPropertyName("queryPollingTime")]
    public int QueryPollingTime { get; set; } = 5000;
}
