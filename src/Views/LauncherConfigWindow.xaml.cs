/*
 * Dialog bound to its view model, which closes it through CloseRequested; the saved flag becomes
 * the DialogResult.
 */
using ADBDeviceManager.ViewModels;
using System.Windows;

namespace ADBDeviceManager.Views;

public partial class LauncherConfigWindow : Window
{
    private readonly LauncherConfigViewModel _viewModel;

    public LauncherConfigWindow(LauncherConfigViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        _viewModel.CloseRequested += ViewModel_OnCloseRequested;
        // Detaching on Closed means the view model's event no longer references this window after
        // it closes.
        Closed += (_, _) =>
        {
            _viewModel.CloseRequested -= ViewModel_OnCloseRequested;
        };
    }

    private void ViewModel_OnCloseRequested(object? sender, bool saved)
    {
        DialogResult = saved;
        Close();
    }
}
