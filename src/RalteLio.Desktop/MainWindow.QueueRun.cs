/*
 * Turns a comparison preview into table rows, moves an accepted preview into the persistent queue
 * journal, runs queued work and maps queue states, transfer results and decision codes to display
 * text. The preview fields `_preview`, `_previewSite` and `_previewPolicy` must all be set before
 * a preview is shown or enqueued; a successful enqueue calls `ClearPreview` and can go straight
 * into a run. During a run `_queueExecutionSelection` and `_queueRunPasswords` hold fresh
 * collections, which are reset to null only after any pending priority write finishes. A single
 * queue panel is moved between the queue, completed and failed tabs, and the selection is
 * remembered per list.
 */
using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

public partial class MainWindow : Window
{
    void ShowPreview()
    {
        // The three preview fields only make sense together, so if any is missing the table and
        // summary are left untouched.
        if (_preview is null || _previewSite is null || _previewPolicy is null) return;
        // Items and notices share one row type. Items show an action, the path, the source size
        // and a reason, and only files add the target size. An item that falls to the default
        // action reads "覆盖" when the target is present and "新建" otherwise. Error notices read
        // "需解决" and other notices "已排除". A notice shows its matched pattern when it has one and
        // its code label when it does not.
        PreviewRows.ItemsSource = _preview.Items
            .Select(item => new PreviewRow(item.Decision.Action switch
            {
                RalteLio.Core.ConflictAction.Skip => "按规则跳过",
                RalteLio.Core.ConflictAction.Ask => "执行前询问",
                RalteLio.Core.ConflictAction.MergeDirectory => "合并目录",
                _ => item.Target.Presence == RalteLio.Core.TargetPresence.Present ? "覆盖" : "新建"
            }, item.RelativePath, FormatSize(item.Source.Size),
               DecisionLabel(item.Decision.Reason) +
               (item.Source.Kind == RalteLio.Core.EntryKind.File ? " · 目标 " + FormatSize(item.Target.Metadata?.Size) : "")))
            .Concat(_preview.Notices.Select(notice => new PreviewRow(notice.IsError ? "需解决" : "已排除",
                notice.Path, "—", notice.MatchedPattern is null ? NoticeLabel(notice.Code) : "匹配 " + notice.MatchedPattern + (notice.ContentsNotScanned ? "；子目录未扫描" : "")))).ToArray();
        // Uploads write to the remote directory and downloads to the local one, so the summary
        // names where writes would land.
        var destination = _previewPolicy.Direction == RalteLio.Core.TransferDirection.Upload ? _previewSite.RemoteDirectory : _previewSite.LocalDirectory;
        PreviewSummary.Text = $"目标：{destination} · 项目 {_preview.Items.Count} · 排除/提示 {_preview.Notices.Count} · {(_preview.CanQueue ? "已比较，可加入队列" : "存在错误，暂不能入队")}";
        PreviewSummary.ToolTip = $"{_previewSite.Name} · {_previewSite.Host}\n{PreviewSummary.Text}";
        PreviewTab.Visibility = Visibility.Visible;
        BottomTabs.SelectedIndex = 0;
        Log($"预览完成：{_preview.Items.Count} 项；未写入目标。");
    }

    async void EnqueueClick(object sender, RoutedEventArgs e) => await EnqueuePreviewAsync();

