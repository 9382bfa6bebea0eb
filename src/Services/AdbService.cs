/*
 * Wraps the adb command-line tool by building argument lists and handing them to the shared
 * ProcessRunner, with AdbPath as the executable. Device and package queries parse adb's text
 * output into model objects. They throw InvalidOperationException when the main listing command
 * fails, but tolerate a failed disabled-package listing. Free-form commands go through
 * NormalizeCommand, which strips a leading adb and "-s serial" so that ExecuteAsync can put its
 * own serial first. Scripts run line by line: timeout lines become an in-process delay, adb lines
 * go to ExecuteAsync, and every other line goes to the command interpreter with ANDROID_SERIAL
 * set.
 */
using ADBDeviceManager.Models;

namespace ADBDeviceManager.Services;

public sealed class AdbService
{
    private readonly ProcessRunner _processRunner;

    public AdbService(ProcessRunner processRunner, string adbPath)
    {
        _processRunner = processRunner;
        // A null, empty or blank path falls back to the bare name "adb.exe", which leaves no
        // directory for RunHostScriptLineAsync to prepend to PATH.
        AdbPath = string.IsNullOrWhiteSpace(adbPath) ? "adb.exe" : adbPath;
    }

    public string AdbPath { get; private set; }

    public void UpdatePath(string path)
    {
        // Unlike the constructor, this also trims the given path, so a pasted path with
        // surrounding spaces still works.
        AdbPath = string.IsNullOrWhiteSpace(path) ? "adb.exe" : path.Trim();
    }

    public async Task<IReadOnlyList<AdbDevice>> GetDevicesAsync(CancellationToken cancellationToken = default)
    {
        // The "-l" switch adds descriptive columns after the state column, but ParseDevices reads
        // only the first two columns.
        var result = await _processRunner.RunAsync(
            AdbPath,
            ["devices", "-l"],
            cancellationToken);

        if (!result.Success)
        {
            // When the combined output is empty, a fixed fallback message is used so the exception
            // text is never empty.
            throw new InvalidOperationException(result.CombinedOutput.Length == 0
                ? "无法执行 adb devices -l。"
                : result.CombinedOutput);
        }

        return ParseDevices(result.StandardOutput);
    }

