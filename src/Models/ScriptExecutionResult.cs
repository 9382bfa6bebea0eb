namespace ADBDeviceManager.Models;

/// <summary>
/// 脚本执行结果。
/// </summary>
/// <param name="Success">脚本是否完全执行成功。</param>
/// <param name="Output">脚本的标准输出和错误输出。</param>
/// <param name="FailedCommandCount">失败的命令数量。</param>
public sealed record ScriptExecutionResult(
    bool Success,
    string Output,
    int FailedCommandCount
);