    /// <summary>
    /// With `startImmediately` set, a successful enqueue chains directly into a queue run unless
    /// the window is closing.
    /// </summary>
    async Task EnqueuePreviewAsync(bool startImmediately = false)
    {
        if (_preview is null || _previewSite is null || _previewPolicy is null) return;
        if (!_preview.CanQueue) { Log("预览存在错误，无法加入队列。"); return; }
        if (_preview.Items.Count == 0) { Log("没有需要执行的项目。"); return; }
        // The direction is captured before the await, so the later reset of `_batchUpload` or
        // `_batchDownload` follows the direction of the preview being enqueued even if the preview
        // fields change meanwhile.
        var directionScope = _previewPolicy.Direction;
        try
        {
            var enqueued = await RunOperationAsync(UiLanguage.Text("加入队列"), async token =>
            {
                // The journal gets the reusable-password lookup as a callback, and a null batch
                // counts as nothing enqueued.
                var batch = await _journal.EnqueueAsync(_previewSite, _previewPolicy, _preview, ReusablePasswordAsync, token);
                return batch is not null;
            });
            // When nothing was enqueued the method returns before clearing anything, so the
            // preview stays available to retry.
            if (!enqueued) return;
            if (directionScope == RalteLio.Core.TransferDirection.Upload) _batchUpload = null;
            else _batchDownload = null;
            RefreshRules();
            ClearPreview(); RefreshQueue();
            Log("预览已加入持久队列；可关闭窗口后在队列页恢复。");
            if (startImmediately && !_closing) await RunQueueAsync();
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets its own log line; any other failure only puts its message into the
            // status label.
            Log("已取消；不会加载未经预览的任务。");
        }
        catch (Exception exception)
        {
            StatusLabel.Text = exception.Message;
        }
    }

    async void StartQueueClick(object sender, RoutedEventArgs e) => await RunQueueAsync();

    async void ResumeSelectedClick(object sender, RoutedEventArgs e)
    {
        // The selected item is resumed as a one-element id set, and only after the same check that
        // enables the resume button.
        if (QueueRows.SelectedItem is QueueRow row && CanResumeSelected())
            await ContinueQueueAsync(new HashSet<Guid> { row.ItemId });
    }

    /// <summary>
    /// True only when prioritizing is allowed, a row is selected, its item id is found in some
    /// batch of the journal document (the first match wins), and the journal reports that the entry
    /// can continue.
    /// </summary>
    bool CanResumeSelected()
        => CanPrioritizeQueue && QueueRows.SelectedItem is QueueRow row &&
           _journal.Document.Batches.SelectMany(batch => batch.Entries)
               .FirstOrDefault(entry => entry.Item.Id == row.ItemId) is { } entry &&
           QueueJournal.CanContinue(entry);

