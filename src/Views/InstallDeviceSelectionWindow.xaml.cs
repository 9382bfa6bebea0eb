using ADBDeviceManager.ViewModels;
using System.Windows;

namespace ADBDeviceManager.Views;

/// <summary>
/// Window for selecting target devices before installation.
/// </summary>
public partial class InstallDeviceSelectionWindow : Window
{
    private readonly InstallDeviceSelectionViewModel _viewModel;

    /// <summary>
    /// Initializes a new instance of the InstallDeviceSelectionWindow.
    /// </summary>
    /// <param name="viewModel">The view model for device selection.</param>
    public InstallDeviceSelectionWindow(InstallDeviceSelectionViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        // Detached again on Closed so the view model does not keep this window reachable.
        _viewModel.CloseRequested += ViewModel_OnCloseRequested;
        Closed += (_, _) =>
        {
            _viewModel.CloseRequested -= ViewModel_OnCloseRequested;
        };
    }

    /// <summary>
    /// Handles close request from the view model.
    /// </summary>
    private void ViewModel_OnCloseRequested(object? sender, bool result)
    {
        // The view model decides the result that ShowDialog returns to the caller.
        DialogResult = result;
        Close();
    }

    /// <summary>
    /// Prevents closing while an installation is in progress.
    /// </summary>
    private void Window_OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Any close is refused while IsInstalling is true, including one the view model requests.
        e.Cancel = _viewModel.IsInstalling;
    }
}
