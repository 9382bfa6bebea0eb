/*
 * Runs a batch install of a fixed set of APKs onto the devices the user ticks, and reports
 * progress to the dialog bound to it. The constructor builds one item per device and listens to
 * each item's selection changes. StartInstallAsync then runs one task per selected device, at most
 * four at once, and each task installs every APK in order through AdbService. Per-run tallies are
 * kept in locals and copied to the public counts only after all tasks finish. Once HasCompleted is
 * set, it blocks another run and the selection commands, and Cancel passes it to the window
 * through CloseRequested.
 */
using ADBDeviceManager.Models;
using ADBDeviceManager.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ADBDeviceManager.ViewModels
{
    public class InstallDeviceSelectionViewModel : ObservableObject
    {
        private readonly AdbService _adbService;
        /// <summary>
        /// Holds the APK paths with blanks and case-insensitive duplicates removed; its Count is
        /// both the per-device APK total and a factor of TotalOperations.
        /// </summary>
        private readonly IReadOnlyList<string> _apkPaths;

        private RelayCommand? _selectAllCommand;
        private RelayCommand? _clearSelectionCommand;
        private AsyncRelayCommand? _startInstallCommand;
        private RelayCommand? _cancelCommand;

        public ObservableCollection<InstallDeviceItemViewModel> Devices { get; } = new();

        public ObservableCollection<string> ApkFileNames { get; } = new();

        private int _completedOperations;

        /// <summary>
        /// A new value also raises ProgressText, which is computed from this and ProgressValue; an
        /// unchanged value raises nothing because SetProperty returns false.
        /// </summary>
        public int CompletedOperations
        {
            get => _completedOperations;
            set
            {
                if (SetProperty(ref _completedOperations, value))
                {
                    OnPropertyChanged(nameof(ProgressText));
                }
            }
        }

        private double _progressValue;

        public double ProgressValue
        {
            get => _progressValue;
            set
            {
                if (SetProperty(ref _progressValue, value))
                {
                    OnPropertyChanged(nameof(ProgressText));
                }
            }
        }

        private bool _hasCompleted;

        /// <summary>
        /// Set to true only at the end of a full run; CanStartInstall and CloseButtonText derive
        /// from it, so both are re-raised here.
        /// </summary>
        public bool HasCompleted
        {
            get => _hasCompleted;
            set
            {
                if (SetProperty(ref _hasCompleted, value))
                {
                    OnPropertyChanged(nameof(CanStartInstall));
                    OnPropertyChanged(nameof(CloseButtonText));
                }
            }
        }

        private bool _isInstalling;

        public bool IsInstalling
        {
            get => _isInstalling;
            set
            {
                if (SetProperty(ref _isInstalling, value))
                {
                    OnPropertyChanged(nameof(CanStartInstall));
                }
            }
        }

        private string _statusMessage = string.Empty;

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public InstallDeviceSelectionViewModel(
            AdbService adbService,
            IEnumerable<string> apkPaths,
            IEnumerable<AdbDevice> devices)
        {
            _adbService = adbService;
            // Paths that differ only in case count once, so "C:\a.apk" and "c:\A.APK" yield one
            // entry; the per-device APK totals and TotalOperations therefore match the loop that
            // installs them.
            _apkPaths = apkPaths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            foreach (var path in _apkPaths)
            {
                ApkFileNames.Add(Path.GetFileName(path));
            }

            foreach (var device in devices)
            {
                var item = new InstallDeviceItemViewModel(device, _apkPaths.Count);
                // The handler keeps SelectedCount and SelectedCountText current whenever a
                // device's selection changes.
                item.PropertyChanged += DeviceItem_OnPropertyChanged;
                Devices.Add(item);
            }
        }

        public string ApkCountText => $"安装包（{_apkPaths.Count} 个）";

        public string ApkSummary => string.Join("、", ApkFileNames);

        /// <summary>
        /// Recounted on every read with no backing field, so views learn of changes only through
        /// the notifications raised in DeviceItem_OnPropertyChanged.
        /// </summary>
        public int SelectedCount => Devices.Count(device => device.IsSelected);

        public string SelectedCountText => $"已选择 {SelectedCount} / {Devices.Count} 台在线设备";

        public int SuccessCount { get; private set; }

        public int FailureCount { get; private set; }

        public int SuccessfulApkCount { get; private set; }

        public int FailedApkCount { get; private set; }

        public int TotalOperations { get; private set; }

        /// <summary>
        /// Before any run TotalOperations is 0 and the text is just "0%"; with 3 of 6 operations
        /// done, ProgressValue is 50 and the text is "50%（3/6）".
        /// </summary>
        public string ProgressText => TotalOperations == 0
            ? "0%"
            : $"{ProgressValue:0}%（{CompletedOperations}/{TotalOperations}）";

        public string CloseButtonText => HasCompleted ? "关闭" : "取消";

        public event EventHandler<bool>? CloseRequested;

        /// <summary>
        /// Each command is created on first access and reused afterwards; none has a can-execute
        /// check, so the methods themselves refuse to act during or after an install.
        /// </summary>
        public CommunityToolkit.Mvvm.Input.IRelayCommand SelectAllCommand =>
            _selectAllCommand ??= new RelayCommand(SelectAll);

        public CommunityToolkit.Mvvm.Input.IRelayCommand ClearSelectionCommand =>
            _clearSelectionCommand ??= new RelayCommand(ClearSelection);

        public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand StartInstallCommand =>
            _startInstallCommand ??= new AsyncRelayCommand(StartInstallAsync);

        public CommunityToolkit.Mvvm.Input.IRelayCommand CancelCommand =>
            _cancelCommand ??= new RelayCommand(Cancel);

        public bool CanStartInstall => !IsInstalling && !HasCompleted;

        private void SelectAll()
        {
            // Selection is frozen while installing and after a run, matching the conditions of
            // CanStartInstall.
            if (IsInstalling || HasCompleted) return;

            foreach (var device in Devices)
            {
                device.IsSelected = true;
            }
        }

        private void ClearSelection()
        {
            if (IsInstalling || HasCompleted) return;

            foreach (var device in Devices)
            {
                device.IsSelected = false;
            }
        }

        private async Task StartInstallAsync()
        {
            // A call while running or after completion does nothing, so the dialog performs at
            // most one run.
            if (IsInstalling || HasCompleted) return;

            var selectedDevices = Devices.Where(device => device.IsSelected).ToArray();
            // Validation failures only set StatusMessage and leave every counter and flag
            // untouched.
            if (selectedDevices.Length == 0)
            {
                StatusMessage = "请至少选择一台设备。";
                return;
            }

            if (_apkPaths.Count == 0)
            {
                StatusMessage = "没有可安装的 APK。";
                return;
            }

            // The counts are auto-properties without change notification, so they are reset and
            // then announced explicitly; TotalOperations is devices times APKs, so 3 devices and 2
            // APKs give 6.
            IsInstalling = true;
            SuccessCount = 0;
            FailureCount = 0;
            SuccessfulApkCount = 0;
            FailedApkCount = 0;
            CompletedOperations = 0;
            ProgressValue = 0;
            TotalOperations = selectedDevices.Length * _apkPaths.Count;
            OnPropertyChanged(nameof(SuccessCount));
            OnPropertyChanged(nameof(FailureCount));
            OnPropertyChanged(nameof(SuccessfulApkCount));
            OnPropertyChanged(nameof(FailedApkCount));
            OnPropertyChanged(nameof(TotalOperations));
            OnPropertyChanged(nameof(ProgressText));
            StatusMessage = $"正在安装 0/{TotalOperations} 个任务…";

            // The tallies are collected in locals because several device tasks may update them at
            // once; Interlocked keeps each increment atomic.
            var successDeviceCount = 0;
            var failureDeviceCount = 0;
            var successfulApkCount = 0;
            var failedApkCount = 0;
            var completedOperations = 0;
            // Lets at most four devices install at the same time; further device tasks wait in
            // WaitAsync until a slot is released.
            var installGate = new SemaphoreSlim(4);

            try
            {
                // Select is lazy, so each device lambda starts only when Task.WhenAll enumerates
                // the sequence.
                var tasks = selectedDevices.Select(async device =>
                {
                    await installGate.WaitAsync();
                    try
                    {
                        device.IsInstalling = true;
                        device.CompletedApkCount = 0;
                        device.CurrentApkText = "准备安装";
                        device.ResultText = $"0/{_apkPaths.Count} 个 APK";
                        device.ResultColor = "#1769E8";

                        var deviceFailed = false;
                        var deviceFailure = string.Empty;

                        // One device's APKs are installed in list order, one after another; only
                        // different devices run in parallel.
                        foreach (var apkPath in _apkPaths)
                        {
                            device.CurrentApkText = $"正在安装：{Path.GetFileName(apkPath)}";
                            AdbResult? result = null;
                            try
                            {
                                // The exception is caught so one bad APK does not end this
                                // device's loop or the other devices' tasks. Unless an earlier APK
                                // already failed, the exception message is kept for this device.
                                result = await _adbService.InstallAsync(device.Serial, apkPath);
                            }
                            catch (Exception ex)
                            {
                                deviceFailed = true;
                                if (string.IsNullOrWhiteSpace(deviceFailure)) deviceFailure = ex.Message;
                            }

                            // A null result (left by an exception) and a result without Success
                            // both count as a failed APK, so every APK lands in exactly one of the
                            // two tallies.
                            if (result?.Success == true)
                            {
                                Interlocked.Increment(ref successfulApkCount);
                            }
                            else
                            {
                                deviceFailed = true;
                                Interlocked.Increment(ref failedApkCount);
                                if (string.IsNullOrWhiteSpace(deviceFailure))
                                {
                                    // Only the first failure text per device is kept;
                                    // FormatFailure supplies a fallback when the output is empty.
                                    deviceFailure = FormatFailure(result?.CombinedOutput);
                                }
                            }

                            device.CompletedApkCount++;
                            // The value returned by Increment is passed on, rather than a later
                            // read of the counter, so each report carries its own number even when
                            // tasks overlap.
                            var completed = Interlocked.Increment(ref completedOperations);
                            ReportProgress(completed, Path.GetFileName(apkPath));
                        }

                        // A device counts as failed if any one of its APKs failed, even when the
                        // rest succeeded.
                        if (deviceFailed)
                        {
                            Interlocked.Increment(ref failureDeviceCount);
                            device.ResultText = string.IsNullOrWhiteSpace(deviceFailure)
                                ? "部分安装失败"
                                : $"部分失败：{deviceFailure}";
                            device.ResultColor = "#E15B66";
                        }
                        else
                        {
                            Interlocked.Increment(ref successDeviceCount);
                            device.ResultText = $"全部安装成功（{_apkPaths.Count} 个）";
                            device.ResultColor = "#20B26B";
                        }

                        device.CurrentApkText = deviceFailed ? "安装完成（有失败）" : "安装完成";
                    }
                    finally
                    {
                        // This runs even if a device property setter throws, so the slot is always
                        // returned and waiting devices can proceed.
                        device.IsInstalling = false;
                        installGate.Release();
                    }
                });

                await Task.WhenAll(tasks);

                // The final tallies are published only after every device task has finished, so
                // the public counts never show a partial run.
                SuccessCount = successDeviceCount;
                FailureCount = failureDeviceCount;
                SuccessfulApkCount = successfulApkCount;
                FailedApkCount = failedApkCount;
                // HasCompleted is set before IsInstalling is cleared, so CanStartInstall stays
                // false the whole time.
                HasCompleted = true;
                IsInstalling = false;
                OnPropertyChanged(nameof(CanStartInstall));
                OnPropertyChanged(nameof(CloseButtonText));
                OnPropertyChanged(nameof(SuccessCount));
                OnPropertyChanged(nameof(FailureCount));
                OnPropertyChanged(nameof(SuccessfulApkCount));
                OnPropertyChanged(nameof(FailedApkCount));
                StatusMessage = $"安装完成：成功 {SuccessCount} 台，失败 {FailureCount} 台，共成功 {SuccessfulApkCount} 个任务，失败 {FailedApkCount} 个任务";
            }
            finally
            {
                // The semaphore is disposed whether the run finished normally or threw.
                installGate.Dispose();
            }
        }

        private void Cancel()
        {
            // Closing is refused during an install; the event argument tells the listener whether
            // a full run finished.
            if (IsInstalling) return;
            CloseRequested?.Invoke(this, HasCompleted);
        }

        private void DeviceItem_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InstallDeviceItemViewModel.IsSelected))
            {
                OnPropertyChanged(nameof(SelectedCount));
                OnPropertyChanged(nameof(SelectedCountText));
            }
        }

        private void ReportProgress(int completed, string apkFileName)
        {
            // Without a current Application or when already on the UI thread, the properties are
            // set directly on the calling thread.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                CompletedOperations = completed;
                // With TotalOperations 6 and completed 4, ProgressValue is 66.67 and ProgressText
                // shows "67%", rounded by the "0" format.
                ProgressValue = TotalOperations == 0 ? 0 : completed * 100d / TotalOperations;
                StatusMessage = $"正在安装 {completed}/{TotalOperations}：{apkFileName}";
                return;
            }

            // On another thread the update is sent synchronously to the UI thread, so the calling
            // device task waits until the new values are set.
            dispatcher.Invoke(() =>
            {
                CompletedOperations = completed;
                ProgressValue = TotalOperations == 0 ? 0 : completed * 100d / TotalOperations;
                StatusMessage = $"正在安装 {completed}/{TotalOperations}：{apkFileName}";
            });
        }

        private static string FormatFailure(string? output)
        {
            // Null or whitespace-only output becomes a generic failure text; line breaks become
            // spaces so the message stays on one line.
            var text = string.IsNullOrWhiteSpace(output)
                ? "安装失败"
                : output.Trim().Replace('\r', ' ').Replace('\n', ' ');

            // Text longer than 80 characters is cut to its first 80 plus an ellipsis, so a
            // 200-character output becomes 81 characters.
            return text.Length <= 80 ? text : text[..80] + "…";
        }
    }
}
