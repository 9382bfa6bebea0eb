/*
 * Streams logcat output for the selected app of the current device into a bounded on-screen log,
 * moving it in batches. QueueLine pushes each line from the adb stream into a concurrent queue,
 * and a 100 ms dispatcher timer drains the queue into LogLines and rebuilds LogText. A session
 * number ties each stream to its lines: every start and stop increments it, so late lines from a
 * cancelled stream are dropped and an older StartAsync leaves a newer session's state alone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using ADBDeviceManager.Models;
using ADBDeviceManager.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace ADBDeviceManager.ViewModels
{
    public partial class LogViewModel : PageViewModelBase
    {
        /// <summary>
        /// LogLines holds at most this many entries, and the oldest are removed from the front as
        /// new ones arrive.
        /// </summary>
        private const int MaxLogLines = 3000;
        /// <summary>
        /// At most this many lines move per tick, so at 100 ms a tick the view takes up to 2000
        /// lines a second and the rest wait in the queue.
        /// </summary>
        private const int MaxLinesPerFlush = 200;
        private readonly AdbService _adbService;
        /// <summary>
        /// The stream callback can fill this from another thread while the timer drains it on the
        /// dispatcher thread.
        /// </summary>
        private readonly ConcurrentQueue<string> _pendingLines = new();
        private readonly DispatcherTimer _logFlushTimer;
        private CancellationTokenSource? _logCancellation;
        /// <summary>
        /// QueueLine and the finally block of StartAsync both compare against this value.
        /// </summary>
        private int _logSession;

        public ObservableCollection<DeviceApp> Apps { get; }
        public ObservableCollection<string> LogLines { get; } = new();
        [ObservableProperty] private DeviceApp? _selectedApp;
        [ObservableProperty] private bool _isRunning;
        [ObservableProperty] private string _logText = string.Empty;

        /// <summary>
        /// Apps is shared with the caller, so the selection is kept valid by listening to that
        /// collection's changes.
        /// </summary>
        public LogViewModel(AdbService adbService, ObservableCollection<DeviceApp> apps)
        {
            _adbService = adbService;
            Apps = apps;
            Apps.CollectionChanged += AppsOnCollectionChanged;
            _logFlushTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _logFlushTimer.Tick += (_, _) => FlushPendingLines();
            SelectedApp = Apps.FirstOrDefault();
        }

        [RelayCommand]
        private async Task StartAsync()
        {
            if (IsRunning) return;
            var app = SelectedApp;
            if (app is null) { ShowError("当前设备没有可查看日志的匹配应用，请先刷新设备应用列表。"); return; }
            if (!RequireDevice(out var serial)) return;

            // StopAsync increments the session and cancels any stream still referenced, so a
            // leftover stream's lines no longer match.
            await StopAsync();
            ClearPendingLines();
            LogLines.Clear();
            LogText = string.Empty;
            var session = Interlocked.Increment(ref _logSession);
            // This source is disposed when StartAsync returns, and StopAsync catches
            // ObjectDisposedException when it cancels a source that is already disposed.
            using var cancellation = new CancellationTokenSource();
            try
            {
                _logCancellation = cancellation;
                _logFlushTimer.Start();
                IsRunning = true;
                StatusMessage = $"正在查看 {app.Name} 日志…";
                // The stream ends on its own or when the token is cancelled, and each line carries
                // this session so QueueLine can reject it once the session is superseded.
                await _adbService.StreamLogcatAsync(serial, app.PackageName, line => QueueLine(session, line), cancellation.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                // The error text goes through the same queue, so it appears after the lines
                // already received, and only while the session is current.
                QueueLine(session, "[error] " + exception.Message);
                StatusMessage = "日志读取失败：" + exception.Message;
            }
            finally
            {
                // If StopAsync or a newer start has changed the session, that caller owns the
                // timer and the flags, so nothing is reset here.
                if (session == _logSession)
                {
                    _logCancellation = null;
                    _logFlushTimer.Stop();
                    FlushPendingLines();
                    IsRunning = false;
                }
            }
        }

        [RelayCommand]
        private Task StopAsync()
        {
            Interlocked.Increment(ref _logSession);
            // Exchange hands the source to only one caller, so repeated stops cancel it once.
            var cancellation = Interlocked.Exchange(ref _logCancellation, null);
            try { cancellation?.Cancel(); }
            catch (ObjectDisposedException) { }
            _logFlushTimer.Stop();
            // This moves one batch of up to MaxLinesPerFlush lines, and any lines beyond that stay
            // in the queue.
            FlushPendingLines();
            IsRunning = false;
            return Task.CompletedTask;
        }

        public Task StopStreamingAsync() => StopAsync();

        [RelayCommand]
        private void Clear()
        {
            // Pending lines are dropped as well, otherwise the next tick would refill the cleared
            // view.
            ClearPendingLines();
            LogLines.Clear();
            LogText = string.Empty;
            StatusMessage = "日志已清空";
        }

        [RelayCommand]
        private void Copy()
        {
            if (!string.IsNullOrEmpty(LogText))
            {
                Clipboard.SetText(LogText);
                StatusMessage = "日志已复制";
            }
        }

        /// <summary>
        /// SelectedApp becomes null when Apps is empty and becomes the first app when the selected
        /// one is no longer in the list; otherwise it is kept.
        /// </summary>
        private void AppsOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (Apps.Count == 0)
            {
                SelectedApp = null;
            }
            else if (SelectedApp is null || !Apps.Contains(SelectedApp))
            {
                SelectedApp = Apps[0];
            }
        }

        private void QueueLine(int session, string line)
        {
            if (session != _logSession) return;
            _pendingLines.Enqueue(line);
            // The backlog is capped at 6000 by discarding the oldest lines, so a stream faster
            // than the flush rate cannot grow the queue without limit.
            while (_pendingLines.Count > 6000 && _pendingLines.TryDequeue(out _)) { }
        }

        private void FlushPendingLines()
        {
            var changed = false;
            for (var index = 0; index < MaxLinesPerFlush; index++)
            {
                if (!_pendingLines.TryDequeue(out var line)) break;
                if (LogLines.Count >= MaxLogLines) LogLines.RemoveAt(0);
                LogLines.Add(line);
                changed = true;
            }
            // LogText is rebuilt from all lines, joined with the platform newline, and only when
            // the batch added at least one line.
            if (changed) LogText = string.Join(Environment.NewLine, LogLines);
        }

        private void ClearPendingLines()
        {
            while (_pendingLines.TryDequeue(out _)) { }
        }
    }
}
