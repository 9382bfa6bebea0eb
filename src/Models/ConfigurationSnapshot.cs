namespace ADBDeviceManager.Models;

/// <summary>配置数据的不可变快照。</summary>
public sealed record ConfigurationSnapshot(
    AppSettings Settings,
    DeviceAliases Devices,
    AppCatalog Apps,
    FileCatalog Files
);
