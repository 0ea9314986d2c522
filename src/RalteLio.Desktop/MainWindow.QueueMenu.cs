/*
 * Builds the transfer list's context menu and runs the queue actions behind it, such as
 * prioritizing, resuming, restoring a backup and clearing, all reading the shared queue journal
 * document. It also turns queue progress state into the status text, progress bar and
 * remaining-time estimate. Scoping helpers limit batches to the current endpoint when one is set.
 * The site star and site order methods check their input against saved settings before saving a
 * new settings record.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the whole menu from scratch on each call, so enabled states reflect the current
    /// selection, operation and list. Prioritize, start, pause and rate limit appear only on the
    /// Queue list. Resume or retry appears only when a selected entry can continue. Restore appears
    /// on every list except Completed.
    /// </summary>
    private void PopulateQueueMenu()
    {
        QueueRows.ContextMenu.Items.Clear();
        // The selection is captured here as a set, so the click handlers act on the rows selected
        // when the menu was built, not on the rows selected when the item is clicked.
        var priorityIds = QueueRows.SelectedItems.Cast<QueueRow>().Select(row => row.ItemId).ToHashSet();
        if (_transferList == TransferList.Queue)
        {
            // Enabled only when at least one selected entry needs attention or is still waiting;
            // running or finished entries alone leave it disabled.
            var priority = new MenuItem
            {
                Header = UiLanguage.Text("优先传输"),
                Tag = "prioritize",
                IsEnabled = CanPrioritizeQueue && _journal.Document.Batches.SelectMany(batch => batch.Entries).Any(entry =>
                    priorityIds.Contains(entry.Item.Id) && (entry.Status == QueueStatus.NeedsAttention || QueueJournal.IsWaiting(entry)))
            };
            priority.Click += (_, _) => OnQueuePriorityClick(priority, priorityIds);
            QueueRows.ContextMenu.Items.Add(priority);
        }
        var start = new MenuItem { Header = UiLanguage.Text("开始传输"), IsEnabled = !_closing && _operation is null && HasWaitingInQueueScope() };
        start.Click += (_, _) => OnQueueStartClick(start);
        if (_transferList == TransferList.Queue) QueueRows.ContextMenu.Items.Add(start);
        // The header flips between resume and pause according to the current transfer's paused
        // state; the item is disabled when no transfer control exists.
        var pause = new MenuItem { Header = UiLanguage.Text(_transferControl?.IsPaused == true ? "继续当前传输" : "暂停传输"), IsEnabled = !_closing && _transferControl is not null };
        pause.Click += PauseQueueClick;
        if (_transferList == TransferList.Queue) QueueRows.ContextMenu.Items.Add(pause);
        var rate = new MenuItem { Header = UiLanguage.Text("传输限速") };
        // The choices are no limit (0), 128 KiB, 512 KiB, 2 MiB and 8 MiB per second. A choice is
        // checked only when _rateLimit equals it exactly, so any other stored value leaves none
        // checked.
        foreach (var limit in new[] { 0L, 128L * 1024, 512L * 1024, 2L * 1024 * 1024, 8L * 1024 * 1024 })
        {
            var choice = new MenuItem { Header = limit == 0 ? UiLanguage.Text("不限速") : ProgressSize(limit) + "/s", IsCheckable = true, IsChecked = _rateLimit == limit };
            choice.Click += (_, _) => RateLimitClick(limit);
            rate.Items.Add(choice);
        }
        if (_transferList == TransferList.Queue) QueueRows.ContextMenu.Items.Add(rate);
        var selected = _journal.Document.Batches.SelectMany(batch => batch.Entries).Where(entry => priorityIds.Contains(entry.Item.Id) && QueueJournal.CanContinue(entry)).ToArray();
        if (selected.Length > 0)
        {
            var resume = new MenuItem
            {
                Header = UiLanguage.Text(_transferList == TransferList.Failed ? "重试" : "继续传输"),
                Tag = selected.All(entry => entry.Checkpoint is null) ? "retry" : "resume",
                IsEnabled = CanPrioritizeQueue
            };
            // The running task is kept in _queueMenuAction so other code can observe or await it.
            resume.Click += async (_, _) => { _queueMenuAction = ContinueQueueAsync(priorityIds); await _queueMenuAction; };
            QueueRows.ContextMenu.Items.Add(resume);
        }
        // The separator is added only when items precede it, so the Completed list never starts
        // with a separator.
        if (QueueRows.ContextMenu.Items.Count > 0) QueueRows.ContextMenu.Items.Add(new Separator());
        var ids = QueueRows.SelectedItems.Cast<QueueRow>().Select(row => row.ItemId).ToHashSet();
        var remove = new MenuItem
        {
            Header = UiLanguage.Text("删除"),
            Tag = "clear-selected",
            InputGestureText = "Del",
            Icon = ActionIcon("delete"),
            IsEnabled = !_closing && _operation is null && ids.Count > 0
        };
        remove.Click += (_, _) => OnQueueClearClick(ids, ids);
        var selectedEntries = ids.Count == 1
            ? _journal.Document.Batches.SelectMany(batch => batch.Entries.Select(candidate => (Batch: batch, Entry: candidate)))
                .Where(pair => pair.Entry.Item.Id == ids.Single()).ToArray()
            : [];
        var restore = new MenuItem { Header = UiLanguage.Text("恢复原文件…") };
        // Restore needs exactly one matching journal entry, and that entry must be canceled,
        // failed or needing attention with a backup that BackupRecovery can inspect.
        restore.IsEnabled = _operation is null && !_closing && selectedEntries.Length == 1 &&
            selectedEntries[0].Entry.Status is QueueStatus.Canceled or QueueStatus.Failed or QueueStatus.NeedsAttention && BackupRecovery.CanInspect(selectedEntries[0].Entry.Item, selectedEntries[0].Entry.Checkpoint);
        restore.Click += async (_, _) =>
        {
            // Setting _operation while the restore runs disables the start, delete and restore
            // items on later menu builds, since they require _operation to be null.
            _operation = new CancellationTokenSource();
            try { await RestoreBackupAsync(selectedEntries[0].Batch, selectedEntries[0].Entry, _operation.Token); }
            catch (Exception caught) { UserMessages.ShowError(HandleUnexpected(caught)); }
            finally { _operation.Dispose(); _operation = null; }
        };
        if (_transferList != TransferList.Completed) QueueRows.ContextMenu.Items.Add(restore);
        QueueRows.ContextMenu.Items.Add(remove);
        // Only entries that belong to the current list and the current endpoint scope are counted,
        // and running entries are excluded so the active transfer is never offered for deletion.
        var allIds = ScopedQueueBatches().SelectMany(batch => batch.Entries).Where(entry => QueueJournal.ListFor(entry.Status) == _transferList && entry.Status != QueueStatus.Running)
            .Select(entry => entry.Item.Id).ToHashSet();
        var removeAll = new MenuItem { Header = UiLanguage.Text("全部删除"), Tag = "clear-all", Icon = ActionIcon("delete"), IsEnabled = !_closing && _operation is null && allIds.Count > 0 };
        removeAll.Click += (_, _) => OnQueueClearClick(allIds, allIds);
        QueueRows.ContextMenu.Items.Add(removeAll);
        var selectAll = new MenuItem { Header = UiLanguage.Text("全选"), Tag = "select-all", InputGestureText = "Ctrl+A", Icon = ActionIcon("select-all"), IsEnabled = QueueRows.Items.Count > 0 };
        selectAll.Click += (_, _) => QueueRows.SelectAll();
        QueueRows.ContextMenu.Items.Add(selectAll);
    }

    /// <summary>
    /// Prioritizing is allowed when idle, or during an operation that has an execution selection (a
    /// queue run), which can take in promoted items.
    /// </summary>
    private bool CanPrioritizeQueue => !_closing && !_queuePriorityBusy && (_operation is null || _queueExecutionSelection is not null);

    private async Task PrioritizeQueueAsync(IReadOnlySet<Guid> ids)
    {
        if (!CanPrioritizeQueue) return;
        // The busy flag makes CanPrioritizeQueue false for the whole await, so a second click is
        // ignored until the journal write finishes.
        _queuePriorityBusy = true;
        try
        {
            var promoted = await _journal.PrioritizeAsync(ids);
            // Promoted ids join the running selection, so the current queue pass also picks up
            // items it did not include before.
            _queueExecutionSelection?.UnionWith(promoted);
            if (_transferList == TransferList.Queue)
            {
                // Clearing column sorting makes the grid show the journal order, where the
                // promoted entries now sit first.
                QueueRows.Items.SortDescriptions.Clear();
                foreach (var column in QueueRows.Columns) column.SortDirection = null;
            }
            RefreshQueue();
            if (_transferList == TransferList.Queue)
            {
                QueueRows.UnselectAll();
                foreach (var row in QueueRows.Items.Cast<QueueRow>().Where(row => ids.Contains(row.ItemId)))
                    QueueRows.SelectedItems.Add(row);
            }
            if (_transferList == TransferList.Queue)
            {
                var first = QueueRows.Items.Cast<QueueRow>().FirstOrDefault(row => ids.Contains(row.ItemId) && promoted.Contains(row.ItemId));
                if (first is not null) QueueRows.ScrollIntoView(first);
            }
            if (promoted.Count > 0) AddLogEntry(UiLanguage.Text("已调整优先顺序"), "信息");
        }
        catch (Exception)
        {
            AddLogEntry(UiLanguage.Text("优先顺序保存失败，请重试。"), "错误");
        }
        finally
        {
            _queuePriorityBusy = false;
        }
    }

    private void UpdateQueueProgressClock() =>
        _queueProgress?.Advance(_queueProgressClock!.Elapsed, _transferControl?.IsPaused ?? false);

    private void CacheQueueProgress()
    {
        // Does nothing unless a queue run is tracking progress with an execution selection.
        if (_queueProgress is null || _queueExecutionSelection is null) return;
        var batches = _journal.Document.Batches
            .Select(batch => (Endpoint: batch.Endpoint, Entries: batch.Entries.Where(entry => _queueExecutionSelection.Contains(entry.Item.Id)).ToArray()))
            .ToArray();
        // Counts distinct endpoints that still have unfinished selected entries. Batches with no
        // selected entries have empty arrays and are never counted.
        var endpoints = batches
            .Where(batch => batch.Entries.Any(entry => entry.Status is not (QueueStatus.Completed or QueueStatus.Skipped)))
            .Select(batch => EndpointIdentity(batch.Endpoint))
            .Distinct()
            .Count();
        _queueProgress.UpdateWork(batches.SelectMany(batch => batch.Entries), endpoints > 1);
    }

    private void RenderQueueProgress(TransferProgress? progress, double rate, bool paused, bool stalled, string fileStats)
    {
        if (_queueProgress is null) return;
        // A null progress is treated as position 0 for the current item.
        var view = _queueProgress.View(_progressItemId, progress?.Position ?? 0L, paused, stalled);
        var files = string.Format(UiLanguage.Text(view.Scanning ? "已处理 {0} · 已发现 {1} 个文件" : "已处理 {0}/{1} 个文件"), view.FinishedFiles, view.Files);
        var percent = view.Percent is { } total ? " · " + string.Format(UiLanguage.Text("总进度 {0}%"), (int)total) : "";
        var remaining = paused || stalled
            ? UiLanguage.Text("预计剩余 —")
            : view.RemainingSeconds is { } seconds
                ? string.Format(UiLanguage.Text("预计剩余约 {0}"), EtaDuration(seconds))
                : UiLanguage.Text("剩余时间待估算");
        // A negative rate is shown as 0, and a paused transfer always shows 0/s, whatever the last
        // measured rate was.
        TransferStatsLabel.Text = $"{files}{percent} · {ProgressSize((long)Math.Max(0d, paused ? 0d : rate))}/s · {remaining}";
        // With no overall percent the bar is hidden, not collapsed, so the layout does not shift.
        TransferProgressBar.Visibility = view.Percent is null ? Visibility.Hidden : Visibility.Visible;
        TransferProgressBar.Value = view.Percent ?? 0d;
        AutomationProperties.SetName(TransferProgressBar, UiLanguage.Text("队列总体进度"));
        // The current file's percent is appended only when its length is known and positive, and
        // it is clamped to 0 to 100.
        if (progress is not null && progress.Length > 0)
            TransferProgressLabel.Text += $" · {Math.Clamp(100d * progress.Position / progress.Length.Value, 0d, 100d):F0}%";
        TransferStatsLabel.ToolTip = TransferStatsLabel.Text + "\n" + UiLanguage.Text("当前文件") + ": " + fileStats + "\n" +
            string.Format(UiLanguage.Text("已跳过 {0} 个文件"), view.SkippedFiles) + "\n" +
            UiLanguage.Text(view.Scanning ? "目录尚未展开完，总文件数与剩余时间待估算。" : view.UnknownSizes ? "部分文件大小未知，进度按文件数计算。" : "进度按本轮文件大小计算；剩余时间包含文件之间的处理耗时。") + "\n" +
            UiLanguage.Text("速度为最近 3 秒平均值。");
    }

    /// <summary>
    /// Under a minute, seconds round up to a multiple of five with a floor of 1: 42 s gives 45, 0
    /// gives 1. Longer times are capped at 365 days, then round up to whole minutes: 3725 s gives
    /// 63 minutes, shown as 1 hour 3 minutes; 90000 s gives 1500 minutes, shown as 1 day 1 hour.
    /// </summary>
    private static string EtaDuration(double seconds)
    {
        if (seconds < 60d)
            return string.Format(UiLanguage.Text("{0} 秒"), Math.Max(1d, Math.Ceiling(seconds / 5d) * 5d));
        var minutes = (long)Math.Ceiling(Math.Min(seconds, 31536000d) / 60d);
        if (minutes < 60L)
            return string.Format(UiLanguage.Text("{0} 分钟"), minutes);
        if (minutes < 1440L)
            return string.Format(UiLanguage.Text("{0} 小时 {1} 分钟"), minutes / 60L, minutes % 60L);
        return string.Format(UiLanguage.Text("{0} 天 {1} 小时"), minutes / 1440L, minutes % 1440L / 60L);
    }

    /// <summary>
    /// With no endpoint filter set, every batch is in scope.
    /// </summary>
    private bool IsInQueueScope(QueueBatch batch) =>
        _queueEndpoint is not { } endpoint || EndpointIdentity(batch.Endpoint) == endpoint;

    private IEnumerable<QueueBatch> ScopedQueueBatches() => _journal.Document.Batches.Where(IsInQueueScope);

    private bool HasWaitingInQueueScope() =>
        ScopedQueueBatches().Any(batch => batch.Entries.Any(QueueJournal.IsWaiting));

    private async Task ClearScopedCompletedAsync()
    {
        // Skipped entries count as completed here. An empty set is still passed to RemoveAsync.
        var ids = ScopedQueueBatches().SelectMany(batch => batch.Entries)
            .Where(entry => entry.Status is QueueStatus.Completed or QueueStatus.Skipped)
            .Select(entry => entry.Item.Id)
            .ToHashSet();
        await _journal.RemoveAsync(ids);
        RefreshQueue();
    }

    /// <summary>
    /// Walks the logical tree depth-first, yielding each parent before its children. Children that
    /// are not DependencyObjects, such as plain strings, are skipped.
    /// </summary>
    private static IEnumerable<DependencyObject> Walk(DependencyObject root)
    {
        yield return root;
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            foreach (var descendant in Walk(child)) yield return descendant;
        }
    }

    internal async Task SetSiteStarsAsync(IReadOnlyList<Guid> ids, bool starred)
    {
        // Rejects the whole call before saving if any id is unknown, so a partial update is never
        // saved.
        var known = _settings.Sites.Select(site => site.Id).ToHashSet();
        if (ids.Any(id => !known.Contains(id))) throw new ArgumentException("Unknown site.");
        // Stars for sites that no longer exist are dropped while the set is rebuilt, and duplicate
        // ids have no effect because a hash set is used.
        var stars = _settings.StarredSiteIds.Where(known.Contains).ToHashSet();
        if (starred) stars.UnionWith(ids);
        else stars.ExceptWith(ids);
        await SaveSettingsAsync(_settings with { StarredSiteIds = stars.ToArray() });
    }

    internal async Task SaveSiteOrderAsync(IReadOnlyList<Guid> order)
    {
        var sites = _settings.Sites.ToDictionary(site => site.Id);
        // The order must be a permutation of the saved sites. The count check catches missing ids,
        // the distinct check catches repeats, and the lookup check catches ids that are not saved
        // sites.
        if (order.Count != sites.Count || order.Distinct().Count() != sites.Count || order.Any(id => !sites.ContainsKey(id)))
            throw new ArgumentException("The site order must contain every saved site exactly once.");
        // The selected site id is read before saving, so RefreshSites can select the same site
        // again once the list is rebuilt.
        var selected = (SiteSelector.SelectedItem as SiteProfile)?.Id;
        await SaveSettingsAsync(_settings with { Sites = order.Select(id => sites[id]).ToArray() });
        RefreshSites(selected);
    }

    internal AppSettings Settings => _settings;

    internal string CurrentLocalPath => _localPath;
}
