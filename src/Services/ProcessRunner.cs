using System.Diagnostics;
using System.Text;
using ADBDeviceManager.Models;

namespace ADBDeviceManager.Services;

/// <summary>
/// Starts programs without a shell or window, passing arguments through ArgumentList (but for
/// RunExternalAsync). A program that cannot be started gives a failed result carrying the reason.
/// Cancelling kills the process tree and ends in OperationCanceledException.
/// </summary>
public sealed class ProcessRunner
{
    public Task<AdbResult> RunAsync(
        string fileName,
        IEnumerable<string> arguments,
        CancellationToken cancellationToken = default)
    {
        return RunProcessAsync(CreateProcess(fileName, arguments, redirect: true), cancellationToken);
    }

    /// <summary>
    /// Runs a command interpreter such as cmd.exe, which reads its command line as it is and undoes
    /// no escaping: the arguments go through Arguments joined by spaces as they are, and the last
    /// one (the line) inside one pair of quotes with nothing escaped. The environment entries are
    /// added to the ones the child inherits.
    /// </summary>
    public Task<AdbResult> RunExternalAsync(
        string fileName,
        IEnumerable<string> arguments,
        string? workingDirectory,
        IReadOnlyDictionary<string, string>? environment,
        CancellationToken cancellationToken = default)
    {
        var process = CreateProcess(fileName, [], redirect: true);
        var parts = arguments.ToList();
        process.StartInfo.Arguments = string.Join(' ', parts.SkipLast(1).Append($"\"{parts[^1]}\""));
        if (!string.IsNullOrWhiteSpace(workingDirectory))
        {
            process.StartInfo.WorkingDirectory = workingDirectory;
        }

        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            process.StartInfo.Environment[name] = value;
        }

        return RunProcessAsync(process, cancellationToken);
    }

    private static async Task<AdbResult> RunProcessAsync(Process created, CancellationToken cancellationToken)
    {
        using var process = created;
        if (!TryStart(process, out var error))
        {
            return new AdbResult(string.Empty, error, -1);
        }

        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        await WaitForExitAsync(process, cancellationToken);
        return new AdbResult(await outputTask, await errorTask, process.ExitCode);
    }

    /// <summary>
    /// Hands over each stdout and stderr line as it comes, until the process exits.
    /// </summary>
    public async Task StreamAsync(
        string fileName,
        IEnumerable<string> arguments,
        Action<string> onOutput,
        CancellationToken cancellationToken = default)
    {
        using var process = CreateProcess(fileName, arguments, redirect: true);
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) onOutput(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) onOutput(e.Data); };
        if (!TryStart(process, out var error))
        {
            throw new InvalidOperationException(error);
        }

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await WaitForExitAsync(process, cancellationToken);
    }

    /// <summary>
    /// Starts a program that runs on its own, such as a mirror window. Returns null with the
    /// reason when it cannot start.
    /// </summary>
    public Process? StartDetached(string fileName, IEnumerable<string> arguments, out string error)
    {
        var process = CreateProcess(fileName, arguments, redirect: false);
        if (TryStart(process, out error))
        {
            return process;
        }

        process.Dispose();
        return null;
    }

    private static Process CreateProcess(string fileName, IEnumerable<string> arguments, bool redirect)
    {
        var startInfo = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = redirect,
            RedirectStandardError = redirect
        };
        if (redirect)
        {
            startInfo.StandardOutputEncoding = Encoding.UTF8;
            startInfo.StandardErrorEncoding = Encoding.UTF8;
        }

        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        return new Process { StartInfo = startInfo };
    }

    private static bool TryStart(Process process, out string error)
    {
        try
        {
            process.Start();
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = $"无法启动 {process.StartInfo.FileName}：{ex.Message}";
            return false;
        }
    }

    private static async Task WaitForExitAsync(Process process, CancellationToken cancellationToken)
    {
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
    }
}
