namespace ADBDeviceManager.Models;

/// <summary>
/// 设备转发端口的 TCP 连接测试结果。
/// </summary>
/// <param name="IpAddress">目标 IP 地址。</param>
/// <param name="Port">目标 TCP 端口。</param>
/// <param name="Status">连接测试状态。</param>
/// <param name="Detail">本机到设备网络连通性的详细说明。</param>
public sealed record TcpConnectionResult(
    string IpAddress,
    int Port,
    TcpConnectionStatus Status,
    string Detail
)
{
    /// <summary>
    /// 格式化后的连接地址。
    /// </summary>
    public string Endpoint => $"{IpAddress}:{Port}";

    /// <summary>
    /// 界面显示的状态文本。
    /// </summary>
    public string StatusText => Status switch
    {
        TcpConnectionStatus.Connected => "连接成功",
        TcpConnectionStatus.NetworkUnreachable => "网络不通",
        TcpConnectionStatus.AuthorizationRequired => "需要授权",
        _ => "无法连接"
    };

    /// <summary>
    /// 与连接状态对应的文本颜色。
    /// </summary>
    public string StatusColor => Status switch
    {
        TcpConnectionStatus.Connected => "#20B26B",
        TcpConnectionStatus.NetworkUnreachable => "#F59E0B",
        TcpConnectionStatus.AuthorizationRequired => "#E15B66",
        _ => "#64748B"
    };

    /// <summary>
    /// 与连接状态对应的状态标签背景色。
    /// </summary>
    public string StatusBackground => Status switch
    {
        TcpConnectionStatus.Connected => "#E9F8F0",
        TcpConnectionStatus.NetworkUnreachable => "#FFF7E6",
        TcpConnectionStatus.AuthorizationRequired => "#FFF0F1",
        _ => "#EEF2F7"
    };
}
