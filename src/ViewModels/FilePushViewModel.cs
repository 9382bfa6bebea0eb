/*
 * Lets the user attach a local file to each catalog entry and push that file to the selected
 * device over adb. Files is filled from the catalog's entries when the view model is built.
 * ChooseFile edits the chosen entry and then saves the whole catalog through ConfigService.
 * PushFileAsync first checks for a device and a local file, then keeps IsPushing set while the adb
 * call runs.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ADBDeviceManager.Models;
using ADBDeviceManager.Services;

namespace ADBDeviceManager.ViewModels;

/// <summary>推送页ViewModel。</summary>
public partial class FilePushViewModel : PageViewModelBase
{
    private readonly AdbService _adbService;
    private readonly ConfigService _configService;
    private readonly FileCatalog _catalog;

    /// <summary>推送页文件。</summary>
    public ObservableCollection<FileProfile> Files { get; }

    [ObservableProperty]
    private bool _isPushing;

    public FilePushViewModel(AdbService adbService, ConfigService configService, FileCatalog catalog)
    {
        _adbService = adbService;
        _configService = configService;
        _catalog = catalog;
        Files = new ObservableCollection<FileProfile>(catalog.Files);
    }

    /// <summary>选择或替换文件并自动保存。</summary>
    [RelayCommand]
    private void ChooseFile(FileProfile? file)
    {
        if (file == null) return;
        var dialog = new OpenFileDialog
        {
            Title = "选择" + file.Name + "文件",
            Filter = "所有文件 (*.*)|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog() == true)
        {
            file.LocalFile = dialog.FileName;
            _configService.SaveFiles(_catalog);
            StatusMessage = "已替换“" + file.Name + "”的本地文件";
        }
    }

    /// <summary>推送单个文件。</summary>
    [RelayCommand]
    private async Task PushFileAsync(FileProfile? file)
    {
        // Returns quietly when no entry is given or RequireDevice fails; when it succeeds, serial
        // names the target device.
        if (file == null || !RequireDevice(out var serial)) return;
        // The path is checked again at push time because a file that was chosen earlier may since
        // have been moved or deleted.
        if (string.IsNullOrWhiteSpace(file.LocalFile) || !File.Exists(file.LocalFile))
        {
            ShowError("请先为“" + file.Name + "”选择存在的本地文件。");
            return;
        }
        IsPushing = true;
        StatusMessage = "正在推送 " + file.FileName + "…";
        try
        {
            var result = await _adbService.PushAsync(serial, file.LocalFile, file.RemoteFile);
            // A failed push shows adb's combined output, so the user sees why it failed rather
            // than just the entry's name.
            StatusMessage = result.Success ? file.Name + " 推送成功" : "推送失败：" + result.CombinedOutput;
        }
        catch (System.Exception e)
        {
            StatusMessage = "推送失败：" + e.Message;
        }
        finally
        {
            // Runs whether the push succeeds, fails or throws, so IsPushing never stays set.
            IsPushing = false;
        }
    }
}