    public Task<AdbResult> ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken = default)
    {
        var endpoint = $"{ipAddress.Trim()}:{port}";
        return _processRunner.RunAsync(AdbPath, ["connect", endpoint], cancellationToken);
    }

    public Task<AdbResult> DisconnectAsync(string serial, CancellationToken cancellationToken = default)
    {
        return _processRunner.RunAsync(AdbPath, ["disconnect", serial], cancellationToken);
    }

    public Task<AdbResult> ExecuteAsync(string serial, string command, CancellationToken cancellationToken = default)
    {
        // The serial passed in is always placed first, and NormalizeCommand removes any leading
        // "-s X" from the command. For example, "adb -s abc shell ls" with serial "xyz" runs "-s
        // xyz shell ls".
        var arguments = new List<string> { "-s", serial };
        arguments.AddRange(NormalizeCommand(command));
        return _processRunner.RunAsync(AdbPath, arguments, cancellationToken);
    }

    public Task<AdbResult> UninstallAsync(string serial, string packageName, CancellationToken cancellationToken = default)
    {
        return ExecuteAsync(serial, $"shell pm uninstall {packageName}", cancellationToken);
    }

    public async Task<IReadOnlyList<InstalledApp>> GetInstalledAppsAsync(
        string serial,
        CancellationToken cancellationToken = default)
    {
        // With "-f", each entry has the form "package:<apk path>=<name>", which
        // ParseInstalledPackageNames reduces to the name.
        var allResult = await ExecuteAsync(serial, "shell pm list packages -f", cancellationToken);

        if (!allResult.Success)
        {
            throw new InvalidOperationException(allResult.CombinedOutput.Length == 0
                ? "无法读取当前设备的全部应用。"
                : allResult.CombinedOutput);
        }

        var packageNames = ParseInstalledPackageNames(allResult.StandardOutput)
            .OrderBy(packageName => packageName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // A failed disabled listing is not fatal: the empty set makes every package report as
        // enabled.
        var disabledResult = await ExecuteAsync(serial, "shell pm list packages -d", cancellationToken);
        var disabledPackages = disabledResult.Success
            ? ParsePackageNames(disabledResult.StandardOutput)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        return packageNames
            .Select(packageName => new InstalledApp(
                packageName,
                GetAppDisplayName(packageName),
                !disabledPackages.Contains(packageName)))
            .ToArray();
    }

    public async Task<ScriptExecutionResult> ExecuteScriptAsync(
        string serial,
        string script,
        string workingDirectory,
        CancellationToken cancellationToken = default)
    {
        var output = new System.Text.StringBuilder();
        var failedCommandCount = 0;
        // Converts CRLF and lone CR to LF before splitting, so scripts with any line-ending style
        // break into the same lines.
        var lines = script.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            // Blank lines and comment lines ("rem", "::" and "#") are neither echoed nor counted
            // as commands.
            if (string.IsNullOrWhiteSpace(line) ||
                line.StartsWith("rem ", StringComparison.OrdinalIgnoreCase) ||
                line.Equals("rem", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("::", StringComparison.Ordinal) ||
                line.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }

            output.AppendLine($"> {line}");

            AdbResult result;
            // Timeout lines are checked before the adb test, so "timeout /t 5" waits inside this
            // process instead of starting a shell. The wait is clamped to 0..3600 seconds;
            // "timeout 7200" waits 3600 seconds, but the message still shows 7200.
            if (TryParseTimeout(line, out var timeoutSeconds))
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 0, 3600)), cancellationToken);
                // A synthetic result with exit code 0 makes a finished wait count as a successful
                // command.
                result = new AdbResult($"等待 {timeoutSeconds} 秒完成", string.Empty, 0);
            }
            else if (IsAdbCommand(line))
            {
                result = await ExecuteAsync(serial, line, cancellationToken);
            }
            else
            {
                result = await RunHostScriptLineAsync(serial, line, workingDirectory, cancellationToken);
            }

            AppendResult(output, result);

            // A failure does not stop the script. Later lines still run, and the overall result is
            // a success only when no line failed.
            if (!result.Success)
            {
                failedCommandCount++;
            }

            output.AppendLine();
        }

        return new ScriptExecutionResult(failedCommandCount == 0, output.ToString(), failedCommandCount);
    }

    public Task<AdbResult> InstallAsync(string serial, string apkPath, CancellationToken cancellationToken = default)
    {
        // "-r" lets adb reinstall over an existing installation of the same package.
        return _processRunner.RunAsync(AdbPath, ["-s", serial, "install", "-r", apkPath], cancellationToken);
    }

    public Task<AdbResult> PushAsync(
        string serial,
        string localPath,
        string remotePath,
        CancellationToken cancellationToken = default)
    {
        return _processRunner.RunAsync(AdbPath, ["-s", serial, "push", localPath, remotePath], cancellationToken);
    }

    public Task<AdbResult> ReadTextFileAsync(string serial, string remotePath, CancellationToken cancellationToken = default)
    {
        return _processRunner.RunAsync(AdbPath, ["-s", serial, "shell", "cat", remotePath], cancellationToken);
    }

    /// <summary>
    /// Writes the content to a temporary file and pushes it. If the push fails with text that looks
    /// like a permission or read-only error, it runs root plus remount and pushes exactly once
    /// more.
    /// </summary>
    public async Task<AdbResult> PushTextFileAsync(
        string serial,
        string remotePath,
        string content,
        CancellationToken cancellationToken = default)
    {
        // A GUID-based name keeps concurrent calls from sharing a temporary file.
        var temporaryPath = Path.Combine(
            Path.GetTempPath(),
            $"adb-device-manager-{Guid.NewGuid():N}.json");

        try
        {
            // UTF8Encoding(false) writes no byte-order mark, so the remote file starts directly
            // with the content.
            await File.WriteAllTextAsync(
                temporaryPath,
                content,
                new System.Text.UTF8Encoding(false),
                cancellationToken);

            var result = await PushAsync(serial, temporaryPath, remotePath, cancellationToken);
            // Failures that do not look like write-permission problems are returned at once,
            // without trying root.
            if (result.Success || !IsSystemWriteFailure(result))
            {
                return result;
            }

            var remountResult = await TryRemountSystemAsync(serial, cancellationToken);
            if (!remountResult.Success)
            {
                // The combined text reads in order: original push output, explanation, then the
                // root or remount output.
                return CombineResults(
                    result,
                    "普通推送失败，自动提权/重新挂载 system 也失败：",
                    remountResult);
            }

            var retryResult = await PushAsync(serial, temporaryPath, remotePath, cancellationToken);
            // On a failed retry, the result carries the retry's and remount's output; the first
            // push's output is not included.
            return retryResult.Success
                ? retryResult
                : CombineResults(retryResult, "system 已重新挂载，但重试推送仍失败：", remountResult);
        }
        finally
        {
            // The finally block deletes the temporary file on every path, including exceptions and
            // cancellation. A failed delete is swallowed so it cannot replace the push result.
            try { File.Delete(temporaryPath); } catch { }
        }
    }

    private async Task<AdbResult> TryRemountSystemAsync(string serial, CancellationToken cancellationToken)
    {
        // If "adb root" fails, remount is not attempted and root's own result goes back to the
        // caller.
        var rootResult = await _processRunner.RunAsync(AdbPath, ["-s", serial, "root"], cancellationToken);
        if (!rootResult.Success)
        {
            return rootResult;
        }

        // Waits 500 ms so the device-side daemon, which "adb root" restarts, has time to come back
        // before remount is sent.
        await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
        return await _processRunner.RunAsync(AdbPath, ["-s", serial, "remount"], cancellationToken);
    }

    private static bool IsSystemWriteFailure(AdbResult result)
    {
        // Lower-casing the combined output makes each substring test case-insensitive.
        var text = result.CombinedOutput.ToLowerInvariant();
        return text.Contains("read-only") ||
               text.Contains("permission denied") ||
               text.Contains("operation not permitted") ||
               text.Contains("not permitted") ||
               text.Contains("couldn't create file") ||
               text.Contains("cannot create");
    }

    private static AdbResult CombineResults(AdbResult original, string prefix, AdbResult followUp)
    {
        // Blank parts are dropped so the joined text has no empty lines.
        var output = string.Join(Environment.NewLine, new[]
        {
            original.CombinedOutput,
            prefix,
            followUp.CombinedOutput
        }.Where(text => !string.IsNullOrWhiteSpace(text)));

        // The original standard output and exit code are kept; only the second field carries the
        // merged text.
        return new AdbResult(original.StandardOutput, output, original.ExitCode);
    }

    public Task<AdbResult> EnableAppAsync(string serial, string packageName, CancellationToken cancellationToken = default)
    {
        return ExecuteAsync(serial, $"shell pm enable {packageName}", cancellationToken);
    }

    public Task<AdbResult> DisableAppAsync(
        string serial,
        string packageName,
        CancellationToken cancellationToken = default)
    {
        // "--user 0" restricts the disable to user 0 rather than all users.
        return ExecuteAsync(serial, $"shell pm disable-user --user 0 {packageName}", cancellationToken);
    }

    public Task<AdbResult> StopAppAsync(string serial, string packageName, CancellationToken cancellationToken = default)
    {
        return ExecuteAsync(serial, $"shell am force-stop {packageName}", cancellationToken);
    }

    public async Task<IReadOnlyList<DeviceApp>> GetManagedAppsAsync(
        string serial,
        CancellationToken cancellationToken = default)
    {
        var allPackagesResult = await ExecuteAsync(serial, "shell pm list packages", cancellationToken);
        if (!allPackagesResult.Success)
        {
            throw new InvalidOperationException(allPackagesResult.CombinedOutput.Length == 0
                ? "无法读取当前设备的应用列表。"
                : allPackagesResult.CombinedOutput);
        }

        // Only packages accepted by IsManagedPackage are listed, sorted case-insensitively by
        // name.
        var packageNames = ParsePackageNames(allPackagesResult.StandardOutput)
            .Where(IsManagedPackage)
            .OrderBy(packageName => packageName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Returning early here skips the disabled listing and all pidof calls.
        if (packageNames.Length == 0)
        {
            return [];
        }

        var disabledResult = await ExecuteAsync(serial, "shell pm list packages -d", cancellationToken);
        var disabledPackages = disabledResult.Success
            ? ParsePackageNames(disabledResult.StandardOutput)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Only enabled packages are probed, so disabled packages always report as not running.
        var runningPackages = await FindRunningPackagesAsync(
            serial,
            packageNames.Where(packageName => !disabledPackages.Contains(packageName)),
            cancellationToken);

        return packageNames
            .Select(packageName => new DeviceApp(
                packageName,
                GetAppDisplayName(packageName),
                !disabledPackages.Contains(packageName),
                runningPackages.Contains(packageName)))
            .ToArray();
    }

    public async Task StreamLogcatAsync(
        string serial,
        string packageName,
        Action<string> onOutput,
        CancellationToken cancellationToken = default)
    {
        // The linked source stops the PID lookup if the caller cancels, or after 5 seconds. The
        // logcat stream itself uses only the caller's token.
        using var pidCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        pidCancellation.CancelAfter(TimeSpan.FromSeconds(5));

        var packagePidResult = await ExecuteAsync(
            serial,
            $"shell pidof {packageName}",
            pidCancellation.Token);
        // Splitting with a null separator array splits on any whitespace. When pidof prints
        // several PIDs, only the first one is used.
        var packagePid = packagePidResult.StandardOutput
            .Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault();

        if (string.IsNullOrWhiteSpace(packagePid))
        {
            // A missing process is reported through onOutput rather than thrown, and logcat is
            // never started.
            onOutput($"[info] {packageName} 当前没有运行中的进程，无法按应用 PID 读取实时日志。请先启动应用后重试。");
            return;
        }

        var arguments = new List<string> { "-s", serial, "logcat" };
        if (!string.IsNullOrWhiteSpace(packagePid))
        {
            arguments.Add("--pid=" + packagePid);
        }

        // "-v time" adds a timestamp to each log line.
        arguments.AddRange(["-v", "time"]);
        await _processRunner.StreamAsync(AdbPath, arguments, onOutput, cancellationToken);
    }

    private static IReadOnlyList<AdbDevice> ParseDevices(string output)
    {
        var devices = new List<AdbDevice>();
        var lines = output.Split(["\r\n", "\n", "\r"], StringSplitOptions.RemoveEmptyEntries);

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("List of devices", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (line.StartsWith("* daemon", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var parts = line.Split(['\t', ' '], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                continue;
            }

            var serial = parts[0];
            // Any state other than the three listed, such as "recovery", maps to Unknown.
            var status = parts[1].ToLowerInvariant() switch
            {
                "device" => AdbDeviceStatus.Online,
                "offline" => AdbDeviceStatus.Offline,
                "unauthorized" => AdbDeviceStatus.Unauthorized,
                _ => AdbDeviceStatus.Unknown
            };

            var connectionType = serial.Contains(':') ? "TCP/IP" : "USB";
            devices.Add(new AdbDevice
            {
                Serial = serial,
                Name = serial,
                Status = status,
                ConnectionType = connectionType
            });
        }

        return devices;
    }

    private async Task<HashSet<string>> FindRunningPackagesAsync(
        string serial,
        IEnumerable<string> packageNames,
        CancellationToken cancellationToken)
    {
        // Materialises the sequence once, so the caller's query is not re-evaluated.
        var packages = packageNames.ToArray();
        var runningPackages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (packages.Length == 0)
        {
            return runningPackages;
        }

        // The semaphore allows at most 8 pidof commands to run against the device at once.
        using var gate = new SemaphoreSlim(8);
        var checks = packages.Select(async packageName =>
        {
            await gate.WaitAsync(cancellationToken);
            try
            {
                var pidResult = await ExecuteAsync(serial, $"shell pidof {packageName}", cancellationToken);
                // A package counts as running only when pidof succeeds and prints something. Other
                // packages return null, and those nulls are filtered after WhenAll.
                return pidResult.Success && !string.IsNullOrWhiteSpace(pidResult.StandardOutput)
                    ? packageName
                    : null;
            }
            finally
            {
                gate.Release();
            }
        });

        // WhenAll waits for every check. If any check throws, for example on cancellation, the
        // whole method throws.
        foreach (var runningPackage in await Task.WhenAll(checks))
        {
            if (runningPackage is not null)
            {
                runningPackages.Add(runningPackage);
            }
        }

        return runningPackages;
    }

    /// <summary>
    /// Strips the "package:" prefix; "package:com.example.app" becomes "com.example.app". Lines
    /// without the prefix are ignored, and the case-insensitive set removes duplicates.
    /// </summary>
    private static HashSet<string> ParsePackageNames(string output)
    {
        const string prefix = "package:";
        var packageNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var line in output.Split(["\r\n", "\n", "\r"], StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = line.Trim();
            if (!trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var packageName = trimmed[prefix.Length..].Trim();
            if (packageName.Length > 0)
            {
                packageNames.Add(packageName);
            }
        }

        return packageNames;
    }

    private static HashSet<string> ParseInstalledPackageNames(string output)
    {
        const string prefix = "package:";
        var packageNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var line in output.Split(["\r\n", "\n", "\r"], StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = line.Trim();
            if (!trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var content = trimmed[prefix.Length..].Trim();
            // Uses the last '=' because the APK path can itself contain '='. For example,
            // "/data/app/x==/base.apk=com.example.app" yields "com.example.app". Lines without '='
            // keep the whole text.
            var separatorIndex = content.LastIndexOf('=');
            if (separatorIndex >= 0)
            {
                content = content[(separatorIndex + 1)..].Trim();
            }

            if (content.Length > 0)
            {
                packageNames.Add(content);
            }
        }

        return packageNames;
    }

    private static bool IsManagedPackage(string packageName)
    {
        // Accepts names starting with a fixed prefix, or names containing "launcher" in any case,
        // so "com.android.launcher3" also qualifies.
        return packageName.StartsWith("link.zalritia.", StringComparison.OrdinalIgnoreCase) ||
               packageName.Contains("launcher", StringComparison.OrdinalIgnoreCase);
    }

    private static string GetAppDisplayName(string packageName)
    {
        // Looks up the lower-cased name in a fixed table; names not in the table fall back to the
        // package name itself.
        return packageName.ToLowerInvariant() switch
        {
            "link.zalritia.pad" => "电子班牌",
            "link.zalritia.face_display" => "信息屏",
            "link.zalritia.wx_phone" => "视频电话机",
            "link.zalritia.launcher" => "Nimbo桌面",
            "com.android.launcher3" => "安卓桌面",
            "com.android.settings" => "系统设置",
            "com.android.systemui" => "系统界面",
            _ => packageName
        };
    }

    private async Task<AdbResult> RunHostScriptLineAsync(
        string serial,
        string command,
        string workingDirectory,
        CancellationToken cancellationToken)
    {
        // ANDROID_SERIAL makes any adb run by the host command target the selected device without
        // an explicit -s.
        var environmentVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ANDROID_SERIAL"] = serial
        };

        // When AdbPath includes a directory, that directory is put in front of PATH, so a plain
        // "adb" in the script resolves to the same tool. For a bare "adb.exe" the directory is
        // empty and PATH is left unchanged.
        var adbDirectory = Path.GetDirectoryName(AdbPath);
        var currentPath = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrWhiteSpace(adbDirectory))
        {
            environmentVariables["PATH"] = string.IsNullOrWhiteSpace(currentPath)
                ? adbDirectory
                : $"{adbDirectory}{Path.PathSeparator}{currentPath}";
        }

        // "/d" skips AutoRun commands, and "/s /c" runs the rest as one command line with only its
        // outer quotes removed.
        var shellExecutable = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe";
        return await _processRunner.RunExternalAsync(
            shellExecutable,
            ["/d", "/s", "/c", command],
            workingDirectory,
            environmentVariables,
            cancellationToken);
    }

    private static bool IsAdbCommand(string line)
    {
        // Matches an optional "@" followed by adb or adb.exe, then whitespace or end of line.
        // "adbd" and "adb-tool" do not match and go to the host shell.
        return System.Text.RegularExpressions.Regex.IsMatch(
            line,
            "^(?:@\\s*)?adb(?:\\.exe)?(?:\\s|$)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    private static bool TryParseTimeout(string line, out int seconds)
    {
        seconds = 0;
        // Matches "timeout 5" and "timeout /t 5", ignoring trailing text such as "/nobreak". A
        // number too large for int fails TryParse, so that line runs in the host shell instead.
        var match = System.Text.RegularExpressions.Regex.Match(
            line,
            "^timeout\\s+(?:/t\\s+)?(?<seconds>\\d+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        return match.Success && int.TryParse(match.Groups["seconds"].Value, out seconds);
    }

    private static void AppendResult(System.Text.StringBuilder output, AdbResult result)
    {
        // Standard output comes first, then stderr with a tag; the exit code line is always
        // appended.
        if (!string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            output.AppendLine(result.StandardOutput.TrimEnd());
        }

        if (!string.IsNullOrWhiteSpace(result.ErrorOutput))
        {
            output.AppendLine($"[stderr] {result.ErrorOutput.TrimEnd()}");
        }

        output.AppendLine($"ExitCode: {result.ExitCode}");
    }

    private static IReadOnlyList<string> NormalizeCommand(string command)
    {
        var tokens = Tokenize(command);

        if (tokens.Count > 0 && tokens[0].Equals("@", StringComparison.Ordinal))
        {
            tokens.RemoveAt(0);
        }

        if (tokens.Count > 0 && tokens[0].StartsWith("@", StringComparison.Ordinal))
        {
            tokens[0] = tokens[0][1..];
        }

        if (tokens.Count > 0 &&
            (tokens[0].Equals("adb", StringComparison.OrdinalIgnoreCase) ||
             tokens[0].Equals("adb.exe", StringComparison.OrdinalIgnoreCase)))
        {
            tokens.RemoveAt(0);
        }

        if (tokens.Count >= 2 && tokens[0].Equals("-s", StringComparison.OrdinalIgnoreCase))
        {
            tokens.RemoveRange(0, 2);
        }

        return tokens;
    }

    /// <summary>
    /// Splits on whitespace outside quotes. Both quote characters are dropped, and the other kind
    /// is kept literally inside a quoted run; "echo \"it's ok\"" yields ["echo", "it's ok"]. An
    /// unclosed quote runs to the end of the command, and an empty quoted string adds no token.
    /// </summary>
    private static List<string> Tokenize(string command)
    {
        var tokens = new List<string>();
        var current = new System.Text.StringBuilder();
        var inQuotes = false;
        var quoteCharacter = '\0';

        foreach (var character in command.Trim())
        {
            if (character == '"' || character == '\'')
            {
                if (!inQuotes)
                {
                    inQuotes = true;
                    quoteCharacter = character;
                    continue;
                }

                if (quoteCharacter == character)
                {
                    inQuotes = false;
                    quoteCharacter = '\0';
                    continue;
                }
            }

            if (char.IsWhiteSpace(character) && !inQuotes)
            {
                if (current.Length > 0)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                }

                continue;
            }

            current.Append(character);
        }

        if (current.Length > 0)
        {
            tokens.Add(current.ToString());
        }

        return tokens;
    }
}
