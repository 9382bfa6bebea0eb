/*
 * Holds the two preset app lists, each starting empty.
 */
using System.Collections.Generic;

namespace ADBDeviceManager.Models;

/// <summary>应用预设目录</summary>
public sealed class AppCatalog
{
    public List<AppProfile> Apps { get; set; } = [];

    public List<AppProfile> LogApps { get; set; } = [];
}
