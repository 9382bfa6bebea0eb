using ADBDeviceManager.Models;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ADBDeviceManager.Views
{
    /// <summary>
    /// Window that previews automatic TCP connection results.
    /// </summary>
    public partial class TcpConnectionResultsWindow : Window
    {
        /// <summary>
        /// Creates a new window for a TCP batch result.
        /// </summary>
        /// <param name="results">Results grouped by status.</param>
        public TcpConnectionResultsWindow(IEnumerable<TcpConnectionResult> results)
        {
            InitializeComponent();
            // Copied once so Results and Summary describe the same snapshot and the sequence is
            // enumerated only once.
            Results = results.ToArray();
            Summary = BuildSummary(Results);
            // Binds to itself; both properties are set before this and never change, so no change
            // notices are needed.
            DataContext = this;
        }

        /// <summary>
        /// Gets results bound to the DataGrid.
        /// </summary>
        public IReadOnlyList<TcpConnectionResult> Results { get; }

        /// <summary>
        /// Gets the batch summary text.
        /// </summary>
        public string Summary { get; }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private static string BuildSummary(IReadOnlyList<TcpConnectionResult> results)
        {
            var connected = results.Count(result => result.Status == TcpConnectionStatus.Connected);
            var unreachable = results.Count(result => result.Status == TcpConnectionStatus.NetworkUnreachable);
            var authorization = results.Count(result => result.Status == TcpConnectionStatus.AuthorizationRequired);
            var failed = results.Count(result => result.Status == TcpConnectionStatus.UnableToConnect);

            // Statuses outside these four count only toward the total. Example: 3 Connected and 2
            // UnableToConnect give total 5, then 3, 0, 0, 2.
            return $"共 {results.Count} 个 IP：连接成功 {connected}，网络不通 {unreachable}，需要授权 {authorization}，无法连接 {failed}";
        }
    }
}
