/*
 * Describes a file preset that pairs a local file with a remote path. Its display name and size
 * text are derived from LocalFile, skipped during JSON serialization, and refreshed whenever
 * LocalFile changes.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ADBDeviceManager.Models;

/// <summary>文件预设</summary>
public partial class FileProfile : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _localFile = string.Empty;

    [ObservableProperty]
    private string _remoteFile = string.Empty;

    [JsonIgnore]
    public string FileName => string.IsNullOrWhiteSpace(LocalFile)
        ? "未选择文件"
        : Path.GetFileName(LocalFile);

    [JsonIgnore]
    public string FileSizeText
    {
        get
        {
            try
            {
                // An empty path or missing file shows a dash instead of a size.
                if (!File.Exists(LocalFile))
                {
                    return "—";
                }

                long bytes = new FileInfo(LocalFile).Length;
                // Files under 1 MiB show in KB with at least 1, so 512 bytes shows "1 KB" and 1536
                // shows "1.5 KB"; 2621440 bytes shows "2.5 MB".
                return bytes < 1024 * 1024
                    ? $"{Math.Max(1, bytes / 1024.0):0.#} KB"
                    : $"{bytes / 1024.0 / 1024.0:0.##} MB";
            }
            catch
            {
                // Any file access error also falls back to a dash.
                return "—";
            }
        }
    }

    /// <summary>
    /// Both display properties read LocalFile, so each edit refreshes them.
    /// </summary>
    partial void OnLocalFileChanged(string value)
    {
        OnPropertyChanged(nameof(FileName));
        OnPropertyChanged(nameof(FileSizeText));
    }
}
