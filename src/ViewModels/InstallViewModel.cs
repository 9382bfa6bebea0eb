/*
 * Builds the list of APK files to install and starts a batch install for them. Paths come from
 * drag-and-drop or a multi-select file dialog, and both pass the same filter in SetApksFromDrop
 * before entering SelectedApkPaths. InstallCommand checks that list and the shared device
 * collection, then opens the device selection window modally with a new
 * InstallDeviceSelectionViewModel. When the window closes, it reads that view model's completion
 * flag and counts and writes a summary into StatusMessage and RecentInstalls.
 */
using ADBDeviceManager.Models;
using ADBDeviceManager.Services;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace ADBDeviceManager.ViewModels
{
    public class InstallViewModel : PageViewModelBase
    {
        private readonly AdbService _adbService;
        /// <summary>
        /// Holds the device collection passed in by the caller; it is read only when installing, to
        /// pick the devices that are online at that moment.
        /// </summary>
        private readonly ObservableCollection<AdbDevice> _devices;

        private RelayCommand? _chooseApkCommand;
        private RelayCommand<string>? _removeApkCommand;
        private RelayCommand? _clearApksCommand;
        private RelayCommand? _installCommand;

        public ObservableCollection<string> SelectedApkPaths { get; } = new();
        public ObservableCollection<string> RecentInstalls { get; } = new();

        public InstallViewModel(AdbService adbService, ObservableCollection<AdbDevice> devices)
        {
            _adbService = adbService;
            _devices = devices;
        }

        /// <summary>
        /// Both texts are computed, so every change to SelectedApkPaths below is followed by
        /// explicit notifications for them.
        /// </summary>
        public string SelectedApkCountText => SelectedApkPaths.Count > 0 ? $"已选择 {SelectedApkPaths.Count} 个 APK" : "尚未选择 APK";
        public bool HasSelectedApks => SelectedApkPaths.Count > 0;

        private bool _isInstalling;

        public bool IsInstalling
        {
            get => _isInstalling;
            set => SetProperty(ref _isInstalling, value);
        }

        /// <summary>
        /// A null path becomes an empty list, which still refreshes the count texts but changes
        /// nothing else.
        /// </summary>
        public void SetApkFromDrop(string path) => SetApksFromDrop(path == null ? Array.Empty<string>() : new[] { path });

        public void SetApksFromDrop(IEnumerable<string> paths)
        {
            var added = 0;
            // A path is skipped if it is blank, lacks an ".apk" extension in any case, is missing
            // on disk, or is already listed ignoring case; dropping "a.APK", "b.txt" and "a.apk"
            // adds only "a.APK", if it exists.
            foreach (var path in paths ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(path)) continue;
                if (!Path.GetExtension(path).Equals(".apk", StringComparison.OrdinalIgnoreCase)) continue;
                if (!File.Exists(path)) continue;
                if (SelectedApkPaths.Any(current => current.Equals(path, StringComparison.OrdinalIgnoreCase))) continue;

                SelectedApkPaths.Add(path);
                added++;
            }

            OnPropertyChanged(nameof(SelectedApkCountText));
            OnPropertyChanged(nameof(HasSelectedApks));
            // The status changes only when something new was added, so dropping only rejected
            // files keeps the previous message.
            if (added > 0)
            {
                StatusMessage = $"已选择 {SelectedApkPaths.Count} 个 APK";
            }
        }

        public CommunityToolkit.Mvvm.Input.IRelayCommand ChooseApkCommand => _chooseApkCommand ??= new RelayCommand(() =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择 APK 文件（可多选）",
                Filter = "Android 安装包 (*.apk)|*.apk|所有文件 (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = true
            };

            if (dialog.ShowDialog() == true)
            {
                // The dialog's picks pass the same filter as dropped files, so non-APK files
                // chosen through the second filter are ignored.
                SetApksFromDrop(dialog.FileNames);
            }
        });

        public CommunityToolkit.Mvvm.Input.IRelayCommand<string> RemoveApkCommand => _removeApkCommand ??= new RelayCommand<string>(path =>
        {
            if (string.IsNullOrWhiteSpace(path)) return;

            // The stored entry is found ignoring case and that instance is removed, so a path with
            // different casing still matches.
            var current = SelectedApkPaths.FirstOrDefault(item => item.Equals(path, StringComparison.OrdinalIgnoreCase));
            if (current is null) return;

            SelectedApkPaths.Remove(current);
            OnPropertyChanged(nameof(SelectedApkCountText));
            OnPropertyChanged(nameof(HasSelectedApks));
            StatusMessage = SelectedApkPaths.Count == 0 ? "已清空 APK 选择" : $"已选择 {SelectedApkPaths.Count} 个 APK";
        });

        public CommunityToolkit.Mvvm.Input.IRelayCommand ClearApksCommand => _clearApksCommand ??= new RelayCommand(() =>
        {
            if (SelectedApkPaths.Count == 0) return;
            SelectedApkPaths.Clear();
            OnPropertyChanged(nameof(SelectedApkCountText));
            OnPropertyChanged(nameof(HasSelectedApks));
            StatusMessage = "已清空 APK 选择";
        });

        public CommunityToolkit.Mvvm.Input.IRelayCommand InstallCommand => _installCommand ??= new RelayCommand(() =>
        {
            // A snapshot is taken so the window works on a fixed list even if SelectedApkPaths
            // changes later.
            var apkPaths = SelectedApkPaths.ToArray();

            if (apkPaths.Length == 0)
            {
                ShowError("请选择或拖入至少一个 APK 文件。");
                return;
            }

            // Existence is checked again because files may have been deleted or moved since they
            // were selected.
            var missingPaths = apkPaths.Where(path => !File.Exists(path)).ToArray();
            if (missingPaths.Length > 0)
            {
                ShowError("以下 APK 文件不存在：\n" + string.Join("\n", missingPaths.Select(Path.GetFileName)));
                return;
            }

            var onlineDevices = _devices
                .Where(device => device.IsOnline)
                .ToArray();

            if (onlineDevices.Length == 0)
            {
                ShowError("当前没有在线设备可供安装。");
                return;
            }

            // IsInstalling stays true while the modal window is open and is reset in finally after
            // a cancel, a success or an exception.
            IsInstalling = true;
            StatusMessage = $"正在准备 {apkPaths.Length} 个 APK 和 {onlineDevices.Length} 台在线设备…";

            try
            {
                var viewModel = new InstallDeviceSelectionViewModel(_adbService, apkPaths, onlineDevices);
                var window = new ADBDeviceManager.Views.InstallDeviceSelectionWindow(viewModel)
                {
                    Owner = Application.Current.MainWindow
                };

                // Blocks until the window closes; the install itself runs inside that window's
                // view model.
                window.ShowDialog();

                // HasCompleted is false when the window closed without a finished run, and that
                // case is reported as a cancellation.
                if (!viewModel.HasCompleted)
                {
                    StatusMessage = "已取消批量安装";
                    return;
                }

                var summary = $"{apkPaths.Length} 个 APK · 成功 {viewModel.SuccessCount} 台，失败 {viewModel.FailureCount} 台";
                StatusMessage = summary;
                // The newest entry goes first and the list is trimmed to five, so a sixth summary
                // drops the oldest.
                RecentInstalls.Insert(0, $"{summary} · {DateTime.Now:HH:mm:ss}");
                while (RecentInstalls.Count > 5)
                {
                    RecentInstalls.RemoveAt(RecentInstalls.Count - 1);
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "打开设备选择失败：" + ex.Message;
                ShowError(StatusMessage);
            }
            finally
            {
                IsInstalling = false;
            }
        });
    }
}
