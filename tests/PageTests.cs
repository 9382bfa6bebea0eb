/*
 * Covers the install, app, file, logcat, script and process-runner pages and services against the
 * stub adb. APKs are built as zips whose manifest entry names a package; installing one makes that
 * package show up in the device's package list. Path lists from drops and dialogs are
 * de-duplicated case-insensitively, and blank, missing and non-APK entries are dropped. Scripts
 * run per device, with host lines going through the program named by ComSpec. The runner reports a
 * missing program as a failed result, and it kills a child process when its token is cancelled.
 */
using System.Collections.ObjectModel;
using System.IO.Compression;
using ADBDeviceManager.Models;
using ADBDeviceManager.Services;
using ADBDeviceManager.ViewModels;

namespace ADBDeviceManager.Tests;

public class PageTests
{
    /// <summary>
    /// Two online stub devices used as page inputs without asking adb for the list.
    /// </summary>
    private static readonly AdbDevice PadA = new() { Serial = StubDevices.PadA, Status = AdbDeviceStatus.Online };
    private static readonly AdbDevice PadB = new() { Serial = StubDevices.PadB, Status = AdbDeviceStatus.Online };

    private static string MakeApk(string directory, string fileName, string package)
    {
        var path = Path.Combine(directory, fileName);
        // The using declarations dispose the writer before the archive, so the manifest text is
        // flushed before the zip is closed.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var writer = new StreamWriter(zip.CreateEntry("AndroidManifest.xml").Open());
        writer.Write($"<manifest package=\"{package}\" />");
        return path;
    }

    [Fact]
    public async Task InstalledApksListOnTheDeviceAndANonApkFails()
    {
        using var stub = new StubDevices();
        foreach (var (file, package) in new[] { ("one.apk", "com.test.one"), ("two.apk", "com.test.two") })
        {
            var result = await stub.Adb.InstallAsync(StubDevices.PadA, MakeApk(stub.Directory, file, package));
            Assert.True(result.Success, result.CombinedOutput);
        }

        var listed = stub.Run("-s", StubDevices.PadA, "shell", "pm", "list", "packages");
        Assert.Contains("package:com.test.one", listed);
        Assert.Contains("package:com.test.two", listed);

        var text = Path.Combine(stub.Directory, "notes.txt");
        File.WriteAllText(text, "not an apk");
        var failed = await stub.Adb.InstallAsync(StubDevices.PadA, text);
        Assert.False(failed.Success);
        // A file that is not a zip is rejected with INSTALL_PARSE_FAILED_NOT_APK.
        Assert.Contains("INSTALL_PARSE_FAILED_NOT_APK", failed.CombinedOutput);
    }

