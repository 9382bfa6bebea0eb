/*
 * Stores command history as a JSON array of strings in command-history.json under the given
 * directory. Load returns an empty list for a missing file, invalid JSON or any read error,
 * dropping blank entries and trimming the rest. Save writes entries unchanged and silently ignores
 * failures.
 */
using System.Text.Json;

namespace ADBDeviceManager.Services;

public sealed class CommandHistoryService
{
    private readonly string _historyPath;

    public CommandHistoryService(string configDirectory)
    {
        _historyPath = Path.Combine(configDirectory, "command-history.json");
    }

    public IReadOnlyList<string> Load()
    {
        try
        {
            if (!File.Exists(_historyPath))
            {
                return [];
            }

            var text = File.ReadAllText(_historyPath);
            var commands = JsonSerializer.Deserialize<List<string>>(text);
            return commands?
                .Where(command => !string.IsNullOrWhiteSpace(command))
                .Select(command => command.Trim())
                .ToArray() ?? [];
        }
        catch
        {
            return [];
        }
    }

    public void Save(IEnumerable<string> commands)
    {
        try
        {
            var directory = Path.GetDirectoryName(_historyPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                // Creating the directory first lets the first save succeed before any
                // configuration folder exists.
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(commands.ToArray());
            File.WriteAllText(_historyPath, json);
        }
        catch
        {
        }
    }
}
