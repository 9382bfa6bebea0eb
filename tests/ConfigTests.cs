/*
 * Checks that ConfigService writes settings and file presets to its directory and reads them back
 * in a new instance. Files that are missing, malformed or hold JSON null must load as their
 * defaults. It also checks that CommandHistoryService keeps its entries across instances, trimmed
 * and without blank ones.
 */
using ADBDeviceManager.Models;
using ADBDeviceManager.Services;

namespace ADBDeviceManager.Tests;

public sealed class ConfigTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary directory, and Dispose removes it with everything
    /// written there.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("adb-config-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void SettingsAndFilePresetsSurviveANewConfigService()
    {
        var configuration = new ConfigService(_directory).Load();
        configuration.Settings.AdbPath = "/opt/platform-tools/adb";
        configuration.Settings.AutoRefresh = false;
        configuration.Settings.RefreshIntervalMs = 5000;
        configuration.Files.Files.Add(new FileProfile { Name = "配置", LocalFile = "/tmp/a.json", RemoteFile = "/sdcard/a.json" });
        // A separate service does the saving and a third does the loading, so the values can only
        // come back through the files on disk.
        var service = new ConfigService(_directory);
        service.SaveSettings(configuration.Settings);
        service.SaveFiles(configuration.Files);

        var loaded = new ConfigService(_directory).Load();

        // ScrcpyPath was never set, so it comes back as an empty string.
        Assert.Equal(("/opt/platform-tools/adb", "", false, 5000),
            (loaded.Settings.AdbPath, loaded.Settings.ScrcpyPath, loaded.Settings.AutoRefresh, loaded.Settings.RefreshIntervalMs));
        var file = Assert.Single(loaded.Files.Files);
        Assert.Equal(("配置", "/tmp/a.json", "/sdcard/a.json"), (file.Name, file.LocalFile, file.RemoteFile));
    }

    [Fact]
    public void MissingOrBrokenFilesGiveTheirDefaults()
    {
        // Malformed JSON and a literal null are both expected to fall back to defaults rather than
        // throw.
        File.WriteAllText(Path.Combine(_directory, "settings.json"), "{ not json");
        File.WriteAllText(Path.Combine(_directory, "devices.json"), "null");

        var loaded = new ConfigService(_directory).Load();

        // The defaults are adb.exe, auto refresh on and a 3000 ms interval; aliases, apps and
        // files start empty.
        Assert.Equal(("adb.exe", true, 3000), (loaded.Settings.AdbPath, loaded.Settings.AutoRefresh, loaded.Settings.RefreshIntervalMs));
        Assert.Empty(loaded.Devices.Aliases);
        Assert.Empty(loaded.Apps.Apps);
        Assert.Empty(loaded.Files.Files);
    }

    [Fact]
    public void CommandHistoryIsKeptAcrossANewService()
    {
        // The whitespace-only entry is dropped and " reboot " is stored trimmed.
        new CommandHistoryService(_directory).Save(["shell getprop", "  ", " reboot "]);

        Assert.Equal(["shell getprop", "reboot"], new CommandHistoryService(_directory).Load());
    }
}