    async Task RunQueueAsync(Guid? resumeItemId = null, Guid? onlyBatchId = null, Guid? retryItemId = null, IReadOnlySet<Guid>? onlyItemIds = null)
    {
        // The selection is fixed before the operation starts. With no arguments, the run gets the
        // ids of entries waiting at that moment in the scoped batches. When a resume, batch or
        // retry id is given and no id set is passed, `onlyItemIds` stays null and the journal
        // scopes by that id.
        var runSelection = (
            resumeItemId: resumeItemId, onlyBatchId: onlyBatchId, retryItemId: retryItemId,
            // Without an explicit selection a run takes only the waiting work of the site in view.
            onlyItemIds: onlyItemIds ?? ((resumeItemId ?? onlyBatchId ?? retryItemId) is null
                ? ScopedQueueBatches().SelectMany(batch => batch.Entries).Where(QueueJournal.IsWaiting).Select(entry => entry.Item.Id).ToHashSet() : null));
        // Assigned inside the operation and read after it returns; it stays null if the run ends
        // before the journal produces a result.
        string? summary = null;
        await RunOperationAsync("执行队列", async token =>
        {
            // Diagnostic speed mode turns off content verification and the last journal flag, and
            // it skips the sleep lease.
            var diagnosticSpeed = IsDiagnosticSpeedModeEnabled();
            async Task runAsync()
            {
                // These collections are non-null only between here and the finally block, so they
                // are scoped to this one run.
                _queueExecutionSelection = [];
                _queueRunPasswords = [];
                UpdateConnectionCommands();
                try
                {
                    using var transferControl = BeginTransferControl();
                    BottomTabs.SelectedIndex = 1;
                    // Passwords are resolved through `QueuePasswordForAsync` with the run's token.
                    // Content verification needs both the setting and diagnostic mode being off.
                    var result = await _journal.RunAsync(endpoint => QueuePasswordForAsync(endpoint, token), Progress, ConnectWithCredentialsAsync, token,
                        runSelection.resumeItemId, runSelection.onlyBatchId, runSelection.retryItemId,
                        runSelection.onlyItemIds, _settings.VerifyContent && !diagnosticSpeed, !diagnosticSpeed);
                    summary = QueueRunSummary(result.Statuses, result.Elapsed);
                    var statuses = result.Statuses;
                    // An empty status list adds no log entry. Otherwise any Failed or
                    // NeedsAttention gives "错误", any other status that is not Completed or Skipped
                    // gives "提示", and all Completed or Skipped gives "成功". For example,
                    // {Completed, Canceled} logs as "提示".
                    if (statuses.Count > 0)
                        AddLogEntry(summary, statuses.Any(status => status is QueueStatus.Failed or QueueStatus.NeedsAttention)
                            ? "错误" : statuses.Any(status => status is not (QueueStatus.Completed or QueueStatus.Skipped))
                                ? "提示" : "成功");
                    Log("本轮队列执行结束。");
                    // Both panes are reloaded so the listings show what the run wrote; the remote
                    // pane is reloaded only while a connection exists.
                    await LoadLocalAsync(_localPath, token);
                    if (_remote is not null) await LoadRemoteAsync(_remotePath, token);
                }
                finally
                {
                    // A priority write started during the run is awaited before the run state is
                    // cleared and the table rebuilt.
                    await _queuePriorityWrite;
                    _queueExecutionSelection = null;
                    _queueRunPasswords = null;
                    RefreshQueue();
                }
            }
            if (diagnosticSpeed) { await runAsync(); return; }
            await using var sleepLease = _sleepInhibitor.Acquire(this, UiLanguage.Text("传输队列正在执行"));
            // A null lease is only logged, and the run still proceeds without sleep prevention.
            if (sleepLease is null) Log(UiLanguage.Text("无法阻止电脑睡眠；请保持电脑唤醒直到队列完成。"));
            await runAsync();
        });
        if (summary is not null)
        {
            // The summary replaces the status when it reads "就绪" and is appended otherwise, so
            // "已连接" becomes "已连接 · 本轮完成 · …".
            StatusLabel.Text = StatusLabel.Text == "就绪" ? summary : $"{StatusLabel.Text} · {summary}";
            StatusLabel.ToolTip = StatusLabel.Text;
        }
    }

    /// <summary>
    /// Example: {Completed, Completed, Failed} over 12.7 s gives "本轮未完成 · 成功 2 · 跳过 0 · 失败 1 · 耗时
    /// 12 秒（含目录任务）". The int cast truncates the seconds.
    /// </summary>
    static string QueueRunSummary(IReadOnlyCollection<QueueStatus> statuses, TimeSpan elapsed)
    {
        int count(QueueStatus status) => statuses.Count(value => value == status);
        var summary = $"{UiLanguage.Text(statuses.Any(status => status is not (QueueStatus.Completed or QueueStatus.Skipped)) ? "本轮未完成" : "本轮完成")} · {string.Format(UiLanguage.Text("成功 {0} · 跳过 {1} · 失败 {2}"), count(QueueStatus.Completed), count(QueueStatus.Skipped), count(QueueStatus.Failed))}";
        // These counters are appended in this fixed order, and only when nonzero.
        foreach (var item in (ReadOnlySpan<(QueueStatus Status, string Label)>)
            [
                (QueueStatus.NeedsAttention, "需核查"),
                (QueueStatus.Canceled, "已停止"),
                (QueueStatus.Pending, "等待"),
                (QueueStatus.Running, "执行中")
            ])
        {
            if (count(item.Status) > 0) summary += $" · {UiLanguage.Text(item.Label)} {count(item.Status)}";
        }
        return $"{summary} · {string.Format(UiLanguage.Text("耗时 {0} 秒（含目录任务）"), (int)elapsed.TotalSeconds)}";
    }

