namespace ADBDeviceManager.Models;

/// <summary>
/// TCP/IP 连接测试状态。
/// </summary>
public enum TcpConnectionStatus
{
    Connected,
    NetworkUnreachable,
    AuthorizationRequired,
    UnableToConnect
}
