/*
 * Runs the queue side of the main window and wires the queue grid's context menu and Delete key to
 * its actions. BeginTransferControl makes a TransferControl, resets the shared progress fields and
 * status bar, and polls progress every 250 ms. It returns a scope whose disposal undoes all of
 * that. ContinueQueueAsync waits for the journal write that continues the chosen items, and starts
 * a queue run only if the window was idle. VerifyQueueDeletionAndParentNavigationAsync drives real
 * clicks and key presses against a loopback site, reports each outcome through its callback, and
 * restores language, paths and journal in its finally block.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// The caller must dispose the returned scope to get the idle status bar back; until then the
    /// timer tick reads the shared _progress* fields that other code updates.
    /// </summary>
    private IDisposable BeginTransferControl()
    {
        var control = new TransferControl { BytesPerSecond = _rateLimit };
        _transferControl = control;
        // The queue-wide clock and progress cache are created only when a queue selection is
        // executing; plain operations leave them null.
        if (_queueExecutionSelection != null)
        {
            _queueProgressClock = Stopwatch.StartNew();
            _queueProgress = new();
            CacheQueueProgress();
        }
        // The activation scope is kept so the returned scope can dispose it after the control is
        // resumed.
        var scope = control.Activate();
        PauseQueueButton.IsEnabled = true;
        UpdatePauseAction();
        TransferProgressBar.Value = 0;
        _progressStarted = DateTime.UtcNow;
        _progressFile = "";
        _progressItemId = null;
        _progressBaseline = null;
        _visibleProgress = null;
        _progressExpectedBytes = null;
        TransferProgressBar.IsIndeterminate = false;
        // Hidden rather than Collapsed, so the bar keeps its layout space until the first progress
        // is rendered.
        TransferProgressBar.Visibility = Visibility.Hidden;
        TransferProgressLabel.Text = UiLanguage.Text("准备传输");
        TransferStatsLabel.Text = "";
        IdleStatus.Visibility = Visibility.Collapsed;
        TransferStatus.Visibility = Visibility.Visible;

        // These locals are captured by the tick closure, so each transfer scope has its own rate
        // and stall tracking.
        long previousBytes = 0;
        var clock = Stopwatch.StartNew();
        var rateMeter = new TransferRateMeter();
        // Seeding a zero sample at time zero gives the meter a baseline, so the first tick already
        // yields a rate.
        rateMeter.Sample(TimeSpan.Zero, 0);
        var lastChange = clock.Elapsed;
        var lastFile = "";
        TransferPhase? lastPhase = null;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += (_, _) =>
        {
            var progress = control.Progress;
            var now = clock.Elapsed;
            long processed = progress?.BytesProcessed ?? 0;
            // lastChange moves forward whenever bytes advance, the file or phase changes, or the
            // control is paused, so now - lastChange is how long nothing has happened. For
            // example, four ticks with unchanged bytes give a 1 second stall, and pausing keeps it
            // at zero.
            if (processed != previousBytes || lastFile != _progressFile || lastPhase != _progressPhase || control.IsPaused)
                lastChange = now;
            lastFile = _progressFile;
            lastPhase = _progressPhase;
            // The meter is fed elapsed time and the cumulative byte count, not a per-tick delta.
            var bytesPerSecond = rateMeter.Sample(now, processed);
            previousBytes = processed;
            UpdateQueueProgressClock();
            // progress can be null before the first report; processed then counts as 0 above.
            RenderTransferProgress(ObserveFileProgress(progress), bytesPerSecond, now - lastChange, control.IsPaused);
        };
        timer.Start();
        // The timer is stopped first so no tick runs against fields that the following lines
        // clear.
        return new ProgressScope(() =>
        {
            timer.Stop();
            control.Resume();
            scope.Dispose();
            _transferControl = null;
            _queueProgress = null;
            _queueProgressClock = null;
            // Direction and phase are cleared only here, not at the start, so they are expected to
            // be set by the transfer itself.
            _progressDirection = null;
            _progressPhase = null;
            _progressItemId = null;
            _progressBaseline = null;
            _visibleProgress = null;
            _progressExpectedBytes = null;
            PauseQueueButton.IsEnabled = false;
            UpdatePauseAction();
            TransferProgressBar.IsIndeterminate = false;
            TransferProgressLabel.Text = "";
            TransferStatsLabel.Text = "";
            TransferProgressBar.Value = 0;
            TransferStatus.Visibility = Visibility.Collapsed;
            IdleStatus.Visibility = Visibility.Visible;
        });
    }

    private async Task ContinueQueueAsync(IReadOnlySet<Guid> ids)
    {
        // When prioritising is not allowed the call returns without writing anything.
        if (!CanPrioritizeQueue) return;
        // Idleness is captured before the await, because another operation may start while the
        // journal write is pending.
        var startWhenIdle = _operation is null;
        var priorityWrite = ContinueQueueItemsAsync(ids);
        // Published so other code can await the same pending priority write.
        _queuePriorityWrite = priorityWrite;
        var active = await priorityWrite;
        // A run starts only if the window was idle before and after the write, is not closing, and
        // the write reported at least one active item.
        if (startWhenIdle && !_closing && _operation is null && active.Count > 0)
            await RunQueueAsync(null, null, null, active);
    }

    private async Task VerifyQueueDeletionAndParentNavigationAsync(string directory, Action<bool, string> check)
    {
        // Refuses to run unless a remote session exists and the active site is the loopback host,
        // because it creates and uploads real files.
        if (_remote is null || _activeSite?.Host != "127.0.0.1") throw new InvalidOperationException("Loopback required.");
        // Saved so the finally block can navigate back.
        var originalLocal = _localPath;
        var originalRemote = _remotePath;
        var language = UiLanguage.Language;
        var local = Path.Combine(directory, "queue-delete-up");
        var child = Path.Combine(local, "child");
        Directory.CreateDirectory(child);
        // The remote folder sits under the current remote path; "/data/" becomes
        // "/data/queue-delete-up".
        var root = originalRemote.TrimEnd('/') + "/queue-delete-up";
        await _remote.CreateDirectoryAsync(root, CancellationToken.None);
        await _remote.CreateDirectoryAsync(root + "/child", CancellationToken.None);
        var contentPath = Path.Combine(local, "keep.txt");
        await File.WriteAllTextAsync(contentPath, "Queue deletion preserves file contents 日本語");
        await _remote.UploadAsync(contentPath, root + "/keep.txt", TransferWriteMode.Overwrite, CancellationToken.None);
        // otherSite differs only by Id, so its batch belongs to another site and must survive
        // every delete below untouched.
        var site = _activeSite with { LocalDirectory = local, RemoteDirectory = root };
        var otherSite = site with { Id = Guid.NewGuid() };
        // Two pending entries plus one each of canceled, completed and failed, covering every tab
        // the queue menu acts on.
        var entries = new[]
        {
            DownloadSelection(site, "keep.txt", null),
            DownloadSelection(site, "second.txt", null),
            DownloadSelection(site, "stopped.txt", null) with { Status = QueueStatus.Canceled },
            DownloadSelection(site, "done.txt", null) with { Status = QueueStatus.Completed },
            DownloadSelection(site, "failed.txt", null) with { Status = QueueStatus.Failed }
        };
        var layer = PolicyNames.ToLayer(TransferPolicySnapshot.Create(TransferDirection.Download, new() { Conflict = ConflictPolicy.Overwrite }));
        var batch = new QueueBatch(Guid.NewGuid(), DateTimeOffset.UtcNow, site, layer, entries);
        var hidden = new QueueBatch(Guid.NewGuid(), DateTimeOffset.UtcNow, otherSite, layer, [
            DownloadSelection(otherSite, "hidden-pending.txt", null),
            DownloadSelection(otherSite, "hidden-done.txt", null) with { Status = QueueStatus.Completed },
            DownloadSelection(otherSite, "hidden-failed.txt", null) with { Status = QueueStatus.Failed }
        ]);
        await _journal.AddAsync(batch); await _journal.AddAsync(hidden);
        // The serialized snapshot lets the end of the run compare the other-site batch exactly.
        var hiddenSnapshot = System.Text.Json.JsonSerializer.Serialize(hidden);
        // Raises PreviewKeyDown with Delete on the focused grid, reaching the handler in
        // InitializeQueueMenu as a real key press would.
        void PressDelete()
        {
            QueueRows.Focus();
            QueueRows.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(QueueRows)!, Environment.TickCount, System.Windows.Input.Key.Delete) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
        }
        try
        {
            UiLanguage.Language = "zh-CN"; UiLanguage.Apply(this);
            // With no suffix, a backslash or a slash, one click on Up must land on the parent and
            // list keep.txt.
            foreach (var suffix in new[] { "", "\\", "/" })
            {
                await LoadLocalAsync(child + suffix, CancellationToken.None);
                LocalUpButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                // The click starts an asynchronous load, so the check waits for the operation to
                // complete.
                await _operationCompleted.Task;
                check(_localPath == local && LocalPathBox.Text == local && LocalFiles.Items.Cast<FileRow>().Any(row => row.Name == "keep.txt"), "parent-local-one-click-suffix-" + (suffix == "" ? "none" : suffix == "/" ? "slash" : "backslash"));
            }
            await LoadLocalAsync(child, CancellationToken.None);
            // The trailing backslash is written straight into _localPath after loading, so the
            // context-menu parent action must cope with it.
            _localPath = child + "\\"; PopulateFileMenu(LocalFiles);
            ((MenuItem)LocalFiles.ContextMenu!.Items.OfType<MenuItem>().Single(item => (string?)item.Tag == "parent")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await _fileMenuAction!;
            check(_localPath == local, "parent-local-context-menu-one-click-with-legacy-path");
            // Drive roots and UNC share roots have no parent; a folder directly under a share goes
            // up to the share itself.
            check(LocalParentPath(@"C:\") is null && LocalParentPath(@"\\synthetic-server\share\") is null && LocalParentPath(@"\\synthetic-server\share\folder\") == @"\\synthetic-server\share", "parent-drive-and-unc-roots-are-preserved-without-network-access");
            foreach (var suffix in new[] { "", "/" })
            {
                await LoadRemoteAsync(root + "/child" + suffix, CancellationToken.None);
                RemoteUpButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                await _operationCompleted.Task;
                check(_remotePath == root && RemoteFiles.Items.Cast<FileRow>().Any(row => row.Name == "keep.txt"), "parent-remote-one-click-suffix-" + (suffix == "" ? "none" : "slash"));
            }
            await LoadRemoteAsync(root + "/child/", CancellationToken.None);
            PopulateFileMenu(RemoteFiles);
            ((MenuItem)RemoteFiles.ContextMenu!.Items.OfType<MenuItem>().Single(item => (string?)item.Tag == "parent")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await _fileMenuAction!;
            check(_remotePath == root, "parent-remote-context-menu-one-click");
            ShowBottomTab(QueueTab); QueueRows.UnselectAll(); PopulateQueueMenu();
            // With nothing selected, Delete must be disabled while Delete all stays enabled, and
            // the short label and Del gesture must show.
            check(!QueueMenuItem("clear-selected").IsEnabled && QueueMenuItem("clear-all").IsEnabled && (string?)QueueMenuItem("clear-selected").Header == "删除" && QueueMenuItem("clear-selected").InputGestureText == "Del", "queue-delete-short-labels-and-empty-selection");
            PressDelete();
            await _queueMenuAction!;
            // Delete with an empty selection must leave all five entries.
            check(_journal.Document.Batches.Single(value => value.Id == batch.Id).Entries.Count == 5, "queue-delete-key-without-selection-does-nothing");
            // Selects the rows of the two pending entries only.
            foreach (var row in QueueRows.Items.Cast<QueueRow>().Where(row => entries.Take(2).Any(entry => entry.Item.Id == row.ItemId))) QueueRows.SelectedItems.Add(row);
            PressDelete();
            await _queueMenuAction!;
            // The remaining entries must be the last three, in their original order.
            check(_journal.Document.Batches.Single(value => value.Id == batch.Id).Entries.Select(entry => entry.Item.Id).SequenceEqual(entries.Skip(2).Select(entry => entry.Item.Id)), "queue-delete-del-removes-selected-records-only");
            var retainedCount = _journal.Document.Batches.SelectMany(value => value.Entries).Count();
            // An operation that waits until canceled keeps the window busy, so the queue actions
            // must be disabled.
            var active = RunOperationAsync("测试队列操作保护", token => Task.Delay(Timeout.Infinite, token));
            PopulateQueueMenu();
            check(!QueueMenuItem("clear-selected").IsEnabled && !QueueMenuItem("clear-all").IsEnabled, "queue-delete-disabled-during-active-operation");
            // Clicking the disabled item must not change the journal; nothing is awaited because
            // no action should start.
            QueueMenuItem("clear-all").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            check(_journal.Document.Batches.SelectMany(value => value.Entries).Count() == retainedCount, "queue-delete-disabled-action-cannot-mutate-running-work");
            _operation!.Cancel(); await active;
            ShowBottomTab(QueueTab); QueueRows.UnselectAll(); PopulateQueueMenu();
            QueueMenuItem("clear-all").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await _queueMenuAction!;
            // Delete all on the queue tab removes the canceled entry and leaves the completed and
            // failed ones, hence two.
            check(QueueRows.Items.Count == 0 && _journal.Document.Batches.Single(value => value.Id == batch.Id).Entries.Count == 2, "queue-delete-all-queue-preserves-completed-and-failed-tabs");
            foreach (var shownLanguage in new[] { "zh-CN", "en-US", "ja-JP" })
            {
                UiLanguage.Language = shownLanguage; UiLanguage.Apply(this); ShowBottomTab(CompletedTab); PopulateQueueMenu();
                check((string?)QueueMenuItem("clear-selected").Header == UiLanguage.Text("删除") && (string?)QueueMenuItem("clear-all").Header == UiLanguage.Text("全部删除"), "queue-delete-labels-language-" + shownLanguage);
            }
            UiLanguage.Language = "zh-CN"; UiLanguage.Apply(this);
            // On the completed and failed tabs, Select all must select every row and Delete all
            // must empty the tab.
            foreach (var tab in new[] { CompletedTab, FailedTab })
            {
                ShowBottomTab(tab); PopulateQueueMenu();
                QueueMenuItem("select-all").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                check(QueueRows.SelectedItems.Count == QueueRows.Items.Count, "queue-delete-select-all-" + tab.Name);
                QueueMenuItem("clear-all").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                await _queueMenuAction!; check(QueueRows.Items.Count == 0, "queue-delete-all-" + tab.Name);
            }
            // Reloading the journal from storage proves the deletions were persisted, not just
            // shown.
            await _journal.InitializeAsync(); RefreshQueue();
            check(!_journal.Document.Batches.Any(value => value.Id == batch.Id) && System.Text.Json.JsonSerializer.Serialize(_journal.Document.Batches.Single(value => value.Id == hidden.Id)) == hiddenSnapshot, "queue-delete-persists-and-preserves-other-site-snapshot");
            // Removing queue records must not touch the local file or the uploaded remote copy.
            check(await File.ReadAllTextAsync(contentPath) == "Queue deletion preserves file contents 日本語" && (await _remote.StatAsync(root + "/keep.txt", CancellationToken.None))?.Size == new FileInfo(contentPath).Length, "queue-delete-preserves-local-and-remote-files");
            ShowBottomTab(QueueTab); PopulateQueueMenu();
            check(!QueueMenuItem("clear-all").IsEnabled && !QueueMenuItem("clear-selected").IsEnabled, "queue-delete-empty-tab-disables-both-actions");
        }
        finally
        {
            // A still-running operation is canceled and awaited before the journal is cleaned up.
            if (_operation != null) { _operation.Cancel(); await _operationCompleted.Task; }
            // Removes whatever entries of both batches remain, by item id.
            await _journal.RemoveAsync(_journal.Document.Batches.Where(value => value.Id == batch.Id || value.Id == hidden.Id).SelectMany(value => value.Entries).Select(entry => entry.Item.Id).ToHashSet());
            UiLanguage.Language = language; UiLanguage.Apply(this);
            await LoadLocalAsync(originalLocal, CancellationToken.None); await LoadRemoteAsync(originalRemote, CancellationToken.None); ShowBottomTab(QueueTab);
        }
    }

    private void InitializeQueueMenu()
    {
        QueueRows.SelectionMode = DataGridSelectionMode.Extended;
        QueueRows.ContextMenu = new();
        // Right-clicking off a row clears the selection; right-clicking an unselected row selects
        // just that row. A row already in a multi-selection keeps the whole selection, so the menu
        // acts on all of it.
        QueueRows.PreviewMouseRightButtonDown += (_, e) =>
        {
            QueueRows.Focus();
            if ((ItemsControl.ContainerFromElement(QueueRows, e.OriginalSource as DependencyObject) as DataGridRow)?.Item is not QueueRow selected)
            {
                QueueRows.UnselectAll();
                return;
            }
            if (!QueueRows.SelectedItems.Contains(selected))
            {
                QueueRows.UnselectAll();
                QueueRows.SelectedItem = selected;
            }
        };
        // The menu is rebuilt on every opening, so item enabled states match the current tab,
        // selection and operation.
        QueueRows.ContextMenuOpening += (_, _) => PopulateQueueMenu();
        QueueRows.PreviewKeyDown += (_, e) =>
        {
            // Only plain Delete is handled; any modifier combination passes through.
            if (e.Key != Key.Delete || Keyboard.Modifiers != ModifierKeys.None) return;
            PopulateQueueMenu();
            var delete = QueueRows.ContextMenu!.Items.OfType<MenuItem>()
                .Single(item => (string?)item.Tag == "clear-selected");
            // Going through the menu item applies the same enabled rules as the menu. The key is
            // marked handled even when the item is disabled, so the grid's own Delete handling
            // never runs.
            if (delete.IsEnabled) delete.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            e.Handled = true;
        };
    }
}