    /// <summary>
    /// A reusable password is tried first, and only then is the dialog shown. The dialog is told
    /// whether the endpoint matches a saved site and whether a password for it was rejected
    /// earlier. Cancelling returns null. A remembered password goes to the vault under
    /// `endpoint.Id`, and every accepted password is cached by endpoint identity.
    /// </summary>
    async Task<string?> PasswordForAsync(SiteProfile endpoint, CancellationToken token)
    {
        var password = await ReusablePasswordAsync(endpoint, token);
        if (password is not null) return password;

        var saved = _settings.Sites.Any(site => EndpointIdentity(site) == EndpointIdentity(endpoint));
        var dialog = new PasswordDialog(endpoint, saved, _rejectedPasswords.ContainsKey(EndpointIdentity(endpoint))) { Owner = this };
        if (dialog.ShowDialog() != true) return null;
        password = dialog.Password;
        if (dialog.RememberPassword)
            await _vault.SetAsync(endpoint.Id, password, token);
        _passwords[EndpointIdentity(endpoint)] = password;
        return password;
    }

    async void ClearQueueClick(object sender, RoutedEventArgs e)
        => await RunOperationAsync("清理已完成队列", _ => ClearScopedCompletedAsync());

    /// <summary>
    /// The queue list keeps the journal's ordering but moves running entries first, and the stable
    /// `OrderBy` preserves journal order within each group. The completed and failed lists follow
    /// document batch order. All lists are then filtered to the current scope.
    /// </summary>
    void RefreshQueue()
    {
        _queueTableRefreshCount++;
        CacheQueueProgress();
        // Rows are rebuilt as new objects, so the selection is captured by item id and reapplied
        // after `ItemsSource` is replaced.
        var selected = QueueRows.SelectedItems.Cast<QueueRow>().Select(row => row.ItemId).ToHashSet();
        var rows = _transferList == TransferList.Queue
            ? _journal.OrderedEntries(entry => QueueJournal.ListFor(entry.Status) == _transferList)
                .OrderBy(row => row.Entry.Status == QueueStatus.Running ? 0 : 1)
            : _journal.Document.Batches.SelectMany(batch => batch.Entries
                .Where(entry => QueueJournal.ListFor(entry.Status) == _transferList)
                .Select(entry => (batch, entry)));
        var visible = rows.Where(pair => IsInQueueScope(pair.batch)).ToArray();
        var converted = visible.Select(pair =>
        {
            var (batch, entry) = pair;
            var status = UiLanguage.Text(QueueLabel(entry.Status));
            var direction = UiLanguage.Text(entry.Item.Direction == RalteLio.Core.TransferDirection.Upload ? "上传" : "下载");
            var destination = entry.Item.Direction == RalteLio.Core.TransferDirection.Upload
                ? entry.Item.RemotePath : entry.Item.LocalPath;
            // A finished entry shows its detail or, without one, its decision label; a running
            // entry shows progress. A waiting entry shows "优先传输" when its priority is above zero,
            // and its direction otherwise.
            var result = !QueueJournal.IsWaiting(entry)
                ? entry.Status == QueueStatus.Running
                    ? TaskProgressLabel(entry.Item.Direction)
                    : entry.Detail ?? DecisionLabel(entry.Item.Decision.Reason)
                : UiLanguage.Text(entry.Priority > 0 ? "优先传输"
                    : entry.Item.Direction == RalteLio.Core.TransferDirection.Upload ? "等待上传" : "等待下载");
            return new QueueRow(batch.Id, entry.Item.Id, status, direction, batch.Endpoint.Name,
                entry.Item.RelativePath, destination, result);
        }).ToArray();
        QueueRows.ItemsSource = converted;
        foreach (var row in converted.Where(row => selected.Contains(row.ItemId))) QueueRows.SelectedItems.Add(row);
        var activeEntries = visible.Select(pair => pair.entry).ToArray();
        QueueSummary.Text = TransferListSummary(activeEntries);
        // Starting is allowed only when the window is not closing, no operation is active and the
        // scope has waiting work.
        StartQueueButton.IsEnabled = !_closing && _operation is null && HasWaitingInQueueScope();
        if (converted.Length == 0) QueueDetailsExpander.IsExpanded = false;
    }

