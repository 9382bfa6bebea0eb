/*
 * Holds the row state for one device in a batch command run: whether it is selected, whether it is
 * executing, and a result text with a colour string. The device's name, serial and connection type
 * are read through to the wrapped AdbDevice.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ADBDeviceManager.Models;

namespace ADBDeviceManager.ViewModels;

/// <summary>
/// 表示命令批量中的设备项视图模型，包含设备选择状态和执行结果。
/// </summary>
public partial class CommandBatchDeviceItemViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isExecuting;

    [ObservableProperty]
    private bool _isSelected = true;

    [ObservableProperty]
    private string _resultText = "待执行";

    [ObservableProperty]
    private string _resultColor = "#64748B";

    /// <summary>
    /// 获取底层 ADB 设备模型。
    /// </summary>
    public AdbDevice Device { get; }

    /// <summary>
    /// 获取设备列表中展示的名称。
    /// </summary>
    public string DisplayName => Device.DisplayName;

    /// <summary>
    /// 获取设备序列号。
    /// </summary>
    public string Serial => Device.Serial;

    /// <summary>
    /// 获取设备连接方式。
    /// </summary>
    public string ConnectionType => Device.ConnectionType;

    /// <summary>
    /// 获取当前行是否可以被选中。
    /// </summary>
    public bool CanSelect => !IsExecuting;

    /// <summary>
    /// CanSelect is derived from IsExecuting and has no backing field, so without this notification
    /// bindings to it would not refresh.
    /// </summary>
    partial void OnIsExecutingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanSelect));
    }

    public CommandBatchDeviceItemViewModel(AdbDevice device)
    {
        Device = device;
    }
}
