using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using ADBDeviceManager.Models;
using ADBDeviceManager.Services;
using ADBDeviceManager.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ADBDeviceManager.ViewModels;

/// <summary>
/// 设备页：设备列表、TCP/IP 连接、别名和受管应用。
/// </summary>
public partial class DeviceViewModel : PageViewModelBase
{
    private readonly AdbService _adbService;
    private readonly DeviceService _deviceService;
    private readonly Action<AdbDevice> _selectDevice;
    private readonly Func<Task> _refreshDevices;
    private readonly Func<AdbDevice, Task> _launchRemoteControl;

    public ObservableCollection<AdbDevice> Devices { get; }

    /// <summary>
    /// Shared with the log page, so it is refilled in place and never replaced.
    /// </summary>
    public ObservableCollection<DeviceApp> Apps { get; } = new();

    [ObservableProperty]
    private string _tcpIpAddress = string.Empty;

    [ObservableProperty]
    private string _tcpPort = "5555";

    [ObservableProperty]
    private string _aliasText = string.Empty;

    [ObservableProperty]
    private bool _isConnecting;

    [ObservableProperty]
    private bool _isLoadingApps;

    [ObservableProperty]
    private string _appsStatus = "请选择在线设备";

    /// <summary>
    /// Set by "添加设备" so the view moves focus to the IP box.
    /// </summary>
    [ObservableProperty]
    private bool _focusTcpConnection;

    public DeviceViewModel(
        AdbService adbService,
        DeviceService deviceService,
        ObservableCollection<AdbDevice> devices,
        Action<AdbDevice> selectDevice,
        Func<Task> refreshDevices,
        Func<AdbDevice, Task> launchRemoteControl)
    {
        _adbService = adbService;
        _deviceService = deviceService;
        Devices = devices;
        _selectDevice = selectDevice;
        _refreshDevices = refreshDevices;
        _launchRemoteControl = launchRemoteControl;
    }

    [RelayCommand]
    private Task RefreshAsync() => _refreshDevices();

    [RelayCommand]
    private void SelectDevice(AdbDevice? device)
    {
        if (device is not null) _selectDevice(device);
    }

    [RelayCommand]
    private Task RemoteControlAsync(AdbDevice? device)
    {
        return device is null ? Task.CompletedTask : _launchRemoteControl(device);
    }

    /// <summary>
    /// Empty or malformed input only sets a message; nothing runs.
    /// </summary>
    [RelayCommand]
    private async Task ConnectTcpAsync()
    {
        FocusTcpConnection = false;
        var ipAddress = TcpIpAddress.Trim();
        if (!IPAddress.TryParse(ipAddress, out var address) ||
            address.AddressFamily != AddressFamily.InterNetwork ||
            ipAddress.Split('.').Length != 4)
        {
            StatusMessage = "请输入正确的 IP 地址，例如 192.168.1.20";
            return;
        }

        if (!int.TryParse(TcpPort.Trim(), out var port) || port is < 1 or > 65535)
        {
            StatusMessage = "端口必须是 1 到 65535 之间的数字";
            return;
        }

        IsConnecting = true;
        StatusMessage = $"正在连接 {ipAddress}:{port}…";
        try
        {
            var result = await _deviceService.ConnectAsync(ipAddress, port);
            StatusMessage = $"{result.Endpoint}：{result.StatusText} · {result.Detail}";
            if (result.Status != TcpConnectionStatus.NetworkUnreachable) await _refreshDevices();
        }
        catch (Exception ex)
        {
            StatusMessage = $"连接失败：{ex.Message}";
        }
        finally
        {
            IsConnecting = false;
        }
    }

    [RelayCommand]
    private async Task DisconnectAsync(AdbDevice? device)
    {
        if (device is null) return;
        var result = await _adbService.DisconnectAsync(device.Serial);
        StatusMessage = result.Success ? $"已断开 {device.DisplayName}" : $"断开失败：{result.CombinedOutput}";
        await _refreshDevices();
    }

    /// <summary>
    /// Connects every saved TCP/IP device, shows the results, then refreshes the list.
    /// </summary>
    [RelayCommand]
    private async Task AutoConnectAsync()
    {
        IsConnecting = true;
        StatusMessage = "正在自动连接已保存的 TCP/IP 设备…";
        try
        {
            var results = await _deviceService.ConnectSavedDevicesAsync();
            if (results.Count == 0)
            {
                StatusMessage = "没有已保存别名的 TCP/IP 设备";
                return;
            }

            StatusMessage = $"自动连接完成：{results.Count(result => result.Status == TcpConnectionStatus.Connected)}/{results.Count} 台连接成功";
            new TcpConnectionResultsWindow(results) { Owner = Application.Current.MainWindow }.ShowDialog();
            await _refreshDevices();
        }
        catch (Exception ex)
        {
            StatusMessage = $"自动连接失败：{ex.Message}";
        }
        finally
        {
            IsConnecting = false;
        }
    }

    /// <summary>
    /// A blank alias clears the saved one, so the serial shows again.
    /// </summary>
    [RelayCommand]
    private async Task SaveAliasAsync()
    {
        if (CurrentDevice is null)
        {
            StatusMessage = "请先选择一台设备";
            return;
        }

        try
        {
            _deviceService.SetAlias(CurrentDevice.Serial, AliasText);
        }
        catch (Exception ex)
        {
            StatusMessage = $"别名保存失败：{ex.Message}";
            return;
        }

        StatusMessage = string.IsNullOrWhiteSpace(AliasText)
            ? $"已清除 {CurrentDevice.Serial} 的别名"
            : $"已将 {CurrentDevice.Serial} 命名为 {AliasText.Trim()}";
        AliasText = string.Empty;
        await _refreshDevices();
    }