    void QueueSelectionChanged(object sender, SelectionChangedEventArgs e)
        => RefreshQueueDetails();

    void RefreshQueueDetails()
    {
        ResumeSelectedButton.IsEnabled = CanResumeSelected();
        if (QueueRows.SelectedItem is not QueueRow row) { QueueDetails.Text = UiLanguage.Text("选择任务查看详情"); return; }
        // This assumes the row's batch and item still exist in the journal document.
        var batch = _journal.Document.Batches.First(value => value.Id == row.BatchId);
        var entry = batch.Entries.First(value => value.Item.Id == row.ItemId);
        QueueDetails.Text = $"{ProtocolLabel(batch.Endpoint.Protocol)} · {batch.Endpoint.Host} | 本地：{entry.Item.LocalPath} | 远端：{entry.Item.RemotePath}\n" +
                            $"临时文件：{entry.Checkpoint?.StagingPath ?? "无记录"} | 备份：{entry.Checkpoint?.BackupPath ?? "无记录"} | {entry.Detail}\n" +
                            $"恢复提示：{RecoveryHint(entry)}\n诊断记录：{entry.Checkpoint?.Detail ?? "尚未执行"}";
    }

    /// <summary>
    /// The checks run in order: finished, waiting, running, not continuable, and only then the
    /// resume hint. A Failed entry that `CanContinue` rejects therefore gets the manual-inspection
    /// message.
    /// </summary>
    static string RecoveryHint(QueueEntry entry)
    {
        if (entry.Status is QueueStatus.Completed or QueueStatus.Skipped)
            return "任务已结束，无需续传。";
        if (QueueJournal.IsWaiting(entry))
            return UiLanguage.Text("已加入等待队列");
        if (entry.Status == QueueStatus.Running)
            return "正在执行，可暂停或取消当前操作。";
        if (!QueueJournal.CanContinue(entry))
            return "缺少可信的提交前记录，或已进入替换阶段。请核对目标、临时文件及备份后重新预览；不要直接删除备份。";
        return UiLanguage.Text("右键继续传输；当前文件完成后执行，已有片段会先校验。");
    }

    /// <summary>
    /// Any protocol not listed here is labelled plain "FTP".
    /// </summary>
    static string ProtocolLabel(RemoteProtocol protocol) => protocol switch
    {
        RemoteProtocol.FtpsExplicit => "FTPS（显式）",
        RemoteProtocol.FtpsImplicit => "FTPS（隐式）",
        RemoteProtocol.Sftp => "SFTP",
        _ => "FTP"
    };

    /// <summary>
    /// Pending and ResumePending share one label, and any unlisted status reads "需核查".
    /// </summary>
    static string QueueLabel(QueueStatus status) => status switch
    {
        QueueStatus.Pending or QueueStatus.ResumePending => "等待",
        QueueStatus.Running => "执行中",
        QueueStatus.Completed => "完成",
        QueueStatus.Skipped => "跳过",
        QueueStatus.Canceled => "已停止",
        QueueStatus.Failed => "失败",
        _ => "需核查"
    };

    /// <summary>
    /// Codes without a notice-specific label fall through to `ReasonLabel`.
    /// </summary>
    static string NoticeLabel(string code) => code switch
    {
        "excluded-by-rule" => "匹配排除规则",
        "reparse-point" => "跳过链接或重解析点",
        "invalid-root" => "起始目录无法验证，请检查路径、链接和权限",
        "type-conflict" => "文件与目录类型冲突，请调整目标",
        "entry-incomplete" or "preview-incomplete" or "selection-incomplete" => "无法完整读取项目，请检查路径、权限或文件变化后重新预览",
        _ => ReasonLabel(code)
    };

