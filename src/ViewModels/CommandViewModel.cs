/*
 * Page view model that runs an ADB command script against the currently online devices and keeps a
 * command history. Execute checks that there is a command and at least one online device, asks for
 * confirmation when the script contains a reboot line, and checks that the working directory
 * exists. It then opens a modal CommandBatchWindow backed by a new CommandBatchViewModel. The
 * page's output, history and success status are updated only if that window finished a run.
 * History is loaded from CommandHistoryService at construction, kept newest-first without
 * duplicates and capped at 100 entries, and saved after each change; ShowHistory puts a chosen
 * entry back into the command box.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using ADBDeviceManager.Models;
using ADBDeviceManager.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ADBDeviceManager.ViewModels;

public partial class CommandViewModel : PageViewModelBase
{
    private readonly AdbService _adbService;
    /// <summary>
    /// Shared device list, read only when Execute runs, so it reflects devices that are online at
    /// that moment.
    /// </summary>
    private readonly ObservableCollection<AdbDevice> _devices;
    private readonly CommandHistoryService _historyService;

    public ObservableCollection<string> CommandHistory { get; } = new();

    [ObservableProperty]
    private string _commandText = "adb shell getprop";

    [ObservableProperty]
    private string _workingDirectory;

    [ObservableProperty]
    private string _outputText = "还没有执行命令。\n\n选择设备后输入 ADB 命令，结果会显示在这里。";

    [ObservableProperty]
    private bool _isExecuting;

    public CommandViewModel(
        AdbService adbService,
        ObservableCollection<AdbDevice> devices,
        CommandHistoryService historyService)
    {
        _adbService = adbService;
        _devices = devices;
        _historyService = historyService;

        foreach (var item in _historyService.Load())
        {
            CommandHistory.Add(item);
        }

        // Also serves as the fallback in Execute when the working-directory box is left blank.
        WorkingDirectory = AppContext.BaseDirectory;
    }

    [RelayCommand]
    private void Execute(string? command)
    {
        // A non-blank command parameter replaces the text box contents; a null or blank parameter
        // runs whatever is already typed.
        if (!string.IsNullOrWhiteSpace(command))
        {
            CommandText = command;
        }

        if (string.IsNullOrWhiteSpace(CommandText))
        {
            ShowError("请输入 ADB 命令。");
            return;
        }

        var onlineDevices = _devices.Where(device => device.IsOnline).ToArray();
        if (onlineDevices.Length == 0)
        {
            ShowError("当前没有在线设备可供执行。\n请先连接设备或刷新设备列表。");
            return;
        }

        // The confirmation shows the online-device count, because the batch window that follows
        // starts from all of those devices.
        if (ContainsRebootCommand(CommandText))
        {
            var confirmation = MessageBox.Show(
                $"脚本包含重启命令，将对之后选中的设备执行重启。\n\n当前共有 {onlineDevices.Length} 台在线设备，是否继续？",
                "确认批量重启",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirmation != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // A blank box falls back to the application folder; otherwise surrounding spaces are
        // trimmed before the existence check.
        var effectiveWorkingDirectory = string.IsNullOrWhiteSpace(WorkingDirectory)
            ? AppContext.BaseDirectory
            : WorkingDirectory.Trim();
        if (!Directory.Exists(effectiveWorkingDirectory))
        {
            ShowError($"脚本工作目录不存在：\n{effectiveWorkingDirectory}");
            return;
        }

        IsExecuting = true;
        try
        {
            var batchModel = new CommandBatchViewModel(
                _adbService,
                CommandText,
                effectiveWorkingDirectory,
                onlineDevices);

            var window = new Views.CommandBatchWindow(batchModel)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };

            // ShowDialog blocks until the batch window closes, so IsExecuting stays true for the
            // whole time the window is open.
            window.ShowDialog();

            // HasCompleted is false when the window closed without a run, so neither output nor
            // history is touched in that case.
            if (batchModel.HasCompleted)
            {
                OutputText = batchModel.OutputText;
                AddToHistory(CommandText);
                StatusMessage = batchModel.FailureCount == 0
                    ? $"批量脚本执行完成：成功 {batchModel.SuccessCount} 台"
                    : $"批量脚本执行完成：成功 {batchModel.SuccessCount} 台，失败 {batchModel.FailureCount} 台";
            }
            else
            {
                StatusMessage = "已取消执行脚本";
            }
        }
        catch (Exception ex)
        {
            OutputText = ex.Message;
            StatusMessage = "打开批量执行窗口失败";
        }
        finally
        {
            IsExecuting = false;
        }
    }

    [RelayCommand]
    private void ShowHistory()
    {
        var historyWindow = new Views.CommandHistoryWindow(CommandHistory)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        // ShowDialog returns a nullable bool; only an explicit true with a non-blank selection
        // replaces the current command.
        if (historyWindow.ShowDialog() == true && !string.IsNullOrWhiteSpace(historyWindow.SelectedCommand))
        {
            CommandText = historyWindow.SelectedCommand;
            StatusMessage = "已载入历史命令，可直接编辑或执行";
        }
    }

    [RelayCommand]
    private void Clear()
    {
        OutputText = string.Empty;
        StatusMessage = "输出已清空";
    }

    [RelayCommand]
    private void Copy()
    {
        // An empty output leaves both the clipboard and the status message unchanged.
        if (!string.IsNullOrEmpty(OutputText))
        {
            System.Windows.Clipboard.SetText(OutputText);
            StatusMessage = "输出已复制";
        }
    }

    /// <summary>
    /// Normalises line endings, trims each line, and matches lines that start with "adb reboot",
    /// equal "reboot", or end with " reboot", case-insensitively. For example, "adb -s X reboot"
    /// matches by its ending, "adb reboot bootloader" by its start, and "reboot now" does not
    /// match.
    /// </summary>
    private static bool ContainsRebootCommand(string script)
    {
        return script
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n')
            .Select(line => line.Trim())
            .Any(line =>
                line.StartsWith("adb reboot", StringComparison.OrdinalIgnoreCase)
                || line.Equals("reboot", StringComparison.OrdinalIgnoreCase)
                || line.EndsWith(" reboot", StringComparison.OrdinalIgnoreCase));
    }

    private void AddToHistory(string command)
    {
        var trimmedCommand = command.Trim();
        if (string.IsNullOrWhiteSpace(trimmedCommand))
        {
            return;
        }

        // Walking backwards keeps indices valid while removing, and every ordinal-equal copy is
        // removed, not just the first.
        for (var index = CommandHistory.Count - 1; index >= 0; index--)
        {
            if (CommandHistory[index].Equals(trimmedCommand, StringComparison.Ordinal))
            {
                CommandHistory.RemoveAt(index);
            }
        }

        // Puts the newest entry first; a new unique command added to 100 entries gives 101, and
        // the oldest is dropped.
        CommandHistory.Insert(0, trimmedCommand);
        while (CommandHistory.Count > 100)
        {
            CommandHistory.RemoveAt(CommandHistory.Count - 1);
        }

        _historyService.Save(CommandHistory);
    }
}
