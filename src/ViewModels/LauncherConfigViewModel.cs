/*
 * Edits the launcher app list for one device, starting from a loaded LauncherAppsConfig, and
 * writes it back to the device as JSON. The user edits the package list, the auto-start app and
 * two millisecond timings, or applies a preset that replaces the whole list. SaveAsync and
 * BatchPush both validate and serialize through TryBuildJson. SaveAsync pushes to this device only
 * and then raises CloseRequested(true); BatchPush sends the same JSON to every online device
 * through a modal window. SelectedShortcut records whether the list still matches a preset, and
 * any manual edit clears it unless _suppressShortcutSelectionReset is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ADBDeviceManager.Models;
using ADBDeviceManager.Services;
using ADBDeviceManager.Views;

namespace ADBDeviceManager.ViewModels
{
    public partial class LauncherConfigViewModel : ObservableObject
    {
        private const string RemoteConfigPath = LauncherAppsConfig.RemotePath;

        /// <summary>
        /// Shared by all instances; indented output keeps the file on the device readable.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// Only SaveAsync targets this serial; BatchPush uses the device collection instead.
        /// </summary>
        private readonly string _serial;
        private readonly AdbService _adbService;
        /// <summary>
        /// Shared device list, filtered to online devices only at the moment BatchPush runs.
        /// </summary>
        private readonly ObservableCollection<AdbDevice> _devices;
        /// <summary>
        /// Set only while ApplyShortcut rebuilds the list and sets MainApp, so that
        /// OnMainAppChanged and AppItem_OnPropertyChanged do not clear the preset marker during
        /// that rebuild.
        /// </summary>
        private bool _suppressShortcutSelectionReset;

        /// <summary>
        /// Every item is subscribed through AddAppItem, so removal must go through RemoveApp or
        /// ClearAppItems to detach the handler.
        /// </summary>
        public ObservableCollection<LauncherAppItemViewModel> Apps { get; } = new();

        [ObservableProperty]
        private string _mainApp = string.Empty;

        /// <summary>
        /// Kept as text so invalid input can stay in the box; it is parsed only when TryBuildJson
        /// runs.
        /// </summary>
        [ObservableProperty]
        private string _launchDelayTimeText = "5000";

        [ObservableProperty]
        private string _queryPollingTimeText = "5000";

        [ObservableProperty]
        private string _newPackageName = string.Empty;

        [ObservableProperty]
        private bool _isSaving;

        [ObservableProperty]
        private bool _isBatchPushing;

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        /// <summary>
        /// Holds "pad", "face_display", "pad_face_display", or empty when the list matches no
        /// preset.
        /// </summary>
        [ObservableProperty]
        private string _selectedShortcut = string.Empty;

        public LauncherConfigViewModel(
            string serial,
            LauncherAppsConfig configuration,
            AdbService adbService,
            ObservableCollection<AdbDevice> devices)
        {
            _serial = serial;
            _adbService = adbService;
            _devices = devices;

            // Setting MainApp runs OnMainAppChanged and clears SelectedShortcut, which is harmless
            // because the constructor sets it again at the end.
            MainApp = configuration.MainApp;
            LaunchDelayTimeText = configuration.LaunchDelayTime.ToString();
            QueryPollingTimeText = configuration.QueryPollingTime.ToString();

            var hasSettings = false;
            // Blank package names are dropped, but duplicates in the stored list are kept as
            // separate items. The settings check ignores case.
            foreach (var app in configuration.Apps)
            {
                if (!string.IsNullOrWhiteSpace(app.PackageName))
                {
                    AddAppItem(app.PackageName);
                    hasSettings |= app.PackageName.Equals(LauncherAppsConfig.SettingsPackageName, StringComparison.OrdinalIgnoreCase);
                }
            }

            if (!hasSettings)
            {
                // 设置应用必须存在。
                AddAppItem(LauncherAppsConfig.SettingsPackageName);
            }

            // Runs after the settings entry may have been appended. A stored list of only
            // link.zalritia.pad with that as main app therefore shows up as the "pad" preset.
            UpdateShortcutSelectionFromConfiguration();
        }

        public string RemotePath => RemoteConfigPath;
        public bool IsPadShortcutSelected => SelectedShortcut == "pad";
        public bool IsFaceDisplayShortcutSelected => SelectedShortcut == "face_display";
        public bool IsPadFaceDisplayShortcutSelected => SelectedShortcut == "pad_face_display";
        public bool CanEditActions => !IsSaving && !IsBatchPushing;

        public event EventHandler<bool>? CloseRequested;

        /// <summary>
        /// Any main-app change outside ApplyShortcut means the list no longer counts as a preset.
        /// </summary>
        partial void OnMainAppChanged(string value)
        {
            if (!_suppressShortcutSelectionReset)
            {
                SelectedShortcut = string.Empty;
            }
        }

        partial void OnIsSavingChanged(bool value)
        {
            OnPropertyChanged(nameof(CanEditActions));
        }

        partial void OnIsBatchPushingChanged(bool value)
        {
            OnPropertyChanged(nameof(CanEditActions));
        }

        partial void OnSelectedShortcutChanged(string value)
        {
            OnPropertyChanged(nameof(IsPadShortcutSelected));
            OnPropertyChanged(nameof(IsFaceDisplayShortcutSelected));
            OnPropertyChanged(nameof(IsPadFaceDisplayShortcutSelected));
        }

        /// <summary>
        /// Trims the input and rejects blank or case-insensitive duplicates; for example
        /// "Com.Android.Settings" is refused when "com.android.settings" is already listed. A
        /// successful add clears the preset marker.
        /// </summary>
        [RelayCommand]
        private void AddApp()
        {
            var packageName = NewPackageName.Trim();
            if (string.IsNullOrWhiteSpace(packageName))
            {
                StatusMessage = "请输入应用包名。";
                return;
            }

            if (Apps.Any(app => app.PackageName.Equals(packageName, StringComparison.OrdinalIgnoreCase)))
            {
                StatusMessage = "该应用已经在列表中。";
                return;
            }

            AddAppItem(packageName);
            NewPackageName = string.Empty;
            SelectedShortcut = string.Empty;
            StatusMessage = string.Empty;
        }

        [RelayCommand]
        private void RemoveApp(LauncherAppItemViewModel? app)
        {
            if (app == null)
            {
                return;
            }

            // The handler is detached first so the removed item can no longer reset
            // SelectedShortcut.
            app.PropertyChanged -= AppItem_OnPropertyChanged;
            Apps.Remove(app);
            SelectedShortcut = string.Empty;
            StatusMessage = string.Empty;
        }

        [RelayCommand]
        private void ApplyShortcut(string? shortcut)
        {
            // A null or unknown shortcut yields an empty array and leaves the list untouched. The
            // first package becomes the main app, so "pad_face_display" makes the pad package
            // auto-start.
            var packages = shortcut switch
            {
                "pad" => new[] { "link.zalritia.pad", "com.android.settings" },
                "face_display" => new[] { "link.zalritia.face_display", "com.android.settings" },
                "pad_face_display" => new[] { "link.zalritia.pad", "link.zalritia.face_display", "com.android.settings" },
                _ => Array.Empty<string>()
            };

            if (packages.Length == 0)
            {
                return;
            }

            // The finally block clears the flag even if the rebuild throws, so later manual edits
            // still reset the marker.
            _suppressShortcutSelectionReset = true;
            try
            {
                ClearAppItems();
                foreach (var packageName in packages)
                {
                    AddAppItem(packageName);
                }

                MainApp = packages[0];
            }
            finally
            {
                _suppressShortcutSelectionReset = false;
            }

            // Assigned only after the rebuild, so the list and the marker agree; nothing is pushed
            // until Save.
            SelectedShortcut = shortcut ?? string.Empty;
            StatusMessage = $"已快捷配置：{GetShortcutName(shortcut)}。保存后才会推送到设备。";
        }

        [RelayCommand]
        private async Task SaveAsync()
        {
            // Guards against re-entry while a push is still running.
            if (IsSaving)
            {
                return;
            }

            // Validation happens before IsSaving is set, so an invalid form never disables the
            // actions.
            if (!TryBuildJson(out var json, out var error))
            {
                StatusMessage = error;
                return;
            }

            IsSaving = true;
            StatusMessage = "正在生成配置并推送到设备…";

            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the bound StatusMessage and
                // the CloseRequested handlers need.
                var result = await _adbService.PushTextFileAsync(
                    _serial,
                    RemoteConfigPath,
                    json).ConfigureAwait(true);

                if (!result.Success)
                {
                    // When adb returns no output, a generic hint about system-partition write
                    // permission is shown; otherwise the trimmed adb output is shown.
                    StatusMessage = string.IsNullOrWhiteSpace(result.CombinedOutput)
                        ? "配置推送失败。请确认设备具有写入 system 分区的权限。"
                        : $"配置推送失败：{result.CombinedOutput.Trim()}";
                    return;
                }

                StatusMessage = "配置已保存并推送到设备。";
                // Only a successful push closes the dialog; failures and exceptions keep it open
                // with a message.
                CloseRequested?.Invoke(this, true);
            }
            catch (Exception ex)
            {
                StatusMessage = $"配置保存失败：{ex.Message}";
            }
            finally
            {
                IsSaving = false;
            }
        }

        [RelayCommand]
        private void BatchPush()
        {
            if (IsSaving || IsBatchPushing)
            {
                return;
            }

            if (!TryBuildJson(out var json, out var error))
            {
                StatusMessage = error;
                return;
            }

            // Snapshot taken before the window opens; devices that come online later are not
            // included.
            var onlineDevices = _devices.Where(device => device.IsOnline).ToArray();
            if (onlineDevices.Length == 0)
            {
                StatusMessage = "当前没有在线设备可供批量下发。";
                return;
            }

            // IsBatchPushing stays true while the modal dialog blocks, which disables
            // CanEditActions for its whole lifetime.
            IsBatchPushing = true;
            try
            {
                var viewModel = new LauncherBatchPushViewModel(_adbService, json, onlineDevices);
                var window = new LauncherBatchPushWindow(viewModel)
                {
                    Owner = Application.Current.MainWindow
                };

                _ = window.ShowDialog();
                // HasCompleted distinguishes a finished run, reported with its counts, from a
                // window closed early.
                StatusMessage = viewModel.HasCompleted
                    ? $"批量下发完成：成功 {viewModel.SuccessCount} 台，失败 {viewModel.FailureCount} 台"
                    : "已取消批量下发。";
            }
            catch (Exception ex)
            {
                StatusMessage = $"打开批量下发窗口失败：{ex.Message}";
            }
            finally
            {
                IsBatchPushing = false;
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            CloseRequested?.Invoke(this, false);
        }

        private static bool TryParseTime(string text, bool allowZero, out int value)
        {
            // Uses int.TryParse with the current culture. With allowZero, "0" passes; without it
            // the minimum is 1. "-5" or "abc" fail either way.
            return int.TryParse(text, out value) && value >= (allowZero ? 0 : 1);
        }

        private bool TryBuildJson(out string json, out string error)
        {
            json = string.Empty;
            error = string.Empty;

            // Names are trimmed here, and the trimmed form is what gets written.
            var packages = Apps
                .Select(app => app.PackageName.Trim())
                .ToArray();

            // Checks run in a fixed order and the first failure's message is returned. An item
            // edited down to whitespace is caught before the empty-list check.
            if (packages.Any(string.IsNullOrWhiteSpace))
            {
                error = "应用包名不能为空。";
                return false;
            }

            if (packages.Length == 0)
            {
                error = "至少添加一个应用。";
                return false;
            }

            var mainApp = MainApp.Trim();
            if (string.IsNullOrWhiteSpace(mainApp))
            {
                error = "请输入自启应用包名。";
                return false;
            }

            // Membership ignores case, so main app "Com.Android.Settings" passes against
            // "com.android.settings" and is written as typed (trimmed).
            if (!packages.Contains(mainApp, StringComparer.OrdinalIgnoreCase))
            {
                error = "自启应用必须存在于应用列表中。";
                return false;
            }

            if (!TryParseTime(LaunchDelayTimeText, allowZero: true, out var launchDelayTime))
            {
                error = "启动延迟必须是大于等于 0 的毫秒数。";
                return false;
            }

            if (!TryParseTime(QueryPollingTimeText, allowZero: false, out var queryPollingTime))
            {
                error = "检测间隔必须是大于 0 的毫秒数。";
                return false;
            }

            var configuration = new LauncherAppsConfig
            {
                Apps = packages.Select(packageName => new LauncherAppConfigItem
                {
                    PackageName = packageName
                }).ToList(),
                MainApp = mainApp,
                LaunchDelayTime = launchDelayTime,
                QueryPollingTime = queryPollingTime
            };

            // On every failure path json stays empty; callers only use it after a true result.
            json = JsonSerializer.Serialize(configuration, JsonOptions);
            return true;
        }

        private static string GetShortcutName(string? shortcut)
        {
            // The "应用" fallback covers null or unknown keys; ApplyShortcut only reaches this after
            // matching a known key.
            return shortcut switch
            {
                "pad" => "电子班牌",
                "face_display" => "信息屏",
                "pad_face_display" => "电子班牌 + 信息屏",
                _ => "应用"
            };
        }

        /// <summary>
        /// No duplicate check here; AddApp and the constructor's settings check do that before
        /// calling.
        /// </summary>
        private void AddAppItem(string packageName)
        {
            var item = new LauncherAppItemViewModel(packageName);
            item.PropertyChanged += AppItem_OnPropertyChanged;
            Apps.Add(item);
        }

        private void ClearAppItems()
        {
            // Clearing the collection does not detach handlers, so each item is unsubscribed
            // first.
            foreach (var item in Apps)
            {
                item.PropertyChanged -= AppItem_OnPropertyChanged;
            }

            Apps.Clear();
        }

        private void AppItem_OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only package-name edits count, and never during a preset rebuild.
            if (e.PropertyName == nameof(LauncherAppItemViewModel.PackageName) && !_suppressShortcutSelectionReset)
            {
                // 用户手动改动应用列表后，不再把结果误认为某个快捷按钮。
                SelectedShortcut = string.Empty;
            }
        }

        private void UpdateShortcutSelectionFromConfiguration()
        {
            // Blank entries are dropped and case-insensitive duplicates merged, so a list with the
            // settings package twice still matches a two-package preset.
            var packages = Apps
                .Select(app => app.PackageName.Trim())
                .Where(packageName => packageName.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var mainApp = MainApp.Trim();

            // The combined preset also requires link.zalritia.pad as the main app. With
            // face_display as main app, no preset is marked.
            SelectedShortcut =
                HasExactly(packages, "link.zalritia.pad", "com.android.settings")
                && mainApp.Equals("link.zalritia.pad", StringComparison.OrdinalIgnoreCase)
                    ? "pad"
                    : HasExactly(packages, "link.zalritia.face_display", "com.android.settings")
                      && mainApp.Equals("link.zalritia.face_display", StringComparison.OrdinalIgnoreCase)
                        ? "face_display"
                        : HasExactly(packages, "link.zalritia.pad", "link.zalritia.face_display", "com.android.settings")
                          && mainApp.Equals("link.zalritia.pad", StringComparison.OrdinalIgnoreCase)
                            ? "pad_face_display"
                            : string.Empty;
        }

        private static bool HasExactly(IEnumerable<string> actual, params string[] expected)
        {
            // Compares as case-insensitive sets, so order is irrelevant. For example, {pad,
            // settings, x} has count 3 against 2 expected and fails, while {settings, pad} matches
            // ("pad", "settings").
            var actualSet = actual.ToHashSet(StringComparer.OrdinalIgnoreCase);
            return actualSet.Count == expected.Length && expected.All(actualSet.Contains);
        }
    }
}