    /// <summary>
    /// Results are classified by ordinal substring matches on the English detail, and the first
    /// match wins. A completed result whose detail is neither known string is labelled as SHA-256
    /// verified.
    /// </summary>
    static string TransferDetailLabel(TransferResult result)
    {
        if (result.Outcome == TransferOutcome.Completed) return result.Detail switch
        {
            "Directory is ready." => "目录已就绪",
            "Transferred without content verification." => UiLanguage.Text("传输完成（未校验）"),
            _ => "传输完成，SHA-256 校验通过"
        };
        // A detail containing "per-item" marks a skip chosen for that item; any other skip is
        // attributed to the batch rule.
        if (result.Outcome == TransferOutcome.Skipped)
            return result.Detail.Contains("per-item", StringComparison.Ordinal) ? "按本次选择跳过" : "按本批次规则跳过";
        if (result.Outcome == TransferOutcome.Canceled)
            return "已停止；请核对记录中的临时文件";
        var detail = result.Detail;
        if (detail.Contains("Partial content differs", StringComparison.Ordinal)) return "已传片段与源文件内容不符，拒绝续传；原文件和片段均保留，请核查后重新预览";
        if (detail.Contains("partial file cannot", StringComparison.Ordinal)) return "临时文件类型、长度或哈希无法验证，拒绝续传；请核查后重新预览";
        if (detail.Contains("Source ended during", StringComparison.Ordinal)) return "源文件在片段校验时发生变化，请重新预览";
        if (detail.Contains("staging file changed", StringComparison.Ordinal)) return "临时文件在校验时发生变化，已停止；请检查其他程序是否正在写入";
        if (detail.Contains("source changed after preview", StringComparison.Ordinal)) return "源文件已变化，请重新预览";
        if (detail.Contains("destination changed after preview", StringComparison.Ordinal)) return "目标文件已变化，请重新预览";
        if (detail.Contains("Original destination restored", StringComparison.Ordinal)) return "传输中断，原文件已恢复；临时文件保留待核查";
        if (detail.Contains("Staged SHA-256", StringComparison.Ordinal)) return "临时文件校验失败；原文件未替换";
        if (detail.Contains("existing staging or backup", StringComparison.Ordinal)) return "已有临时文件或备份，请核查后重新预览";
        if (detail.Contains("explicit overwrite or skip", StringComparison.Ordinal)) return "同名文件需要选择覆盖或跳过";
        // A failure that matches none of the known texts gets a generic message telling the user
        // to inspect the target, staging and backup.
        if (detail.Contains("Final bytes", StringComparison.Ordinal) || detail.Contains("before cleanup", StringComparison.Ordinal)) return "最终校验未通过，已保留相关文件，请核查";
        return "操作中断，请检查目标、临时文件及备份；未执行项仍在等待";
    }

    static string PhaseLabel(TransferPhase phase) => phase switch
    {
        TransferPhase.Prepared => "检查源与目标",
        TransferPhase.StageIntent => "传输临时文件",
        TransferPhase.Staged => "正在校验",
        TransferPhase.Verified => "校验通过",
        TransferPhase.BackupIntent => "准备备份原文件",
        TransferPhase.BackedUp => "原文件已备份",
        TransferPhase.PublishIntent => "准备替换目标",
        TransferPhase.Published => "目标已替换",
        TransferPhase.CleanupIntent => "清理临时记录",
        TransferPhase.Completed => "完成",
        TransferPhase.RollbackIntent => "恢复原文件",
        TransferPhase.RolledBack => "原文件已恢复",
        TransferPhase.Canceled => "已停止",
        TransferPhase.ResumeEligible => "传输中断，可选择校验并续传",
        _ => "需核查"
    };