    [Fact]
    public void DroppedFilesKeepOnlyExistingApksOnce()
    {
        var directory = Directory.CreateTempSubdirectory("apk-drop-").FullName;
        try
        {
            string Touch(string name) { var path = Path.Combine(directory, name); File.WriteAllText(path, ""); return path; }
            var a = Touch("a.apk");
            // A.APK differs from a.apk only in case, so it counts as a duplicate and is dropped.
            var upper = Touch("A.APK");
            var b = Touch("b.apk");
            using var stub = new StubDevices();
            var page = new InstallViewModel(stub.Adb, []);

            // The list also holds a non-APK, a path that does not exist, a blank entry and a
            // repeat of a; only a and b survive, in first-seen order.
            page.SetApksFromDrop([a, upper, b, Touch("notes.txt"), Path.Combine(directory, "missing.apk"), " ", a]);

            Assert.Equal([a, b], page.SelectedApkPaths);
            Assert.Equal("已选择 2 个 APK", page.SelectedApkCountText);
            Assert.Equal("已选择 2 个 APK", page.StatusMessage);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public async Task ShippedFilePresetPushesAndReadsBack()
    {
        // files.json is expected next to the test binaries; its first preset supplies the remote
        // path, and only the local file is replaced.
        var configDirectory = Path.Combine(AppContext.BaseDirectory, "config");
        Assert.True(File.Exists(Path.Combine(configDirectory, "files.json")));
        var preset = new ConfigService(configDirectory).Load().Files.Files[0];
        Assert.False(string.IsNullOrWhiteSpace(preset.RemoteFile));
        using var stub = new StubDevices();
        preset.LocalFile = Path.Combine(stub.Directory, "config.json");
        File.WriteAllText(preset.LocalFile, "{\"班级\": \"三年二班\"}");

        var result = await stub.Adb.PushAsync(StubDevices.PadA, preset.LocalFile, preset.RemoteFile);

        Assert.True(result.Success, result.CombinedOutput);
        Assert.Equal("{\"班级\": \"三年二班\"}", stub.Run("-s", StubDevices.PadA, "shell", "cat", preset.RemoteFile));
    }

    [Fact]
    public async Task LogcatStreamsUntilCancelledAndAnAppWithoutProcessGetsAMessage()
    {
        using var stub = new StubDevices();
        var lines = new List<string>();
        // The 20-second timeout only guards against a stream that never yields three lines.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        // The callback locks because lines may arrive on another thread. Cancellation starts after
        // the third line and ends the stream with an OperationCanceledException or a subclass of
        // it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => stub.Adb.StreamLogcatAsync(
            StubDevices.PadA,
            "link.zalritia.launcher",
            line => { lock (lines) { lines.Add(line); if (lines.Count == 3) cancellation.Cancel(); } },
            cancellation.Token));
        // More than three lines may arrive before cancellation takes effect.
        Assert.True(lines.Count >= 3);
        Assert.All(lines, line => Assert.Contains("link.zalritia.launcher heartbeat", line));

        var messages = new List<string>();
        // Settings has no running process, so the stream ends on its own with a single explanatory
        // message.
        await stub.Adb.StreamLogcatAsync(StubDevices.PadA, "com.android.settings", messages.Add);
        Assert.Contains("没有运行中的进程", Assert.Single(messages));
    }

    [Fact]
    public async Task ScriptRunsOnTwoDevicesThroughAdbTimeoutAndHostShell()
    {
        using var stub = new StubDevices("""
            {"devices": {"R58M10000001": {"state": "device", "model": "Pad_A", "files": {"/sdcard/only-a.txt": "only on A"}},
                         "R58M10000002": {"state": "device", "model": "Pad_B"}}}
            """);
        var previous = Environment.GetEnvironmentVariable("ComSpec");
        // Host-shell script lines go through the program in ComSpec, so it is pointed at a stub
        // copy and restored in finally.
        Environment.SetEnvironmentVariable("ComSpec", StubDevices.CopyStub("cmd", stub.Directory));
        try
        {
            // The rem and # lines are skipped. The adb lines run on each device, echo sees
            // ANDROID_SERIAL set per device, and only PadA has only-a.txt.
            const string script = "rem x\n# x\nadb shell getprop ro.product.model\ntimeout 0\necho host:$ANDROID_SERIAL\nadb shell cat /sdcard/only-a.txt";
            var batch = new CommandBatchViewModel(stub.Adb, script, stub.Directory, [PadA, PadB]);

            await batch.StartExecutionCommand.ExecuteAsync(null);

            // Counts are per device: PadB fails on the missing file, giving one success and one
            // failure.
            Assert.Equal((1, 1, true), (batch.SuccessCount, batch.FailureCount, batch.HasCompleted));
            foreach (var expected in new[] { "Pad_A", "Pad_B", "host:R58M10000001", "host:R58M10000002", "only on A", "No such file or directory", "等待 0 秒完成" })
            {
                Assert.Contains(expected, batch.OutputText);
            }
            Assert.DoesNotContain("> rem x", batch.OutputText);
            Assert.DoesNotContain("> # x", batch.OutputText);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ComSpec", previous);
        }
    }

    [Fact]
    public async Task AppPageListsAppsWithStatesAndFiltersThem()
    {
        using var stub = new StubDevices();
        var page = new ApplicationManagementViewModel(stub.Adb) { CurrentDevice = PadA };

        await page.LoadAppsAsync(PadA);

        // The stub lists 8 apps, and com.example.notes is the only disabled one.
        Assert.Equal(8, page.VisibleApps.Count);
        Assert.Contains("共 8 个应用", page.AppsStatus);
        Assert.Equal(["已禁用"], page.VisibleApps.Where(app => app.PackageName == "com.example.notes").Select(app => app.StatusText));
        Assert.Equal(7, page.VisibleApps.Count(app => app.IsEnabled));
        // Search ignores case, and it matches display labels as well as package names.
        page.SearchText = "ZALRITIA";
        Assert.Equal(4, page.VisibleApps.Count);
        page.SearchText = "系统设置";
        Assert.Equal("com.android.settings", Assert.Single(page.VisibleApps).PackageName);
    }

