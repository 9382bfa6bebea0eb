/*
 * Checks the adb service against a stub whose devices are described in JSON. The device list must
 * map each reported state to a status and an online flag, and mark host:port serials as TCP/IP. A
 * command must run on the serial given to ExecuteAsync, even when the command text names another
 * serial.
 */
using ADBDeviceManager.Models;
using ADBDeviceManager.Services;

namespace ADBDeviceManager.Tests;

public class AdbServiceTests
{
    [Fact]
    public async Task DeviceListCarriesEachStateAndConnectionType()
    {
        // Four devices: one in each of the states device, offline and unauthorized, plus one whose
        // serial is a host:port endpoint.
        using var stub = new StubDevices("""
            {"devices": {"R58M10000001": {"state": "device"}, "0123456789ABCDEF": {"state": "offline"},
                         "HT7A1B2C3D": {"state": "unauthorized"}, "127.0.0.1:5555": {"state": "device"}}}
            """);

        var devices = await stub.Adb.GetDevicesAsync();

        // The order follows the JSON, and only the serial with a port is reported as TCP/IP.
        Assert.Equal(
            ["R58M10000001 Online USB", "0123456789ABCDEF Offline USB", "HT7A1B2C3D Unauthorized USB", "127.0.0.1:5555 Online TCP/IP"],
            devices.Select(device => $"{device.Serial} {device.Status} {device.ConnectionType}"));
        // Only the "device" state counts as online; offline and unauthorized do not.
        Assert.Equal([true, false, false, true], devices.Select(device => device.IsOnline));
    }

    [Fact]
    public async Task ExecuteRunsOnTheGivenSerialWithQuotedTextAsOneArgument()
    {
        using var stub = new StubDevices();

        // The -s inside the command is dropped, so the unknown serial is never asked for.
        var result = await stub.Adb.ExecuteAsync(StubDevices.PadA, "@adb -s NO_SUCH_SERIAL shell echo \"a  b\" 'c'");

        Assert.True(result.Success, result.CombinedOutput);
        Assert.Equal("a b c", result.StandardOutput.Trim());
    }
}
