namespace ADBDeviceManager.Models;

/// <summary>
/// 外部命令的执行结果。
/// </summary>
/// <param name="StandardOutput">标准输出。</param>
/// <param name="ErrorOutput">错误输出。</param>
/// <param name="ExitCode">退出码。</param>
public sealed record AdbResult(
    string StandardOutput,
    string ErrorOutput,
    int ExitCode
)
{
    public bool Success => ExitCode == 0;

    /// <summary>
    /// Both outputs trimmed, blank ones left out, joined by a line break; empty when both are
    /// blank.
    /// </summary>
    public string CombinedOutput => string.Join(
        Environment.NewLine,
        new[] { StandardOutput.Trim(), ErrorOutput.Trim() }.Where(text => text.Length > 0));
}
