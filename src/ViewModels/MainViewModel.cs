/*
 * Drives the main window: holds the device list, creates each page view model, and decides which
 * page is shown. The page view models share the Devices collection and services handed in here,
 * and the log page reads the device page's app list. A change of CurrentDevice is pushed to every
 * page and can start app reloads. Refreshes come from a dispatcher timer, the refresh command, the
 * device page callback and saved settings, and they all run through one guarded
 * RefreshDevicesAsync. Navigation uses string keys, and a separate boolean property for each page
 * lets the view highlight the active page.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ADBDeviceManager.Models;
using ADBDeviceManager.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace ADBDeviceManager.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        private readonly AdbService _adbService;
        private readonly DeviceService _deviceService;
        private readonly ConfigService _configService;
        private readonly ConfigurationSnapshot _configuration;
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// This flag blocks overlapping refreshes when a timer tick, a command or a settings save
        /// arrives while a refresh is still awaiting the device service.
        /// </summary>
        private bool _refreshInProgress;

        public ObservableCollection<AdbDevice> Devices { get; } = new();
        public DeviceViewModel DevicePage { get; }
        public InstallViewModel InstallPage { get; }
        public FilePushViewModel FilePushPage { get; }
        public LogViewModel LogPage { get; }
        public CommandViewModel CommandPage { get; }
        public ApplicationManagementViewModel ApplicationPage { get; }
        public RemoteControlViewModel RemotePage { get; }
        public SettingsViewModel SettingsPage { get; }
        /// <summary>
        /// DeviceCountText is computed, so RefreshDevicesAsync raises its change notification by
        /// hand.
        /// </summary>
        public string DeviceCountText => $"{Devices.Count} 台设备";
        public bool IsDevicesPage => CurrentPageKey == "Devices";
        public bool IsInstallPage => CurrentPageKey == "Install";
        public bool IsFilesPage => CurrentPageKey == "Files";
        public bool IsLogsPage => CurrentPageKey == "Logs";
        public bool IsCommandsPage => CurrentPageKey == "Commands";
        public bool IsApplicationsPage => CurrentPageKey == "Applications";
        public bool IsSettingsPage => CurrentPageKey == "Settings";

        [ObservableProperty] private AdbDevice? _currentDevice;
        [ObservableProperty] private object? _currentPage;
        [ObservableProperty] private string _currentPageKey = "Devices";
        [ObservableProperty] private bool _isRefreshing;
        [ObservableProperty] private string _statusMessage = "正在查找 ADB 设备…";

        public MainViewModel(AdbService adbService, DeviceService deviceService, ConfigService configService, ConfigurationSnapshot configuration, ProcessRunner processRunner)
        {
            _adbService = adbService;
            _deviceService = deviceService;
            _configService = configService;
            _configuration = configuration;

            RemotePage = new RemoteControlViewModel(processRunner, configuration.Settings);
            // The device page gets callbacks to select a device, start a shared refresh and start
            // remote control, so those actions stay in this class.
            DevicePage = new DeviceViewModel(
                adbService,
                deviceService,
                Devices,
                device => CurrentDevice = device,
                () => RefreshDevicesAsync(),
                device => RemotePage.LaunchForDeviceAsync(device));
            InstallPage = new InstallViewModel(adbService, Devices);
            FilePushPage = new FilePushViewModel(adbService, configService, configuration.Files);
            // The log page reads the device page's Apps collection, so the apps loaded for the
            // current device are also the apps whose logs can be viewed.
            LogPage = new LogViewModel(adbService, DevicePage.Apps);
            CommandPage = new CommandViewModel(adbService, Devices, new CommandHistoryService(configService.ConfigDirectory));
            ApplicationPage = new ApplicationManagementViewModel(adbService);
            SettingsPage = new SettingsViewModel(configService, configuration.Settings, adbService, ApplySettings);

            CurrentPage = DevicePage;
            _refreshTimer = new DispatcherTimer { Interval = RefreshInterval };
            // Ticks run on the dispatcher thread, and a tick that fires during a refresh returns
            // at once because of the in-progress flag.
            _refreshTimer.Tick += async (_, _) => await RefreshDevicesAsync();
            if (configuration.Settings.AutoRefresh) _refreshTimer.Start();
            // The first device load is started without awaiting; its failures are caught in
            // RefreshDevicesAsync and shown as a status message.
            _ = RefreshDevicesAsync();
        }

        partial void OnCurrentDeviceChanged(AdbDevice? oldValue, AdbDevice? newValue)
        {
            // Serials are compared ignoring case, so a refresh that yields a device with the same
            // serial and status updates the IsCurrent flags without reloading apps.
            var deviceConfigurationChanged = !string.Equals(oldValue?.Serial, newValue?.Serial, StringComparison.OrdinalIgnoreCase)
                || oldValue?.Status != newValue?.Status;
            if (oldValue is not null) oldValue.IsCurrent = false;
            if (newValue is not null) newValue.IsCurrent = true;
            DevicePage.CurrentDevice = newValue;
            // App loading is started here without awaiting, so the remaining pages receive the new
            // device straight away.
            if (deviceConfigurationChanged) DevicePage.LoadAppsAsync(newValue);
            InstallPage.CurrentDevice = newValue;
            FilePushPage.CurrentDevice = newValue;
            LogPage.CurrentDevice = newValue;
            CommandPage.CurrentDevice = newValue;
            ApplicationPage.CurrentDevice = newValue;
            if (deviceConfigurationChanged) ApplicationPage.LoadAppsAsync(newValue);
            RemotePage.CurrentDevice = newValue;
        }

        [RelayCommand]
        private async Task RefreshDevicesAsync()
        {
            if (_refreshInProgress) return;
            _refreshInProgress = true;
            IsRefreshing = true;
            // The serial is saved before Devices is cleared, so the same device can be selected
            // again after the reload.
            var selectedSerial = CurrentDevice?.Serial;
            try
            {
                var loaded = await _deviceService.RefreshAsync();
                Devices.Clear();
                foreach (var device in loaded) Devices.Add(device);
                OnPropertyChanged(nameof(DeviceCountText));
                // The selection prefers the same serial, then the first online device, then the
                // first device, then null. With a null saved serial, Equals returns false, so the
                // first online device is chosen.
                var selected = Devices.FirstOrDefault(device => device.Serial.Equals(selectedSerial, StringComparison.OrdinalIgnoreCase))
                               ?? Devices.FirstOrDefault(device => device.IsOnline)
                               ?? Devices.FirstOrDefault();
                // Assigning CurrentDevice runs OnCurrentDeviceChanged when the value differs, and
                // that pushes the device to every page.
                CurrentDevice = selected;
                StatusMessage = Devices.Count == 0 ? "未发现设备，请连接 USB 或添加 TCP/IP 设备" : $"最后刷新：{DateTime.Now:HH:mm:ss} · {Devices.Count} 台设备在线列表";
            }
            catch (Exception exception)
            {
                StatusMessage = "设备刷新失败：" + exception.Message;
            }
            finally
            {
                IsRefreshing = false;
                _refreshInProgress = false;
            }
        }

        [RelayCommand]
        private void SelectDevice(AdbDevice? device)
        {
            if (device is not null) CurrentDevice = device;
        }

        [RelayCommand]
        private void Navigate(string pageKey)
        {
            // Leaving the Logs page stops the stream, so logcat does not keep running while the
            // page is hidden.
            if (CurrentPageKey == "Logs" && pageKey != "Logs") LogPage.StopStreamingAsync();
            // A null key falls back to "Devices". An unknown key such as "Remote" shows
            // DevicePage, but every Is*Page flag reads false.
            CurrentPageKey = pageKey ?? "Devices";
            CurrentPage = CurrentPageKey switch
            {
                "Install" => InstallPage,
                "Files" => FilePushPage,
                "Logs" => LogPage,
                "Commands" => CommandPage,
                "Applications" => ApplicationPage,
                "Settings" => SettingsPage,
                _ => DevicePage
            };
        }

        [RelayCommand]
        private void AddDevice()
        {
            Navigate("Devices");
            // The flag is set after navigating, so the device page is already current when it
            // reacts.
            DevicePage.FocusTcpConnection = true;
        }

        partial void OnCurrentPageKeyChanged(string value)
        {
            // The Is*Page flags are computed from CurrentPageKey, so each one is raised after
            // every key change.
            OnPropertyChanged(nameof(IsDevicesPage)); OnPropertyChanged(nameof(IsInstallPage)); OnPropertyChanged(nameof(IsFilesPage));
            OnPropertyChanged(nameof(IsLogsPage)); OnPropertyChanged(nameof(IsCommandsPage)); OnPropertyChanged(nameof(IsApplicationsPage)); OnPropertyChanged(nameof(IsSettingsPage));
        }

        /// <summary>
        /// The configured interval is clamped to 1 to 60 seconds: 500 ms becomes 1000 ms and 120000
        /// ms becomes 60000 ms.
        /// </summary>
        private TimeSpan RefreshInterval => TimeSpan.FromMilliseconds(Math.Clamp(_configuration.Settings.RefreshIntervalMs, 1000, 60000));

        /// <summary>
        /// SettingsPage calls this after saving, and it reapplies the adb path, the refresh
        /// interval, auto refresh and the remote settings, then starts a fresh device refresh.
        /// </summary>
        private void ApplySettings()
        {
            _adbService.UpdatePath(_configuration.Settings.AdbPath);
            _refreshTimer.Interval = RefreshInterval;
            if (_configuration.Settings.AutoRefresh) _refreshTimer.Start(); else _refreshTimer.Stop();
            StatusMessage = "设置已保存";
            RemotePage.RefreshSettings();
            _ = RefreshDevicesAsync();
        }
    }
}
