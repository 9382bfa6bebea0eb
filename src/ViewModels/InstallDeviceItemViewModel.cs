/*
 * Holds the state of one device row on the install page: whether it is selected, how far its APK
 * install has got, and the result text and colour. The device fields are read straight from the
 * AdbDevice model. CanSelect is computed from IsInstalling, so a change hook re-announces it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ADBDeviceManager.Models;

namespace ADBDeviceManager.ViewModels;

/// <summary>一键安装页设备项。</summary>
public partial class InstallDeviceItemViewModel : ObservableObject
{
    /// <summary>设备模型。</summary>
    public AdbDevice Device { get; }
    /// <summary>显示名称。</summary>
    public string DisplayName => Device.DisplayName;
    /// <summary>序列号。</summary>
    public string Serial => Device.Serial;
    /// <summary>连接类型。</summary>
    public string ConnectionType => Device.ConnectionType;

    /// <summary>APK总数。</summary>
    public int TotalApkCount { get; }
    /// <summary>
    /// Changing this count also raises ProgressText; for example, 2 done out of 5 shows "2/5 个
    /// APK".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressText))]
    private int _completedApkCount;
    /// <summary>进度文字。</summary>
    public string ProgressText => $"{CompletedApkCount}/{TotalApkCount} 个 APK";

    [ObservableProperty]
    private bool _isSelected = true;

    /// <summary>是否可选择。</summary>
    public bool CanSelect => !IsInstalling;

    [ObservableProperty]
    private bool _isInstalling;

    [ObservableProperty]
    private string _currentApkText = "等待安装";
    [ObservableProperty]
    private string _resultText = "待安装";
    /// <summary>
    /// The colour is a hex string and starts out paired with the "待安装" result.
    /// </summary>
    [ObservableProperty]
    private string _resultColor = "#64748B";

    public InstallDeviceItemViewModel(AdbDevice device, int totalApkCount)
    {
        Device = device;
        TotalApkCount = totalApkCount;
    }

    /// <summary>
    /// CanSelect has no backing field, so without this notice the view would not re-read it when an
    /// install starts or ends.
    /// </summary>
    partial void OnIsInstallingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanSelect));
    }
}
