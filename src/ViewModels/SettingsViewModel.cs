/*
 * Edits application settings through a buffer of observable properties. The constructor copies the
 * current values in, the file dialogs fill the two path fields, and Save validates the interval.
 * Save then writes the values back into the settings object, persists them, points the ADB service
 * at the new path and finally runs the caller's applySettings callback. Nothing reaches the
 * settings object until Save passes validation.
 */
using System.Windows;
using ADBDeviceManager.Models;
using ADBDeviceManager.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace ADBDeviceManager.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly ConfigService _configService;
    private readonly AppSettings _settings;
    private readonly AdbService _adbService;
    private readonly Action _applySettings;

    [ObservableProperty]
    private string _adbPath = string.Empty;

    [ObservableProperty]
    private string _scrcpyPath = string.Empty;

    [ObservableProperty]
    private bool _autoRefresh;

    /// <summary>
    /// Held as text so the bound field can take any input; Save parses it and checks its range.
    /// </summary>
    [ObservableProperty]
    private string _refreshInterval = "3000";

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public SettingsViewModel(ConfigService configService, AppSettings settings, AdbService adbService, Action applySettings)
    {
        _configService = configService;
        _settings = settings;
        _adbService = adbService;
        _applySettings = applySettings;

        AdbPath = settings.AdbPath;
        ScrcpyPath = settings.ScrcpyPath;
        AutoRefresh = settings.AutoRefresh;
        RefreshInterval = settings.RefreshIntervalMs.ToString();
        ConfigDirectory = configService.ConfigDirectory;
    }

    public string ConfigDirectory { get; }

    [RelayCommand]
    private void BrowseAdb()
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择 adb.exe",
            Filter = "ADB 可执行文件 (adb.exe)|adb.exe|可执行文件 (*.exe)|*.exe|所有文件 (*.*)|*.*",
            CheckFileExists = true
        };
        // ShowDialog returns null or false when the dialog is cancelled, so the path only changes
        // on a confirmed choice.
        if (dialog.ShowDialog() == true)
        {
            AdbPath = dialog.FileName;
        }
    }

    [RelayCommand]
    private void BrowseScrcpy()
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择 scrcpy.exe",
            Filter = "scrcpy 可执行文件 (scrcpy.exe)|scrcpy.exe|可执行文件 (*.exe)|*.exe|所有文件 (*.*)|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog() == true)
        {
            ScrcpyPath = dialog.FileName;
        }
    }

    [RelayCommand]
    private void Save()
    {
        // Accepts 1000 to 60000 inclusive: "3000" passes, while "500" or "abc" shows a box and
        // returns before any setting is changed.
        if (!int.TryParse(RefreshInterval, out var interval) || interval < 1000 || interval > 60000)
        {
            MessageBox.Show("刷新间隔必须是 1000 到 60000 毫秒之间的数字。", "设置无效", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A blank ADB path falls back to "adb.exe", but a blank scrcpy path stays empty, which
        // RemoteControlViewModel treats as not configured.
        _settings.AdbPath = string.IsNullOrWhiteSpace(AdbPath) ? "adb.exe" : AdbPath.Trim();
        _settings.ScrcpyPath = ScrcpyPath.Trim();
        _settings.AutoRefresh = AutoRefresh;
        _settings.RefreshIntervalMs = interval;
        // The settings object is edited in place before saving, so any holder of the same instance
        // sees the new values; the ADB path update and the callback run only after persistence.
        _configService.SaveSettings(_settings);
        _adbService.UpdatePath(_settings.AdbPath);
        _applySettings();
        StatusMessage = "设置已保存";
    }
}