    /// <summary>
    /// Unknown reason codes are shown unchanged.
    /// </summary>
    static string DecisionLabel(string reason) => reason switch
    {
        "target-missing" => UiLanguage.Text("将新建"),
        "same-name" => "目标已有同名文件",
        "overwrite" => "按覆盖策略处理",
        "directory-merge" => "合并目录，保留其他文件",
        "same-content-hash" => "内容 SHA-256 相同",
        "content-hash-differs" => "内容哈希不同",
        "same-size-time" => "大小与时间相同（不代表内容一致）",
        "comparison-unknown" => "比较信息不足，需选择处理方式",
        "target-unknown" => "无法确认目标状态",
        "type-conflict" => "源与目标类型不同",
        "source-newer" => "源文件较新",
        "source-not-newer" => "源文件未更新",
        "metadata-differs" => "大小或时间不同",
        "size-differs-or-newer" => "大小不同或源较新",
        "same-size-not-newer" => "大小相同且源未更新",
        "unknown-explicit-overwrite" => "信息不足，已配置覆盖",
        "unknown-explicit-skip" => "信息不足，已配置跳过",
        _ => reason
    };

    /// <summary>
    /// One `QueuePanel` is reparented between the three transfer tabs, and `_transferList` decides
    /// which entries `RefreshQueue` shows.
    /// </summary>
    void InitializeTransferTabs()
    {
        _transferPanelOwner = QueueTab;
        BottomTabs.SelectionChanged += (_, e) =>
        {
            // `SelectionChanged` is a routed event, so selection changes inside `QueueRows` bubble
            // up here. Without the `OriginalSource` check, those changes would be treated as tab
            // switches.
            if (!ReferenceEquals(e.OriginalSource, BottomTabs) || BottomTabs.SelectedItem is not TabItem owner
                || (!ReferenceEquals(owner, QueueTab) && !ReferenceEquals(owner, CompletedTab) && !ReferenceEquals(owner, FailedTab))
                || ReferenceEquals(owner, _transferPanelOwner)) return;
            // The outgoing list's selection is saved under its own key before `_transferList`
            // changes.
            _transferSelections[_transferList] = QueueRows.SelectedItems.Cast<QueueRow>().Select(row => row.ItemId).ToArray();
            _transferList = ReferenceEquals(owner, CompletedTab) ? TransferList.Completed
                : ReferenceEquals(owner, FailedTab) ? TransferList.Failed : TransferList.Queue;
            _transferPanelOwner!.Content = null;
            owner.Content = QueuePanel;
            _transferPanelOwner = owner;
            // Clearing first stops `RefreshQueue` from carrying the old list's selected ids into
            // the new list. The saved ids for the new list are restored afterwards.
            QueueRows.UnselectAll();
            RefreshQueue();
            if (_transferSelections.TryGetValue(_transferList, out var ids))
                foreach (var row in QueueRows.Items.Cast<QueueRow>().Where(row => ids.Contains(row.ItemId)))
                    QueueRows.SelectedItems.Add(row);
            UiLanguage.Apply(QueuePanel);
        };
    }

    /// <summary>
    /// In the queue list, Pending and ResumePending are summed into one waiting count.
    /// </summary>
    string TransferListSummary(QueueEntry[] entries)
    {
        int status(QueueStatus value) => entries.Count(entry => entry.Status == value);
        return _transferList switch
        {
            TransferList.Completed => entries.Length == 0 ? UiLanguage.Text("暂无完成记录") : string.Format(UiLanguage.Text("完成 {0} · 跳过 {1}"), status(QueueStatus.Completed), status(QueueStatus.Skipped)),
            TransferList.Failed => entries.Length == 0 ? UiLanguage.Text("暂无失败记录") : string.Format(UiLanguage.Text("失败 {0} · 需核查 {1}"), status(QueueStatus.Failed), status(QueueStatus.NeedsAttention)),
            _ => entries.Length == 0 ? UiLanguage.Text("队列为空")
                : string.Format(
                    UiLanguage.Text("执行中 {0} · 等待 {1} · 已停止 {2}"),
                    status(QueueStatus.Running),
                    status(QueueStatus.Pending) + status(QueueStatus.ResumePending),
                    status(QueueStatus.Canceled))
        };
    }
}
