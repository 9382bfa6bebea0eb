using System.Text.Json;
using ADBDeviceManager.Models;

namespace ADBDeviceManager.Services;

/// <summary>
/// Reads and writes the JSON files of the config folder. command-history.json belongs to
/// CommandHistoryService.
/// </summary>
public sealed class ConfigService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Uses the config folder beside the program.
    /// </summary>
    public ConfigService()
        : this(Path.Combine(AppContext.BaseDirectory, "config"))
    {
    }

    public ConfigService(string configDirectory)
    {
        ConfigDirectory = configDirectory;
    }

    public string ConfigDirectory { get; }

    /// <summary>
    /// Each missing or unreadable file gives its defaults.
    /// </summary>
    public ConfigurationSnapshot Load()
    {
        return new ConfigurationSnapshot(
            Read<AppSettings>("settings.json"),
            Read<DeviceAliases>("devices.json"),
            Read<AppCatalog>("apps.json"),
            Read<FileCatalog>("files.json"));
    }

    public void SaveSettings(AppSettings settings) => Write("settings.json", settings);

    public void SaveDevices(DeviceAliases devices) => Write("devices.json", devices);

    public void SaveFiles(FileCatalog files) => Write("files.json", files);

    private T Read<T>(string fileName) where T : new()
    {
        try
        {
            var path = Path.Combine(ConfigDirectory, fileName);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions) ?? new T()
                : new T();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new T();
        }
    }

    private void Write<T>(string fileName, T value)
    {
        Directory.CreateDirectory(ConfigDirectory);
        File.WriteAllText(Path.Combine(ConfigDirectory, fileName), JsonSerializer.Serialize(value, JsonOptions));
    }
}