    [Fact]
    public async Task UninstalledAppLeavesTheListAndAnUnknownPackageFails()
    {
        using var stub = new StubDevices();

        var result = await stub.Adb.UninstallAsync(StubDevices.PadA, "com.example.notes");

        Assert.True(result.Success, result.CombinedOutput);
        var apps = await stub.Adb.GetInstalledAppsAsync(StubDevices.PadA);
        // Uninstalling removes one of the 8 apps; an unknown package fails with DELETE_FAILED.
        Assert.Equal(7, apps.Count);
        Assert.DoesNotContain(apps, app => app.PackageName == "com.example.notes");
        var unknown = await stub.Adb.UninstallAsync(StubDevices.PadA, "com.example.unknown");
        Assert.False(unknown.Success);
        Assert.Contains("DELETE_FAILED", unknown.CombinedOutput);
    }

    [Fact]
    public void InstallDialogCountsEachApkOnce()
    {
        using var stub = new StubDevices();
        // The second path differs from the first only in case, and the third is blank; both are
        // ignored.
        var dialog = new InstallDeviceSelectionViewModel(
            stub.Adb,
            ["/apks/a.apk", "/APKS/A.APK", " ", "/apks/b.apk"],
            new ObservableCollection<AdbDevice> { PadA });

        Assert.Equal("安装包（2 个）", dialog.ApkCountText);
        Assert.Equal(["a.apk", "b.apk"], dialog.ApkFileNames);
        // Each device starts at 0 of the 2 distinct APKs.
        Assert.Equal("0/2 个 APK", Assert.Single(dialog.Devices).ProgressText);
    }

    [Fact]
    public async Task FailedPackageListShowsAdbMessageInAppsStatus()
    {
        using var stub = new StubDevices();
        // The serial is offline in the stub but marked Online here, so the page still tries to
        // load and adb's error reaches AppsStatus.
        var offline = new AdbDevice { Serial = StubDevices.Offline, Status = AdbDeviceStatus.Online };
        var page = new ApplicationManagementViewModel(stub.Adb) { CurrentDevice = offline };

        await page.LoadAppsAsync(offline);

        Assert.StartsWith("读取应用失败：", page.AppsStatus);
        Assert.Contains("device offline", page.AppsStatus);
        Assert.Empty(page.VisibleApps);
    }

    [Fact]
    public async Task RunnerReportsMissingProgramAndKillsCancelledProcess()
    {
        var runner = new ProcessRunner();
        // A program that cannot start gives a failed result naming it, not an exception.
        var missing = await runner.RunAsync("/nonexistent/adb-missing", ["devices"]);
        Assert.False(missing.Success);
        Assert.Contains("adb-missing", missing.CombinedOutput);

        using var stub = new StubDevices();
        // Finds any process whose /proc command line contains the stub's directory, so it needs
        // Linux; processes that vanish or deny access are skipped.
        bool Running() => Directory.GetDirectories("/proc").Any(process =>
        {
            try { return File.ReadAllText(Path.Combine(process, "cmdline")).Contains(stub.Directory); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        });
        using var cancellation = new CancellationTokenSource();
        // logcat keeps running until cancelled, which gives a long-lived child process to kill.
        var run = runner.RunAsync(stub.AdbPath, ["-s", StubDevices.PadA, "logcat", "-v", "time"], cancellation.Token);
        // Read once per try: the command line is briefly empty while env hands over to python3.
        var started = false;
        for (var i = 0; i < 100 && !(started = Running()); i++) await Task.Delay(100);
        Assert.True(started);

        cancellation.Cancel();

        // Cancelling surfaces as OperationCanceledException, and the process must be gone within
        // about five seconds of polling.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        for (var i = 0; i < 50 && Running(); i++) await Task.Delay(100);
        Assert.False(Running());
    }
}
