/*
 * Exercises device handling end to end through a stub adb and real loopback sockets. Covered here
 * are aliases, TCP connect and disconnect, auto-connect of saved endpoints, managed-app states,
 * launcher config save and batch push, and the WxPhone activation check. Join writes an aliases
 * file before DeviceService loads it, and Page wraps that service in a DeviceViewModel whose
 * refresh callback a test can count. Listen and ClosedPort provide an open port and a port with
 * nothing listening on it, so connect results can be told apart. Input checks are tested to stop
 * before any adb call, refresh or busy flag.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using ADBDeviceManager.Models;
using ADBDeviceManager.Services;
using ADBDeviceManager.ViewModels;

namespace ADBDeviceManager.Tests;

public class DeviceTests
{
    /// <summary>
    /// Writes devices.json into a config folder under the stub's directory before ConfigService
    /// loads it, so DeviceService starts with these aliases. Callers pass the aliases as a JSON
    /// object literal.
    /// </summary>
    private static (ConfigService Config, DeviceService Service) Join(StubDevices stub, string aliasesJson = "{}")
    {
        var directory = Path.Combine(stub.Directory, "config");
        Directory.CreateDirectory(directory);
        // With $$ the interpolation holes are {{...}}, so the JSON braces stay literal.
        File.WriteAllText(Path.Combine(directory, "devices.json"), $$"""{"Aliases": {{aliasesJson}}}""");
        var config = new ConfigService(directory);
        return (config, new DeviceService(stub.Adb, config, config.Load(), new LanScanner()));
    }

    /// <summary>
    /// The view model gets an empty device collection and no-op callbacks. The optional refresh
    /// delegate lets a test count how often the page asks for a refresh.
    /// </summary>
    private static DeviceViewModel Page(StubDevices stub, DeviceService service, Func<Task>? refresh = null) =>
        new(stub.Adb, service, new ObservableCollection<AdbDevice>(), _ => { }, refresh ?? (() => Task.CompletedTask), _ => Task.CompletedTask);

    /// <summary>
    /// Port 0 makes the OS choose a free port; the started listener accepts TCP connections, so a
    /// connect to it finds the port open.
    /// </summary>
    private static TcpListener Listen()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    /// <summary>
    /// Takes a port that was just free and then stops listening on it, so a later connect to that
    /// port is refused.
    /// </summary>
    private static int ClosedPort()
    {
        using var listener = Listen();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static int PortOf(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    [Fact]
    public async Task AliasesNameDevicesAndSurviveReload()
    {
        using var stub = new StubDevices();
        var (config, service) = Join(stub, $$"""{"{{StubDevices.PadA}}": "一号班牌"}""");
        var listed = await service.RefreshAsync();
        Assert.Equal("一号班牌", listed.Single(d => d.Serial == StubDevices.PadA).DisplayName);
        var page = Page(stub, service);

        // PadB's padded alias should be stored trimmed. A whitespace-only alias for PadA clears
        // it, so PadA's display name falls back to the serial.
        foreach (var (serial, alias) in new[] { (StubDevices.PadB, " 二号班牌 "), (StubDevices.PadA, " ") })
        {
            (page.CurrentDevice, page.AliasText) = (listed.Single(d => d.Serial == serial), alias);
            await page.SaveAliasCommand.ExecuteAsync(null);
        }

        // A fresh ConfigService reads the same directory, so the aliases must have been written to
        // disk and not only kept in memory.
        var reloaded = new DeviceService(stub.Adb, config, new ConfigService(config.ConfigDirectory).Load(), new LanScanner());
        var devices = await reloaded.RefreshAsync();
        Assert.Equal("二号班牌", devices.Single(d => d.Serial == StubDevices.PadB).DisplayName);
        Assert.Equal(StubDevices.PadA, devices.Single(d => d.Serial == StubDevices.PadA).DisplayName);
    }

    [Fact]
    public async Task ConnectClassifiesListeningAndClosedEndpoints()
    {
        using var stub = new StubDevices();
        using var listener = Listen();
        var (_, service) = Join(stub);

        var result = await service.ConnectAsync("127.0.0.1", PortOf(listener));
        Assert.Equal(TcpConnectionStatus.Connected, result.Status);
        var device = (await service.RefreshAsync()).Single(d => d.Serial == result.Endpoint);
        Assert.True(device.IsOnline);
        Assert.Equal("TCP/IP", device.ConnectionType);

        // A connect to a port with no listener is classified as NetworkUnreachable.
        Assert.Equal(TcpConnectionStatus.NetworkUnreachable, (await service.ConnectAsync("127.0.0.1", ClosedPort())).Status);
    }

    [Fact]
    public async Task PageConnectsAndDisconnectsATcpDevice()
    {
        using var stub = new StubDevices();
        using var listener = Listen();
        var (_, service) = Join(stub);
        var refreshed = 0;
        var page = Page(stub, service, () => { refreshed++; return Task.CompletedTask; });
        (page.TcpIpAddress, page.TcpPort) = (" 127.0.0.1 ", PortOf(listener).ToString());

        await page.ConnectTcpCommand.ExecuteAsync(null);
        Assert.StartsWith($"127.0.0.1:{PortOf(listener)}：连接成功", page.StatusMessage);
        var device = (await service.RefreshAsync()).Single(d => d.ConnectionType == "TCP/IP");

        await page.DisconnectCommand.ExecuteAsync(device);

        Assert.Equal($"已断开 {device.Serial}", page.StatusMessage);
        Assert.DoesNotContain(await service.RefreshAsync(), d => d.Serial == device.Serial);

        // adb never drops a USB device.
        await page.DisconnectCommand.ExecuteAsync((await service.RefreshAsync()).Single(d => d.Serial == StubDevices.PadA));
        // A USB device is disconnected as serial:5555, which adb rejects, and the page reports
        // adb's error text.
        Assert.Equal($"断开失败：error: no such device '{StubDevices.PadA}:5555'", page.StatusMessage);
        Assert.Contains(await service.RefreshAsync(), d => d.Serial == StubDevices.PadA);
        // Three refreshes over one connect and two disconnects, so the failed disconnect also
        // triggers a refresh.
        Assert.Equal(3, refreshed);
    }

    [Fact]
    public async Task AutoConnectCoversEverySavedEndpointGroupedByStatus()
    {
        using var stub = new StubDevices();
        using var listener = Listen();
        var closed = $"127.0.0.1:{ClosedPort()}";
        var open = $"127.0.0.1:{PortOf(listener)}";
        // Saved aliases hold two endpoints and a plain USB serial. The USB serial gets no connect
        // attempt and does not appear in the results.
        var (_, service) = Join(stub, $$"""{"{{closed}}": "关", "{{StubDevices.PadA}}": "USB", "{{open}}": "开"}""");

        var results = await service.ConnectSavedDevicesAsync();

        // The results come grouped by status, with Connected before NetworkUnreachable, even
        // though the closed endpoint was saved first.
        Assert.Equal([$"{open} Connected", $"{closed} NetworkUnreachable"], results.Select(r => $"{r.Endpoint} {r.Status}"));
    }

    [Fact]
    public async Task ManagedAppsListAndFollowEnableDisableStop()
    {
        // Pad and launcher run, face_display is disabled, and settings has no state given.
        using var stub = new StubDevices("""
            {"devices": {"R58M10000001": {"state": "device", "packages": {"link.zalritia.pad": {"running": true, "pid": 11},
                "link.zalritia.launcher": {"running": true, "pid": 12}, "link.zalritia.face_display": {"enabled": false},
                "com.android.settings": {}}}}}
            """);
        var (_, service) = Join(stub);
        var page = Page(stub, service);
        page.CurrentDevice = (await service.RefreshAsync()).Single();
        var states = async () =>
        {
            await page.LoadAppsAsync(page.CurrentDevice);
            return page.Apps.Select(a => $"{a.PackageName} {a.IsEnabled} {a.IsRunning}");
        };
        // Only the link.zalritia packages are listed, ordered by name; com.android.settings is
        // left out.
        Assert.Equal(["link.zalritia.face_display False False", "link.zalritia.launcher True True", "link.zalritia.pad True True"], await states());

        Assert.True((await stub.Adb.DisableAppAsync(StubDevices.PadA, "link.zalritia.pad")).Success);
        Assert.True((await stub.Adb.StopAppAsync(StubDevices.PadA, "link.zalritia.launcher")).Success);
        Assert.True((await stub.Adb.EnableAppAsync(StubDevices.PadA, "link.zalritia.face_display")).Success);

        // Disabling pad also leaves it not running, stopping launcher clears its running flag, and
        // enabling face_display turns it on.
        Assert.Equal(["link.zalritia.face_display True False", "link.zalritia.launcher True False", "link.zalritia.pad False False"], await states());
    }

    [Fact]
    public async Task LauncherConfigSavesToTheReadOnlySystemPath()
    {
        using var stub = new StubDevices();
        // Starts from an empty config and an empty app list, so every value saved comes from the
        // "pad" shortcut.
        var viewModel = new LauncherConfigViewModel(StubDevices.PadA, new LauncherAppsConfig(), stub.Adb, []);
        bool? closed = null;
        viewModel.CloseRequested += (_, result) => closed = result;

        viewModel.ApplyShortcutCommand.Execute("pad");
        await viewModel.SaveCommand.ExecuteAsync(null);

        // Reads the pushed file back through the stub's shell cat at the launcher config's remote
        // path.
        var saved = JsonSerializer.Deserialize<LauncherAppsConfig>(stub.Run("-s", StubDevices.PadA, "shell", "cat", LauncherAppsConfig.RemotePath))!;
        Assert.Equal(["link.zalritia.pad", "com.android.settings"], saved.Apps.Select(a => a.PackageName));
        // The shortcut makes pad the main app and sets both the launch delay and the polling
        // interval to 5000 ms.
        Assert.Equal(("link.zalritia.pad", 5000, 5000), (saved.MainApp, saved.LaunchDelayTime, saved.QueryPollingTime));
        // A successful save raises CloseRequested with true.
        Assert.True(closed);
    }

    [Fact]
    public async Task BatchPushReachesOnlySelectedDevices()
    {
        using var stub = new StubDevices();
        // The offline device is filtered out here, so the dialog starts with PadA and PadB only.
        var devices = (await stub.Adb.GetDevicesAsync()).Where(d => d.IsOnline).ToArray();
        var viewModel = new LauncherBatchPushViewModel(stub.Adb, """{"mainApp":"x"}""", devices);
        // PadB is unticked, so it must receive nothing and count as neither a success nor a
        // failure.
        viewModel.Devices.Single(d => d.Serial == StubDevices.PadB).IsSelected = false;

        await viewModel.StartPushCommand.ExecuteAsync(null);

        Assert.Equal("""{"mainApp":"x"}""", stub.Run("-s", StubDevices.PadA, "shell", "cat", LauncherAppsConfig.RemotePath));
        Assert.Contains("No such file", stub.Run("-s", StubDevices.PadB, "shell", "cat", LauncherAppsConfig.RemotePath));
        Assert.Equal((1, 0), (viewModel.SuccessCount, viewModel.FailureCount));
    }

    [Fact]
    public async Task WxPhoneStatusRefreshesAndActivates()
    {
        // The WxPhone stub script is copied into a fresh temporary directory and run with python3
        // as a local HTTP-style service.
        var directory = Directory.CreateTempSubdirectory("wx-stub-").FullName;
        var startInfo = new ProcessStartInfo("python3", [StubDevices.CopyStub("wxphone-service", directory)]) { RedirectStandardOutput = true };
        using var service = Process.Start(startInfo)!;
        try
        {
            // Waits for the script's "listening" line so no request is sent before the service is
            // ready.
            Assert.StartsWith("listening", await service.StandardOutput.ReadLineAsync());
            var viewModel = new WxDeviceStatusViewModel("127.0.0.1");

            await viewModel.RefreshStatusCommand.ExecuteAsync(null);
            // Status text before and after activation: not yet activated, then activated.
            Assert.Equal("未激活", viewModel.ActivationStatusText);

            await viewModel.ActivateCommand.ExecuteAsync(null);
            Assert.Equal("已激活", viewModel.ActivationStatusText);
        }
        finally
        {
            // The process is killed and awaited before the directory is deleted, because the
            // running script lives in it.
            service.Kill();
            service.WaitForExit();
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public async Task LauncherConfigRejectsBadInputWithoutPushing()
    {
        using var stub = new StubDevices();
        // Each case makes one edit to an otherwise valid config and names the status message that
        // save must show.
        var cases = new (Action<LauncherConfigViewModel> Edit, string Message)[]
        {
            (vm => vm.MainApp = "com.other", "自启应用必须存在于应用列表中。"),
            (vm => vm.MainApp = " ", "请输入自启应用包名。"),
            (vm => vm.LaunchDelayTimeText = "-1", "启动延迟必须是大于等于 0 的毫秒数。"),
            (vm => vm.QueryPollingTimeText = "0", "检测间隔必须是大于 0 的毫秒数。"),
            (vm => { foreach (var app in vm.Apps.ToArray()) vm.RemoveAppCommand.Execute(app); }, "至少添加一个应用。")
        };

        foreach (var (edit, message) in cases)
        {
            // A fresh view model per case keeps the edits from piling up across cases.
            var viewModel = new LauncherConfigViewModel(StubDevices.PadA, new LauncherAppsConfig(), stub.Adb, []);
            viewModel.ApplyShortcutCommand.Execute("pad");
            edit(viewModel);
            await viewModel.SaveCommand.ExecuteAsync(null);
            Assert.Equal(message, viewModel.StatusMessage);
        }

        // After every rejected save the remote file still does not exist, so nothing was pushed.
        Assert.Contains("No such file", stub.Run("-s", StubDevices.PadA, "shell", "cat", LauncherAppsConfig.RemotePath));
    }

    [Fact]
    public void ActivationStatusShapes()
    {
        // The parser is a private static method, reached by reflection.
        var method = typeof(WxDeviceStatusViewModel).GetMethod("TryReadActivationStatus", BindingFlags.NonPublic | BindingFlags.Static)!;
        bool? Read(string content)
        {
            var arguments = new object?[] { content, null };
            // Index 1 holds the out value; a false return maps to null, meaning the content was
            // not understood.
            return (bool)method.Invoke(null, arguments)! ? (bool)arguments[1]! : null;
        }

        // Accepted shapes are bare boolean text (any case, padded), data as a boolean,
        // data.isActive, and a top-level active.
        Assert.Equal(new bool?[] { true, false, true, false, true },
            new[] { "True", " false ", """{"data":true}""", """{"data":{"isActive":false}}""", """{"active":true}""" }.Select(Read));
        // Empty text, non-boolean words, a non-boolean data value and unknown keys are all
        // rejected.
        Assert.All(new[] { "", "yes", """{"data":"x"}""", """{"other":true}""" }, content => Assert.Null(Read(content)));
    }

    [Fact]
    public async Task UnauthorizedEndpointNeedsAuthorization()
    {
        using var listener = Listen();
        var endpoint = $"127.0.0.1:{PortOf(listener)}";
        // No devices at all, and the listening endpoint is marked as one that fails authorization.
        using var stub = new StubDevices($$"""{"devices": {}, "unauthorized_endpoints": ["{{endpoint}}"]}""");
        var (_, service) = Join(stub);

        // First adb fails to authenticate; then it is "already connected" but lists as unauthorized.
        Assert.Equal(TcpConnectionStatus.AuthorizationRequired, (await service.ConnectAsync("127.0.0.1", PortOf(listener))).Status);
        // The second call hits the "already connected" path and must still map to
        // AuthorizationRequired.
        Assert.Equal(TcpConnectionStatus.AuthorizationRequired, (await service.ConnectAsync("127.0.0.1", PortOf(listener))).Status);
    }

    [Fact]
    public async Task PushFailureOtherThanSystemWriteIsReturnedAsIs()
    {
        using var stub = new StubDevices();

        var result = await stub.Adb.PushTextFileAsync(StubDevices.Offline, LauncherAppsConfig.RemotePath, "{}");

        Assert.False(result.Success);
        // An offline device's push error comes back unchanged as the combined output.
        Assert.Equal("adb: device offline", result.CombinedOutput);
    }

    [Fact]
    public async Task ConnectTcpRejectsBadInputWithoutRunning()
    {
        using var stub = new StubDevices();
        var (_, service) = Join(stub);
        var refreshed = 0;
        var page = Page(stub, service, () => { refreshed++; return Task.CompletedTask; });
        var connecting = false;
        // Records whether IsConnecting ever changed, to show that validation stops before any
        // connect begins.
        page.PropertyChanged += (_, e) => connecting |= e.PropertyName == nameof(page.IsConnecting);

        // The bad inputs are an empty IP, an octet over 255, a three-part address, port 0 and a
        // non-numeric port; each message must mention IP or 端口.
        foreach (var (ip, port, message) in new[]
                 {
                     ("", "5555", "IP"), ("300.1.1.1", "5555", "IP"), ("1.2.3", "5555", "IP"),
                     ("127.0.0.1", "0", "端口"), ("127.0.0.1", "abc", "端口")
                 })
        {
            // Cleared first so each Contains check sees only the current case's message.
            page.StatusMessage = string.Empty;
            (page.TcpIpAddress, page.TcpPort) = (ip, port);
            await page.ConnectTcpCommand.ExecuteAsync(null);
            Assert.Contains(message, page.StatusMessage);
        }

        // No case reached a refresh or set the busy flag.
        Assert.Equal(0, refreshed);
        Assert.False(connecting);
    }
}
