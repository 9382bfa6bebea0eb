/*
 * Pushes one JSON text to a fixed remote path on several devices and tracks each device's
 * selection and result. Each device row reports its own changes, and the dialog subscribes to them
 * so it can refresh the selected count. Starting a push takes a snapshot of the selected rows and
 * runs at most four pushes at a time. Every push ends as a success or a failure, and the totals
 * are published when all have finished. After that the dialog is complete, so selection and
 * starting are locked and only closing is left.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ADBDeviceManager.Models;
using ADBDeviceManager.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ADBDeviceManager.ViewModels
{
    /// <summary>
    /// 设备选中状态和执行结果的数据行。
    /// </summary>
    public partial class LauncherBatchDeviceItemViewModel : ObservableObject
    {
        public LauncherBatchDeviceItemViewModel(AdbDevice device)
        {
            Device = device;
        }

        public AdbDevice Device { get; }

        public string DisplayName => Device.DisplayName;
        public string Serial => Device.Serial;
        /// <summary>
        /// Recomputed whenever IsPushing changes, because that property also raises a change
        /// notification for CanSelect.
        /// </summary>
        public bool CanSelect => !IsPushing;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSelect))]
        private bool _isPushing;

        [ObservableProperty]
        private bool _isSelected = true;

        [ObservableProperty]
        private string _resultText = "待下发";

        [ObservableProperty]
        private string _resultColor = "#64748B";
    }

    /// <summary>
    /// 多设备 Launcher 应用配置下发弹窗状态。
    /// </summary>
    public partial class LauncherBatchPushViewModel : ObservableObject
    {
        private readonly AdbService _adbService;
        /// <summary>
        /// The same text is pushed to every device and is also shown as the preview.
        /// </summary>
        private readonly string _json;

        public ObservableCollection<LauncherBatchDeviceItemViewModel> Devices { get; } = new();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanStartPush))]
        private bool _isPushing;

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        public LauncherBatchPushViewModel(
            AdbService adbService,
            string json,
            IEnumerable<AdbDevice> devices)
        {
            _adbService = adbService;
            _json = json;

            foreach (AdbDevice device in devices)
            {
                var item = new LauncherBatchDeviceItemViewModel(device);
                // This subscription is the only way SelectedCount and SelectedCountText learn that
                // a row's selection changed.
                item.PropertyChanged += DeviceItem_OnPropertyChanged;
                Devices.Add(item);
            }
        }

        public string RemotePath => LauncherAppsConfig.RemotePath;
        public string JsonPreview => _json;
        public int SelectedCount => Devices.Count(device => device.IsSelected);
        public string SelectedCountText => $"已选择 {SelectedCount} / {Devices.Count} 台在线设备";
        /// <summary>
        /// These three have private setters with no generated notification, so StartPushAsync
        /// raises their change events by hand.
        /// </summary>
        public int SuccessCount { get; private set; }
        public int FailureCount { get; private set; }
        public bool HasCompleted { get; private set; }
        public string CloseButtonText => HasCompleted ? "关闭" : "取消";
        /// <summary>
        /// Stays false once a push finishes, so each dialog instance pushes only once.
        /// </summary>
        public bool CanStartPush => !IsPushing && !HasCompleted;

        public event EventHandler<bool>? CloseRequested;

        [RelayCommand]
        private void SelectAll()
        {
            // Selection is frozen both during a push and after it, so the results always match the
            // rows that were chosen.
            if (IsPushing || HasCompleted) return;
            foreach (LauncherBatchDeviceItemViewModel device in Devices)
                device.IsSelected = true;
        }

        [RelayCommand]
        private void ClearSelection()
        {
            if (IsPushing || HasCompleted) return;
            foreach (LauncherBatchDeviceItemViewModel device in Devices)
                device.IsSelected = false;
        }

        [RelayCommand]
        private async Task StartPushAsync()
        {
            if (IsPushing || HasCompleted) return;

            // The set of targets is fixed here, before any push begins.
            LauncherBatchDeviceItemViewModel[] selectedDevices = Devices
                .Where(device => device.IsSelected)
                .ToArray();

            // An empty selection only shows a message and returns before IsPushing is set, so the
            // user can select devices and try again.
            if (selectedDevices.Length == 0)
            {
                StatusMessage = "请至少选择一台设备。";
                return;
            }

            IsPushing = true;
            SuccessCount = 0;
            FailureCount = 0;
            OnPropertyChanged(nameof(SuccessCount));
            OnPropertyChanged(nameof(FailureCount));
            StatusMessage = $"正在下发到 {selectedDevices.Length} 台设备…";

            // Allows four pushes at once; with ten devices, four run and the other six wait for a
            // free slot.
            var pushGate = new SemaphoreSlim(4);
            try
            {
                // Completions may resume on different threads, so the counts are raised with
                // Interlocked and copied to the properties only after WhenAll.
                int successCount = 0;
                int failureCount = 0;

                await Task.WhenAll(selectedDevices.Select(async device =>
                {
                    // The wait comes before the try block, so the finally block releases only a
                    // slot that was actually acquired.
                    await pushGate.WaitAsync();
                    try
                    {
                        device.IsPushing = true;
                        device.ResultText = "下发中…";
                        device.ResultColor = "#1769E8";

                        try
                        {
                            AdbResult result = await _adbService.PushTextFileAsync(
                                device.Serial,
                                RemotePath,
                                _json);

                            if (result.Success)
                            {
                                Interlocked.Increment(ref successCount);
                                device.ResultText = "下发成功";
                                device.ResultColor = "#20B26B";
                            }
                            else
                            {
                                Interlocked.Increment(ref failureCount);
                                device.ResultText = FormatFailure(result.CombinedOutput);
                                device.ResultColor = "#E15B66";
                            }
                        }
                        catch (Exception ex)
                        {
                            Interlocked.Increment(ref failureCount);
                            device.ResultText = FormatFailure(ex.Message);
                            device.ResultColor = "#E15B66";
                        }
                    }
                    finally
                    {
                        device.IsPushing = false;
                        pushGate.Release();
                    }
                }));

                SuccessCount = successCount;
                FailureCount = failureCount;
                // HasCompleted is set before IsPushing so that the CanStartPush notification from
                // IsPushing already sees the completed state. HasCompleted has no notification of
                // its own, which is why the dependent properties are raised by hand.
                HasCompleted = true;
                IsPushing = false;
                OnPropertyChanged(nameof(CanStartPush));
                OnPropertyChanged(nameof(CloseButtonText));
                OnPropertyChanged(nameof(SuccessCount));
                OnPropertyChanged(nameof(FailureCount));
                StatusMessage = $"下发完成：成功 {SuccessCount} 台，失败 {FailureCount} 台";
            }
            finally
            {
                // Disposal is safe here only because WhenAll has already awaited every task that
                // uses the gate.
                pushGate.Dispose();
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            // Closing is ignored while a push is running; the false argument tells the listener
            // the dialog is closing.
            if (IsPushing) return;
            CloseRequested?.Invoke(this, false);
        }

        private void DeviceItem_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Result text and color changes also arrive here, but only selection changes affect
            // the counts.
            if (e.PropertyName != nameof(LauncherBatchDeviceItemViewModel.IsSelected))
                return;

            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(SelectedCountText));
        }

        private static string FormatFailure(string? output)
        {
            // Blank output becomes the default failure text. Otherwise the text is trimmed and
            // each CR and LF becomes a space, so "\r\n" turns into two spaces.
            string text = string.IsNullOrWhiteSpace(output)
                ? "下发失败"
                : output.Trim().Replace('\r', ' ').Replace('\n', ' ');
            // Long text is cut to 100 characters and an ellipsis is added; for example, a
            // 150-character message keeps its first 100.
            return text.Length <= 100 ? $"失败：{text}" : $"失败：{text[..100]}…";
        }
    }

    /// <summary>
    /// 应用列表中的可编辑项。
    /// </summary>
    public partial class LauncherAppItemViewModel : ObservableObject
    {
        /// <summary>
        /// The package name is given at construction, and the generated property lets it be edited
        /// and observed later.
        /// </summary>
        public LauncherAppItemViewModel(string packageName)
        {
            PackageName = packageName;
        }

        [ObservableProperty]
        private string _packageName = string.Empty;
    }
}
