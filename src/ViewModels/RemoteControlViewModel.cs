/*
 * Starts scrcpy as a detached process for an online device and tracks the single process it
 * started. A launch checks in order that a scrcpy path is set, that the device is online, and that
 * the tracked process is not still running. Each failed check sets StatusMessage and returns, and
 * the first two also show a warning box. RefreshSettings re-reads the path from the settings
 * object, and IsScrcpyConfigured is re-raised whenever the path changes.
 */
using System.Diagnostics;
using ADBDeviceManager.Models;
using ADBDeviceManager.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ADBDeviceManager.ViewModels;

public partial class RemoteControlViewModel : PageViewModelBase
{
    private readonly ProcessRunner _processRunner;
    private readonly AppSettings _settings;
    /// <summary>
    /// Only the most recently started scrcpy process; it stays set after that process exits so the
    /// next launch can dispose of it.
    /// </summary>
    private Process? _scrcpyProcess;

    [ObservableProperty]
    private string _scrcpyPath = string.Empty;

    public RemoteControlViewModel(ProcessRunner processRunner, AppSettings settings)
    {
        _processRunner = processRunner;
        _settings = settings;
        ScrcpyPath = settings.ScrcpyPath;
        StatusMessage = string.IsNullOrWhiteSpace(ScrcpyPath)
            ? "请先在设置中配置 scrcpy.exe 路径"
            : "点击设备列表中对应行的远程控制按钮即可启动";
    }

    public bool IsScrcpyConfigured => !string.IsNullOrWhiteSpace(ScrcpyPath);

    public void RefreshSettings()
    {
        ScrcpyPath = _settings.ScrcpyPath;
        OnPropertyChanged(nameof(IsScrcpyConfigured));
    }

    public Task LaunchForCurrentDeviceAsync()
    {
        return LaunchForDeviceAsync(CurrentDevice);
    }

    public Task LaunchForDeviceAsync(AdbDevice? device)
    {
        if (!IsScrcpyConfigured)
        {
            StatusMessage = "请先在设置中配置 scrcpy.exe 路径，再使用远程控制";
            ShowError("请先打开“设置”，配置 scrcpy.exe 的完整路径。\n\n例如：C:\\Tools\\scrcpy\\scrcpy.exe");
            return Task.CompletedTask;
        }

        if (device is null || !device.IsOnline)
        {
            StatusMessage = "请先选择一台在线设备";
            ShowError("当前设备不在线，无法启动远程控制。");
            return Task.CompletedTask;
        }

        var serial = device.Serial;
        // The running check does not compare serials, so while a session for one device is open, a
        // launch for another device only reports that control is already running.
        if (IsScrcpyRunning())
        {
            StatusMessage = "远程控制已在运行";
            return Task.CompletedTask;
        }

        // For a serial of "abc123" this passes -s abc123 to scrcpy, plus a window title built from
        // the device's display name.
        var arguments = new[] { "-s", serial, "--window-title", $"远程控制 · {device.DisplayName}" };
        // On failure the runner returns null and error holds the reason. The previous, exited
        // process is released first.
        _scrcpyProcess?.Dispose();
        _scrcpyProcess = _processRunner.StartDetached(ScrcpyPath.Trim(), arguments, out var error);
        if (_scrcpyProcess is null)
        {
            StatusMessage = $"scrcpy 启动失败：{error}";
            ShowError(StatusMessage);
            return Task.CompletedTask;
        }

        StatusMessage = $"已启动远程控制：{serial}";
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task LaunchAsync()
    {
        return LaunchForCurrentDeviceAsync();
    }

    private bool IsScrcpyRunning()
    {
        try
        {
            // HasExited throws InvalidOperationException when no process is associated with the
            // object; that case counts as not running.
            return _scrcpyProcess is not null && !_scrcpyProcess.HasExited;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    partial void OnScrcpyPathChanged(string value)
    {
        OnPropertyChanged(nameof(IsScrcpyConfigured));
    }
}
