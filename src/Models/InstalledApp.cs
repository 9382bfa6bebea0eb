/*
 * Represents an installed package with enabled and busy flags, from which status text, colours and
 * the enable, disable and uninstall actions are derived for binding. Each generated change
 * callback notifies the computed properties that read its flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ADBDeviceManager.Models;

/// <summary>
/// 设备已安装应用模型
/// </summary>
public partial class InstalledApp : ObservableObject
{
    /// <summary>
    /// 初始化已安装应用
    /// </summary>
    public InstalledApp(string packageName, string displayName, bool isEnabled)
    {
        PackageName = packageName;
        DisplayName = displayName;
        IsEnabled = isEnabled;
    }

    /// <summary>
    /// 包名
    /// </summary>
    public string PackageName { get; }

    /// <summary>
    /// 展示名称
    /// </summary>
    public string DisplayName { get; }

    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// There is no running state here, so status has only two values.
    /// </summary>
    public string StatusText => IsEnabled ? "已启用" : "已禁用";

    public string StatusColor => IsEnabled ? "#20B26B" : "#E59A17";

    public string StatusBackground => IsEnabled ? "#E9F8F0" : "#FFF6DF";

    public bool CanEnable => !IsBusy && !IsEnabled;

    public bool CanDisable => !IsBusy && IsEnabled;

    /// <summary>
    /// Uninstalling ignores IsEnabled; only a running operation blocks it.
    /// </summary>
    public bool CanUninstall => !IsBusy;

    /// <summary>
    /// CanUninstall is not listed because it does not read IsEnabled.
    /// </summary>
    partial void OnIsEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusColor));
        OnPropertyChanged(nameof(StatusBackground));
        OnPropertyChanged(nameof(CanEnable));
        OnPropertyChanged(nameof(CanDisable));
    }

    /// <summary>
    /// All three action properties read IsBusy, so each must be refreshed.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanEnable));
        OnPropertyChanged(nameof(CanDisable));
        OnPropertyChanged(nameof(CanUninstall));
    }
}
