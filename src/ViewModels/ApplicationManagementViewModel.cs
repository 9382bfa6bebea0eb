/*
 * Loads one device's installed apps through AdbService into a private master list and copies a
 * filtered subset into VisibleApps. It also enables, disables or uninstalls single apps. Starting
 * a new load cancels the previous one through a shared CancellationTokenSource. A load's result is
 * dropped if the current device changed or went offline during the await. Uninstall removes the
 * app from both lists, while enable and disable only change the app's IsEnabled flag.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ADBDeviceManager.Models;
using ADBDeviceManager.Services;

namespace ADBDeviceManager.ViewModels;

public partial class ApplicationManagementViewModel : PageViewModelBase
{
    private readonly AdbService _adbService;
    /// <summary>
    /// Unfiltered apps from the last successful load; ApplyFilter rebuilds VisibleApps from this
    /// list, and the uninstall count is taken from it.
    /// </summary>
    private readonly ObservableCollection<InstalledApp> _allApps = [];
    /// <summary>
    /// Token source of the load in progress, or null when none; it is compared by reference so that
    /// only the newest load clears IsLoading.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;

    public ObservableCollection<InstalledApp> VisibleApps { get; } = [];

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _appsStatus = "请选择在线设备";

    public ApplicationManagementViewModel(AdbService adbService)
    {
        _adbService = adbService;
    }

    public string SearchHint => "支持包名或应用名搜索";

    partial void OnSearchTextChanged(string value)
    {
        ApplyFilter();
    }

    [RelayCommand]
    private Task RefreshAsync()
    {
        return LoadAppsAsync(CurrentDevice);
    }

    public async Task LoadAppsAsync(AdbDevice? device)
    {
        // Cancelling first makes an older in-flight load end in OperationCanceledException instead
        // of filling the cleared lists afterwards.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = null;
        _allApps.Clear();
        VisibleApps.Clear();

        if (device is null)
        {
            IsLoading = false;
            AppsStatus = "请选择在线设备";
            return;
        }

        if (!device.IsOnline)
        {
            IsLoading = false;
            AppsStatus = "当前设备不在线，无法读取应用";
            return;
        }

        // The using disposes this source when the method exits; the field holds the same instance
        // so a later call can cancel it.
        using var cancellation = new CancellationTokenSource();
        _loadCancellation = cancellation;
        IsLoading = true;
        AppsStatus = $"正在读取 {device.DisplayName} 的全部应用…";

        try
        {
            var apps = await _adbService.GetInstalledAppsAsync(device.Serial, cancellation.Token);
            // The user may have switched device, or the device may have gone offline, while
            // awaiting; then the result is discarded and the lists stay as the newer selection
            // left them.
            if (!IsCurrentDevice(device.Serial))
            {
                return;
            }

            foreach (var app in apps)
            {
                _allApps.Add(app);
            }

            ApplyFilter();
            AppsStatus = $"共 {apps.Count} 个应用 · 可按应用名或包名搜索";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors are shown only if the failing device is still current, so a stale load cannot
            // overwrite a newer status.
            if (IsCurrentDevice(device.Serial))
            {
                AppsStatus = $"读取应用失败：{ex.Message}";
            }
        }
        finally
        {
            // Example: load A starts, then load B replaces the field; when A finishes it sees a
            // different instance and leaves IsLoading alone, and B clears it itself.
            if (ReferenceEquals(_loadCancellation, cancellation))
            {
                _loadCancellation = null;
                IsLoading = false;
            }
        }
    }

    [RelayCommand]
    private async Task EnableAsync(InstalledApp? app)
    {
        if (app is null || !RequireDevice(out var serial))
        {
            return;
        }

        // IsBusy is reset in finally, so it clears after success, a failed result or an exception
        // alike; on failure IsEnabled keeps its last known value.
        app.IsBusy = true;
        try
        {
            var result = await _adbService.EnableAppAsync(serial, app.PackageName);
            if (result.Success)
            {
                app.IsEnabled = true;
                StatusMessage = $"已启用 {app.PackageName}";
            }
            else
            {
                StatusMessage = $"启用失败：{result.CombinedOutput}";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"启用失败：{ex.Message}";
        }
        finally
        {
            app.IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DisableAsync(InstalledApp? app)
    {
        if (app is null || !RequireDevice(out var serial))
        {
            return;
        }

        // The blocking confirmation comes before IsBusy is set, so declining leaves the app
        // untouched.
        var confirmation = System.Windows.MessageBox.Show(
            $"确定禁用“{app.DisplayName}”吗？\n\n包名：{app.PackageName}",
            "确认禁用应用",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        if (confirmation != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        app.IsBusy = true;
        try
        {
            var result = await _adbService.DisableAppAsync(serial, app.PackageName);
            if (result.Success)
            {
                app.IsEnabled = false;
                StatusMessage = $"已禁用 {app.PackageName}";
            }
            else
            {
                StatusMessage = $"禁用失败：{result.CombinedOutput}";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"禁用失败：{ex.Message}";
        }
        finally
        {
            app.IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task UninstallAsync(InstalledApp? app)
    {
        if (app is null || !RequireDevice(out var serial))
        {
            return;
        }

        var confirmation = System.Windows.MessageBox.Show(
            $"确定卸载“{app.DisplayName}”吗？\n\n包名：{app.PackageName}\n\n系统应用卸载可能失败或影响设备功能。",
            "确认卸载应用",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        if (confirmation != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        app.IsBusy = true;
        try
        {
            var result = await _adbService.UninstallAsync(serial, app.PackageName);
            if (result.Success)
            {
                // The app is removed from both lists instead of reloading, and the count comes
                // from the master list, e.g. 120 becomes 119 even when a search hides most rows.
                _allApps.Remove(app);
                VisibleApps.Remove(app);
                StatusMessage = $"已卸载 {app.PackageName}";
                AppsStatus = $"共 {_allApps.Count} 个应用 · 可按应用名或包名搜索";
            }
            else
            {
                StatusMessage = $"卸载失败：{result.CombinedOutput}";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"卸载失败：{ex.Message}";
        }
        finally
        {
            app.IsBusy = false;
        }
    }

    private void ApplyFilter()
    {
        // A whitespace-only keyword shows every app; otherwise matching is a case-insensitive
        // substring test on package or display name, e.g. "NOTES" matches com.example.notes.
        var keyword = SearchText.Trim();
        IEnumerable<InstalledApp> filtered = string.IsNullOrWhiteSpace(keyword)
            ? _allApps
            : _allApps.Where(app =>
                app.PackageName.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                app.DisplayName.Contains(keyword, StringComparison.OrdinalIgnoreCase));

        VisibleApps.Clear();
        foreach (var app in filtered)
        {
            VisibleApps.Add(app);
        }
    }

    private bool IsCurrentDevice(string serial)
    {
        // Both a case-insensitive serial match and an online state are required, so the same
        // device gone offline no longer counts as current.
        return string.Equals(CurrentDevice?.Serial, serial, StringComparison.OrdinalIgnoreCase) &&
               CurrentDevice?.IsOnline == true;
    }
}
