using System.Collections.Generic;

namespace ADBDeviceManager.Models;

/// <summary>设备别名，按序列号保存（TCP/IP 设备的序列号为 host:port）</summary>
public sealed class DeviceAliases
{
    public Dictionary<string, string> Aliases { get; set; } = new();
}