    [RelayCommand]
    private Task ReloadAppsAsync() => LoadAppsAsync(CurrentDevice);

    /// <summary>
    /// Results for a device that is no longer current are dropped. The list is cleared again right
    /// before it is filled, so overlapping loads never leave duplicates.
    /// </summary>
    public async Task LoadAppsAsync(AdbDevice? device)
    {
        Apps.Clear();
        if (device is null || !device.IsOnline)
        {
            AppsStatus = device is null ? "请选择在线设备" : "当前设备不在线，无法读取应用";
            return;
        }

        IsLoadingApps = true;
        AppsStatus = $"正在读取 {device.DisplayName} 的受管应用…";
        try
        {
            var apps = await _adbService.GetManagedAppsAsync(device.Serial);
            if (!string.Equals(CurrentDevice?.Serial, device.Serial, StringComparison.OrdinalIgnoreCase)) return;
            Apps.Clear();
            foreach (var app in apps)
            {
                Apps.Add(app);
            }

            AppsStatus = apps.Count == 0 ? "当前设备没有受管应用" : $"共 {apps.Count} 个受管应用";
        }
        catch (Exception ex)
        {
            if (string.Equals(CurrentDevice?.Serial, device.Serial, StringComparison.OrdinalIgnoreCase))
            {
                AppsStatus = $"读取应用失败：{ex.Message}";
            }
        }
        finally
        {
            IsLoadingApps = false;
        }
    }

    [RelayCommand]
    private Task EnableAppAsync(DeviceApp? app) => RunAppCommandAsync(app, "启用", _adbService.EnableAppAsync, app => app.IsEnabled = true);

    [RelayCommand]
    private Task DisableAppAsync(DeviceApp? app) => RunAppCommandAsync(app, "停用", _adbService.DisableAppAsync, app =>
    {
        // Disabling also ends the app's process.
        app.IsEnabled = false;
        app.IsRunning = false;
    });

    [RelayCommand]
    private Task StopAppAsync(DeviceApp? app) => RunAppCommandAsync(app, "停止", _adbService.StopAppAsync, app => app.IsRunning = false);

    /// <summary>
    /// Only this row is marked busy while the command runs; its state changes only on success.
    /// </summary>
    private async Task RunAppCommandAsync(
        DeviceApp? app,
        string actionName,
        Func<string, string, CancellationToken, Task<AdbResult>> command,
        Action<DeviceApp> onSuccess)
    {
        if (app is null || !RequireDevice(out var serial)) return;

        app.IsBusy = true;
        try
        {
            var result = await command(serial, app.PackageName, CancellationToken.None);
            if (result.Success)
            {
                onSuccess(app);
                StatusMessage = $"已{actionName} {app.Name}";
            }
            else
            {
                StatusMessage = $"{actionName}失败：{result.CombinedOutput}";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"{actionName}失败：{ex.Message}";
        }
        finally
        {
            app.IsBusy = false;
        }
    }

    /// <summary>
    /// Starts from the device's apps.json, or from the defaults when it is missing or unreadable.
    /// </summary>
    [RelayCommand]
    private async Task ConfigureLauncherAsync(DeviceApp? app)
    {
        if (app is null || !RequireDevice(out var serial)) return;

        app.IsBusy = true;
        LauncherAppsConfig configuration;
        try
        {
            var result = await _adbService.ReadTextFileAsync(serial, LauncherAppsConfig.RemotePath);
            configuration = result.Success ? ParseLauncherConfig(result.StandardOutput) : new LauncherAppsConfig();
        }
        catch (Exception ex)
        {
            StatusMessage = $"读取启动程序配置失败：{ex.Message}";
            return;
        }
        finally
        {
            app.IsBusy = false;
        }

        var window = new LauncherConfigWindow(new LauncherConfigViewModel(serial, configuration, _adbService, Devices))
        {
            Owner = Application.Current.MainWindow
        };
        if (window.ShowDialog() == true) StatusMessage = "启动程序配置已保存到设备";
    }

    [RelayCommand]
    private async Task ViewDeviceStatusAsync(DeviceApp? app)
    {
        if (app is null || !RequireDevice(out var serial)) return;

        var ipAddress = await GetDeviceIpAddressAsync(serial);
        if (ipAddress.Length == 0)
        {
            StatusMessage = "无法读取设备 IP 地址";
            return;
        }

        new WxDeviceStatusWindow(new WxDeviceStatusViewModel(ipAddress)) { Owner = Application.Current.MainWindow }.ShowDialog();
    }

    /// <summary>
    /// The host part of a TCP/IP serial, else the "src" address of the device's own routes.
    /// </summary>
    private async Task<string> GetDeviceIpAddressAsync(string serial)
    {
        if (DeviceService.TryParseEndpoint(serial, out var host, out _)) return host;

        var result = await _adbService.ExecuteAsync(serial, "shell ip route");
        var tokens = result.StandardOutput.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
        var sourceIndex = Array.IndexOf(tokens, "src");
        return result.Success && sourceIndex >= 0 && sourceIndex + 1 < tokens.Length ? tokens[sourceIndex + 1] : string.Empty;
    }

    private static LauncherAppsConfig ParseLauncherConfig(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<LauncherAppsConfig>(json) ?? new LauncherAppsConfig();
        }
        catch (JsonException)
        {
            return new LauncherAppsConfig();
        }
    }
}
