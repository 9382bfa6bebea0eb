using ADBDeviceManager.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace ADBDeviceManager.Views;

/// <summary>
/// Interaction logic for InstallView.xaml
/// Supports drag & drop for APK files.
/// </summary>
public partial class InstallView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the InstallView.
    /// </summary>
    public InstallView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Handles the DragOver event for the APK drop area.
    /// Allows dropping when files are present.
    /// </summary>
    private void ApkDropArea_OnDragOver(object sender, DragEventArgs e)
    {
        // Check if dragged data contains file paths
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        // Marking the event handled keeps the default drag handling from replacing the chosen
        // effect.
        e.Handled = true;
    }

    /// <summary>
    /// Handles the Drop event for the APK drop area.
    /// Processes dropped files and adds APK files to the install queue.
    /// </summary>
    private void ApkDropArea_OnDrop(object sender, DragEventArgs e)
    {
        // Drops are ignored until the view is bound to an InstallViewModel.
        if (DataContext is not InstallViewModel viewModel)
        {
            return;
        }

        // Only file drops are accepted; text or other payloads are ignored.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        // Get dropped file paths
        var files = e.Data.GetData(DataFormats.FileDrop) as string[];
        // A FileDrop payload that is not a string array, or is empty, is ignored.
        if (files == null || files.Length == 0)
        {
            return;
        }

        // Process the dropped files (filters for APK and validates existence)
        viewModel.SetApksFromDrop(files);
    }
}
