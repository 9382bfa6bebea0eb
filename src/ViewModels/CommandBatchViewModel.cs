/*
 * Runs one script on a chosen subset of the devices it was given and gathers the results for a
 * batch-execution window. The constructor wraps each device in an item and listens to its
 * selection changes, which keeps the "selected N of M" text current. StartExecutionAsync sends the
 * script through AdbService to every ticked device, with at most four running at once. As each
 * finishes, its item's result text and colour are updated and its output is appended to one shared
 * report. A view model runs only once: after a run, HasCompleted stays true, which freezes
 * selection and blocks another start, and Cancel raises CloseRequested only when no run is in
 * progress.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using ADBDeviceManager.Models;
using ADBDeviceManager.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ADBDeviceManager.ViewModels;

/// <summary>
/// 批量脚本执行窗口 ViewModel：管理在线设备勾选状态和并发执行结果。
/// </summary>
public partial class CommandBatchViewModel : ObservableObject
{
    private readonly AdbService _adbService;
    private readonly string _script;
    private readonly string _workingDirectory;

    public ObservableCollection<CommandBatchDeviceItemViewModel> DeviceItems { get; } = new();

    [ObservableProperty]
    private bool _isExecuting;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _outputText = string.Empty;

    public CommandBatchViewModel(
        AdbService adbService,
        string script,
        string workingDirectory,
        IEnumerable<AdbDevice> devices)
    {
        _adbService = adbService;
        _script = script;
        _workingDirectory = workingDirectory;

        foreach (var device in devices)
        {
            var item = new CommandBatchDeviceItemViewModel(device);
            // Without this subscription, SelectedCount and SelectedCountText would not refresh
            // when a single item's checkbox is toggled.
            item.PropertyChanged += DeviceItem_OnPropertyChanged;
            DeviceItems.Add(item);
        }
    }

    public int SelectedCount => DeviceItems.Count(device => device.IsSelected);

    public string SelectedCountText => $"已选择 {SelectedCount} / {DeviceItems.Count} 台在线设备";

    /// <summary>脚本预览，确保用户确认的是当前执行的脚本。</summary>
    public string ScriptPreview => _script.Trim();

    public int SuccessCount { get; private set; }

    public int FailureCount { get; private set; }

    public bool HasCompleted { get; private set; }

    public string CloseButtonText => HasCompleted ? "关闭" : "取消";

    public bool CanStartExecution => !IsExecuting && !HasCompleted;

    public event EventHandler<bool>? CloseRequested;

    /// <summary>
    /// CanStartExecution is computed from IsExecuting, so bindings must be told to read it again
    /// whenever IsExecuting changes.
    /// </summary>
    partial void OnIsExecutingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStartExecution));
    }

    [RelayCommand]
    private void SelectAll()
    {
        // Selection is frozen during and after a run, so the ticked devices stay the ones the
        // results refer to.
        if (IsExecuting || HasCompleted)
        {
            return;
        }

        foreach (var device in DeviceItems)
        {
            device.IsSelected = true;
        }
    }

    [RelayCommand]
    private void ClearSelection()
    {
        if (IsExecuting || HasCompleted)
        {
            return;
        }

        foreach (var device in DeviceItems)
        {
            device.IsSelected = false;
        }
    }

    [RelayCommand]
    private async Task StartExecutionAsync()
    {
        if (IsExecuting || HasCompleted)
        {
            return;
        }

        var selectedDevices = DeviceItems.Where(device => device.IsSelected).ToArray();
        // An empty selection only sets a message and does not mark the run as executing or
        // completed, so the user can tick devices and start again.
        if (selectedDevices.Length == 0)
        {
            StatusMessage = "请至少选择一台设备。";
            return;
        }

        IsExecuting = true;
        SuccessCount = 0;
        FailureCount = 0;
        // These properties have plain private setters that raise no notification, so every change
        // is announced by hand here and after the run.
        OnPropertyChanged(nameof(SuccessCount));
        OnPropertyChanged(nameof(FailureCount));
        StatusMessage = $"正在对 {selectedDevices.Length} 台设备执行脚本…";

        var output = new StringBuilder();
        output.AppendLine("脚本内容：");
        output.AppendLine(_script.Trim());
        output.AppendLine();
        output.AppendLine($"工作目录：{_workingDirectory}");
        output.AppendLine();

        // Limits concurrent ExecuteScriptAsync calls to four; for example, ten selected devices
        // start as four, and each remaining device starts when a slot frees.
        using var executionGate = new SemaphoreSlim(4);

        // Device tasks can resume on different threads, so the counts are kept in locals updated
        // with Interlocked and copied to the properties only after WhenAll.
        var successCount = 0;
        var failureCount = 0;
        // StringBuilder is not thread-safe; the lock keeps each device's header and output
        // together, and blocks appear in the order devices finish, not in selection order.
        var outputGate = new object();

        await Task.WhenAll(selectedDevices.Select(async device =>
        {
            await executionGate.WaitAsync();
            try
            {
                device.IsExecuting = true;
                device.ResultText = "执行中…";
                device.ResultColor = "#1769E8";

                ScriptExecutionResult result;
                try
                {
                    result = await _adbService.ExecuteScriptAsync(device.Serial, _script, _workingDirectory, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // Turning an exception into a failed result lets this device count as a
                    // failure without faulting WhenAll, so the other devices keep running.
                    result = new ScriptExecutionResult(false, ex.Message, 1);
                }

                if (result.Success)
                {
                    Interlocked.Increment(ref successCount);
                    device.ResultText = "执行成功";
                    device.ResultColor = "#20B26B";
                }
                else
                {
                    Interlocked.Increment(ref failureCount);
                    device.ResultText = FormatFailure(result.Output);
                    device.ResultColor = "#E15B66";
                }

                lock (outputGate)
                {
                    output.AppendLine($"===== {device.DisplayName} ({device.Serial}) =====");
                    output.AppendLine(result.Output.TrimEnd());
                    output.AppendLine();
                }
            }
            finally
            {
                // Releasing in finally frees the slot even if an update above throws, so devices
                // still waiting on the gate are not stalled.
                device.IsExecuting = false;
                executionGate.Release();
            }
        }));

        SuccessCount = successCount;
        FailureCount = failureCount;
        OutputText = output.ToString();
        // HasCompleted is set first, so CanStartExecution stays false when IsExecuting drops and
        // the IsExecuting change handler announces it again.
        HasCompleted = true;
        IsExecuting = false;
        OnPropertyChanged(nameof(CanStartExecution));
        OnPropertyChanged(nameof(CloseButtonText));
        OnPropertyChanged(nameof(SuccessCount));
        OnPropertyChanged(nameof(FailureCount));
        StatusMessage = $"执行完成：成功 {SuccessCount} 台，失败 {FailureCount} 台";
    }

    [RelayCommand]
    private void Cancel()
    {
        // Closing is refused mid-run; otherwise the window could close while device tasks still
        // update items.
        if (IsExecuting)
        {
            return;
        }

        CloseRequested?.Invoke(this, false);
    }

    private void DeviceItem_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CommandBatchDeviceItemViewModel.IsSelected))
        {
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(SelectedCountText));
        }
    }

    /// <summary>
    /// Blank output becomes a generic failure text; otherwise the output is trimmed, each CR and LF
    /// becomes a space, and the text is cut to 100 characters plus an ellipsis, so a 150-character
    /// error shows its first 100 characters.
    /// </summary>
    private static string FormatFailure(string output)
    {
        var normalized = string.IsNullOrWhiteSpace(output)
            ? "执行失败"
            : output.Trim().Replace('\r', ' ').Replace('\n', ' ');

        return normalized.Length <= 100
            ? $"失败：{normalized}"
            : $"失败：{normalized[..100]}…";
    }
}
