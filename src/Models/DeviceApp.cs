/*
 * Represents one installed app on a device, with enabled, running and busy flags that drive status
 * text, colours and button availability for binding. The toolkit generates the observable
 * properties from the three flag fields. The partial change callbacks then raise PropertyChanged
 * for each computed property that reads the changed flag, because computed getters raise no
 * notification of their own. While IsBusy is true, every Can property is false.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ADBDeviceManager.Models;

/// <summary>
/// 设备已安装应用模型
/// </summary>
public partial class DeviceApp : ObservableObject
{
    /// <summary>
    /// 初始化设备应用
    /// </summary>
    public DeviceApp(string packageName, string name, bool isEnabled, bool isRunning)
    {
        // Setting a flag to true here runs its change callback; setting false matches the field
        // default, so the generated setter skips it.
        PackageName = packageName;
        Name = name;
        IsEnabled = isEnabled;
        IsRunning = isRunning;
    }

    /// <summary>
    /// 包名
    /// </summary>
    public string PackageName { get; }

    /// <summary>
    /// 应用名称
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// 是否已启用
    /// </summary>
    [ObservableProperty]
    private bool _isEnabled;

    /// <summary>
    /// 是否正在运行
    /// </summary>
    [ObservableProperty]
    private bool _isRunning;

    /// <summary>
    /// 是否正在执行操作
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// 状态文本
    /// </summary>
    public string StatusText
    {
        get
        {
            // Disabled takes precedence over running, so a disabled app shows 已停用 even when
            // IsRunning is true.
            if (!IsEnabled)
            {
                return "已停用";
            }

            return IsRunning ? "运行中" : "已启用 · 未运行";
        }
    }

    /// <summary>
    /// 状态文字颜色
    /// </summary>
    public string StatusColor
    {
        get
        {
            // Uses the same precedence as StatusText, so the text and its colour always describe
            // the same state.
            if (!IsEnabled)
            {
                return "#E59A17";
            }

            return IsRunning ? "#20B26B" : "#1769E8";
        }
    }

    /// <summary>
    /// 状态标签背景色
    /// </summary>
    public string StatusBackground
    {
        get
        {
            if (!IsEnabled)
            {
                return "#FFF6DF";
            }

            return IsRunning ? "#E9F8F0" : "#EAF2FF";
        }
    }

    /// <summary>
    /// 当前应用是否为启动程序。
    /// </summary>
    public bool IsLauncher => PackageName.Equals(
        "link.zalritia.launcher",
        StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 是否可以配置启动程序。
    /// </summary>
    public bool CanConfigureLauncher => !IsBusy && IsLauncher;

    /// <summary>
    /// 当前应用是否为 wxphone 通信服务。
    /// </summary>
    public bool IsWxPhone => PackageName.Equals(
        "link.zalritia.wxphone",
        StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 是否可以查看设备状态。
    /// </summary>
    public bool CanViewDeviceStatus => !IsBusy && IsWxPhone;

    /// <summary>
    /// 是否可以点击启用按钮
    /// </summary>
    public bool CanEnable => !IsBusy && !IsEnabled;

    /// <summary>
    /// 是否可以点击停用按钮
    /// </summary>
    public bool CanDisable => !IsBusy && IsEnabled;

    /// <summary>
    /// 是否可以点击停止按钮
    /// </summary>
    public bool CanStop => !IsBusy && IsEnabled;

    /// <summary>
    /// 状态变化时同步刷新视图属性
    /// </summary>
    private void NotifyStatePropertiesChanged()
    {
        // Lists only the properties that read IsEnabled; CanConfigureLauncher and
        // CanViewDeviceStatus depend on IsBusy and the package name instead.
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusColor));
        OnPropertyChanged(nameof(StatusBackground));
        OnPropertyChanged(nameof(CanEnable));
        OnPropertyChanged(nameof(CanDisable));
        OnPropertyChanged(nameof(CanStop));
    }

    /// <summary>
    /// 启用状态变化回调
    /// </summary>
    partial void OnIsEnabledChanged(bool value)
    {
        NotifyStatePropertiesChanged();
    }

    /// <summary>
    /// 运行状态变化回调
    /// </summary>
    partial void OnIsRunningChanged(bool value)
    {
        // IsRunning is read only by the three status properties, so no Can property needs
        // refreshing here.
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusColor));
        OnPropertyChanged(nameof(StatusBackground));
    }

    /// <summary>
    /// 忙碌状态变化回调
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        // Every Can property reads IsBusy, so all five are refreshed; leaving one out would keep
        // its button state stale after an operation ends.
        OnPropertyChanged(nameof(CanEnable));
        OnPropertyChanged(nameof(CanDisable));
        OnPropertyChanged(nameof(CanStop));
        OnPropertyChanged(nameof(CanConfigureLauncher));
        OnPropertyChanged(nameof(CanViewDeviceStatus));
    }
}
