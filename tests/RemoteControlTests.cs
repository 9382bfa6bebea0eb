/*
 * Launches remote control for an online device through a copy of the scrcpy file from stubs, then
 * checks that the started process got "-s" and the device serial as its first two arguments. It
 * then checks that a second launch while that process still runs only reports that remote control
 * is already running.
 */
using System.Diagnostics;
using System.Reflection;
using ADBDeviceManager.Models;
using ADBDeviceManager.Services;
using ADBDeviceManager.ViewModels;

namespace ADBDeviceManager.Tests;

public class RemoteControlTests
{
    [Fact]
    public async Task LaunchStartsTheMirrorForTheDeviceAndRefusesASecondWhileItRuns()
    {
        using var stub = new StubDevices();
        var settings = new AppSettings { ScrcpyPath = StubDevices.CopyStub("scrcpy", stub.Directory) };
        var viewModel = new RemoteControlViewModel(new ProcessRunner(), settings);
        var device = new AdbDevice { Serial = StubDevices.PadA, Name = "一号屏", Status = AdbDeviceStatus.Online, ConnectionType = "USB" };

        await viewModel.LaunchForDeviceAsync(device);
        // Reads the private _scrcpyProcess field by reflection, so the test can inspect the
        // arguments of the started process and end it afterwards.
        var process = (Process)typeof(RemoteControlViewModel)
            .GetField("_scrcpyProcess", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(viewModel)!;
        try
        {
            Assert.Equal($"已启动远程控制：{StubDevices.PadA}", viewModel.StatusMessage);
            Assert.Equal(["-s", StubDevices.PadA], process.StartInfo.ArgumentList.Take(2));

            await viewModel.LaunchForDeviceAsync(device);

            Assert.Equal("远程控制已在运行", viewModel.StatusMessage);
            Assert.False(process.HasExited);
        }
        finally
        {
            // Runs in finally, so the mirror process is killed even when an assertion fails,
            // before the temporary folder is deleted.
            process.Kill();
        }
    }
}
