using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ADBDeviceManager.Views
{
    /// <summary>
    /// Window that shows command history and lets the user reuse one command.
    /// </summary>
    public partial class CommandHistoryWindow : Window
    {
        private readonly HistoryWindowViewModel _viewModel;

        /// <summary>
        /// Creates the history window with the current commands.
        /// </summary>
        public CommandHistoryWindow(IEnumerable<string> commands)
        {
            InitializeComponent();
            _viewModel = new HistoryWindowViewModel(commands);
            DataContext = _viewModel;
            // Mirrors the view model's selection, so SelectedCommand can also be set when the
            // dialog closes without Use.
            _viewModel.PropertyChanged += ViewModel_OnPropertyChanged;
            // Detach on close so the view model's event does not keep this closed window
            // reachable.
            Closed += (_, _) => _viewModel.PropertyChanged -= ViewModel_OnPropertyChanged;
        }

        /// <summary>
        /// Stores the selected command after the dialog closes with success.
        /// </summary>
        public string? SelectedCommand { get; private set; }

        private void ViewModel_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(HistoryWindowViewModel.SelectedCommand))
            {
                SelectedCommand = _viewModel.SelectedCommand;
            }
        }

        private void UseButton_OnClick(object sender, RoutedEventArgs e)
        {
            // With no string item selected the dialog stays open and DialogResult is left unset.
            if (HistoryList.SelectedItem is not string command)
            {
                return;
            }

            SelectedCommand = command;
            // Setting DialogResult closes a dialog opened with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }

        private void HistoryList_OnMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Shares the Use path, so a double-click with nothing selected does nothing.
            UseButton_OnClick(sender, e);
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Small view model used by this history dialog.
        /// </summary>
        private sealed partial class HistoryWindowViewModel : ObservableObject
        {
            [ObservableProperty]
            private string? _selectedCommand;

            public HistoryWindowViewModel(IEnumerable<string> commands)
            {
                // The sequence is copied once; later changes to it are not shown here.
                foreach (var command in commands)
                {
                    History.Add(command);
                }
            }

            /// <summary>
            /// Commands that can be selected by the user.
            /// </summary>
            public ObservableCollection<string> History { get; } = new();

            /// <summary>
            /// Whether the history list is empty.
            /// </summary>
            public bool IsEmpty => History.Count == 0;

            /// <summary>
            /// Whether a command is selected for reuse.
            /// </summary>
            public bool HasSelection => !string.IsNullOrWhiteSpace(SelectedCommand);

            partial void OnSelectedCommandChanged(string? value)
            {
                // HasSelection is computed, so it needs its own change notice whenever
                // SelectedCommand changes.
                OnPropertyChanged(nameof(HasSelection));
            }
        }
    }
}
