using ADBDeviceManager.Models;

namespace ADBDeviceManager.Services;

/// <summary>
/// The device list with saved aliases, and TCP/IP connections classified by what stands in the way.
/// </summary>
public sealed class DeviceService
{
    private readonly AdbService _adbService;
    private readonly ConfigService _configService;
    private readonly ConfigurationSnapshot _configuration;
    private readonly LanScanner _lanScanner;

    public DeviceService(AdbService adbService, ConfigService configService, ConfigurationSnapshot configuration, LanScanner lanScanner)
    {
        _adbService = adbService;
        _configService = configService;
        _configuration = configuration;
        _lanScanner = lanScanner;
    }

    /// <summary>
    /// The devices of adb, each named by its alias where one is saved.
    /// </summary>
    public async Task<IReadOnlyList<AdbDevice>> RefreshAsync(CancellationToken cancellationToken = default)
    {
        var devices = await _adbService.GetDevicesAsync(cancellationToken);
        return devices
            .Select(device => _configuration.Devices.Aliases.TryGetValue(device.Serial, out var alias)
                ? new AdbDevice
                {
                    Serial = device.Serial,
                    Name = alias,
                    Status = device.Status,
                    ConnectionType = device.ConnectionType
                }
                : device)
            .ToArray();
    }

    /// <summary>
    /// A blank alias clears the saved one. devices.json is written either way.
    /// </summary>
    public void SetAlias(string serial, string? alias)
    {
        if (string.IsNullOrWhiteSpace(alias))
        {
            _configuration.Devices.Aliases.Remove(serial);
        }
        else
        {
            _configuration.Devices.Aliases[serial] = alias.Trim();
        }

        _configService.SaveDevices(_configuration.Devices);
    }

    /// <summary>
    /// The network path is checked first, then adb connects. "connected to" and "already connected
    /// to" count as connected unless the device then lists as unauthorized.
    /// </summary>
    public async Task<TcpConnectionResult> ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken = default)
    {
        ipAddress = ipAddress.Trim();
        var (reachable, detail) = await _lanScanner.ProbeAsync(ipAddress, port, cancellationToken);
        if (!reachable)
        {
            return new TcpConnectionResult(ipAddress, port, TcpConnectionStatus.NetworkUnreachable, detail);
        }

        var result = await _adbService.ConnectAsync(ipAddress, port, cancellationToken);
        var output = result.CombinedOutput;
        if (output.Contains("authenticate", StringComparison.OrdinalIgnoreCase))
        {
            return new TcpConnectionResult(ipAddress, port, TcpConnectionStatus.AuthorizationRequired, $"{detail}；{output}");
        }

        if (!result.Success || !output.Contains("connected to", StringComparison.OrdinalIgnoreCase))
        {
            return new TcpConnectionResult(
                ipAddress,
                port,
                TcpConnectionStatus.UnableToConnect,
                output.Length == 0 ? "adb connect 没有返回任何信息" : output);
        }

        var serial = $"{ipAddress}:{port}";
        var devices = await _adbService.GetDevicesAsync(cancellationToken);
        return devices.Any(device => device.Serial.Equals(serial, StringComparison.OrdinalIgnoreCase) &&
                                     device.Status == AdbDeviceStatus.Unauthorized)
            ? new TcpConnectionResult(ipAddress, port, TcpConnectionStatus.AuthorizationRequired, $"{detail}；设备未授权，请在设备上允许 USB 调试")
            : new TcpConnectionResult(ipAddress, port, TcpConnectionStatus.Connected, $"{detail}；{output}");
    }

    /// <summary>
    /// Connects every saved serial of the form host:port at once; the results are grouped by status.
    /// </summary>
    public async Task<IReadOnlyList<TcpConnectionResult>> ConnectSavedDevicesAsync(CancellationToken cancellationToken = default)
    {
        var endpoints = _configuration.Devices.Aliases.Keys
            .Select(serial => TryParseEndpoint(serial, out var host, out var port) ? (host, port) : default)
            .Where(endpoint => endpoint.host is not null)
            .Distinct()
            .ToArray();
        var results = await Task.WhenAll(endpoints.Select(endpoint => ConnectAsync(endpoint.host, endpoint.port, cancellationToken)));
        return results.OrderBy(result => result.Status).ThenBy(result => result.Endpoint).ToArray();
    }

    /// <summary>
    /// "192.168.1.20:5555" gives the host and port; anything else, such as a USB serial, does not.
    /// </summary>
    public static bool TryParseEndpoint(string serial, out string host, out int port)
    {
        var separatorIndex = serial.LastIndexOf(':');
        host = separatorIndex > 0 ? serial[..separatorIndex].Trim() : string.Empty;
        port = 0;
        return host.Length > 0 &&
               int.TryParse(serial[(separatorIndex + 1)..], out port) &&
               port is > 0 and <= 65535;
    }
}
