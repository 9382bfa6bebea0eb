/*
 * Hosts a CommandBatchViewModel and closes when it raises CloseRequested, returning its completed
 * flag as DialogResult.
 */
using System.Windows;
using ADBDeviceManager.ViewModels;

namespace ADBDeviceManager.Views;

public partial class CommandBatchWindow : Window
{
    private readonly CommandBatchViewModel _viewModel;

    public CommandBatchWindow(CommandBatchViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        _viewModel.CloseRequested += ViewModel_OnCloseRequested;
        // Unsubscribing on Closed drops the view model's reference to this window.
        Closed += (_, _) => _viewModel.CloseRequested -= ViewModel_OnCloseRequested;
    }

    private void ViewModel_OnCloseRequested(object? sender, bool completed)
    {
        DialogResult = completed;
        Close();
    }
}
