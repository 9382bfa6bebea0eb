/*
 * Wires the services and the main view model together at startup, then shows the main window bound
 * to that view model.
 */
using ADBDeviceManager.Services;
using ADBDeviceManager.ViewModels;
using System.Windows;

namespace ADBDeviceManager;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        ConfigService configService = new();
        // The loaded snapshot supplies the adb path and is shared by DeviceService and the view
        // model.
        var snapshot = configService.Load();
        ProcessRunner processRunner = new();
        AdbService adbService = new(processRunner, snapshot.Settings.AdbPath);
        DeviceService deviceService = new(adbService, configService, snapshot, new LanScanner());
        MainViewModel viewModel = new(adbService, deviceService, configService, snapshot, processRunner);

        MainWindow window = new()
        {
            DataContext = viewModel
        };

        MainWindow = window;
        window.Show();
    }
}
