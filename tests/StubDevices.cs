using System.Diagnostics;
using ADBDeviceManager.Services;

namespace ADBDeviceManager.Tests;

/// <summary>
/// A temporary copy of stubs/adb: its own set of devices, kept in adb-state.json beside it.
/// </summary>
public sealed class StubDevices : IDisposable
{
    public StubDevices(string? stateJson = null)
    {
        Directory = System.IO.Directory.CreateTempSubdirectory("adb-stub-").FullName;
        AdbPath = CopyStub("adb", Directory);
        if (stateJson is not null) File.WriteAllText(Path.Combine(Directory, "adb-state.json"), stateJson);
        Adb = new AdbService(new ProcessRunner(), AdbPath);
    }

    public const string PadA = "R58M10000001";
    public const string PadB = "R58M10000002";
    public const string Offline = "0123456789ABCDEF";
    public const string Unauthorized = "HT7A1B2C3D";

    public string Directory { get; }
    public string AdbPath { get; }
    public AdbService Adb { get; }

    /// <summary>
    /// Copies a stand-in from stubs/ into the folder and returns its path.
    /// </summary>
    public static string CopyStub(string name, string directory)
    {
        var root = AppContext.BaseDirectory;
        while (!System.IO.Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        var path = Path.Combine(directory, name);
        File.Copy(Path.Combine(root, "stubs", name), path);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    /// <summary>
    /// Runs the stand-in directly, to read what a device reports.
    /// </summary>
    public string Run(params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(AdbPath, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    public void Dispose() => System.IO.Directory.Delete(Directory, recursive: true);
}
