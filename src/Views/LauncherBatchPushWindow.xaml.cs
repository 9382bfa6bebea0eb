/*
 * Dialog that its view model closes: raising CloseRequested turns the event's flag into
 * DialogResult and closes the window, and the handler is detached after closing.
 */
using ADBDeviceManager.ViewModels;
using System.Windows;

namespace ADBDeviceManager.Views;

public partial class LauncherBatchPushWindow : Window
{
    private readonly LauncherBatchPushViewModel _viewModel;

    public LauncherBatchPushWindow(LauncherBatchPushViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        _viewModel.CloseRequested += ViewModel_OnCloseRequested;
        Closed += (_, _) =>
        {
            _viewModel.CloseRequested -= ViewModel_OnCloseRequested;
        };
    }

    private void ViewModel_OnCloseRequested(object? sender, bool completed)
    {
        // WPF accepts a DialogResult only when the window was opened with ShowDialog, and throws
        // otherwise.
        DialogResult = completed;
        Close();
    }
}
