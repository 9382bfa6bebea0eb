/*
 * Holds the list of file presets, which starts empty.
 */
using System.Collections.Generic;

namespace ADBDeviceManager.Models;

/// <summary>文件预设目录</summary>
public sealed class FileCatalog
{
    public List<FileProfile> Files { get; set; } = [];
}
