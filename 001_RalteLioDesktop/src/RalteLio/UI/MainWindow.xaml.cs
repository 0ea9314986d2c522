using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using WpfMessageBox = System.Windows.MessageBox;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Collections.Generic;


namespace RalteLio.Desktop
{
    public partial class MainWindow
    {
        private async Task ForgetSiteAsync(SiteProfile site, CancellationToken token)
        {
            await RunAsync(async token =>
            {
                var settings = _settings with
                {
                    Sites = _settings.Sites.Where(saved => saved.Id != site.Id).ToArray(),
                    LastSiteId = null,
                };
                await SaveSettingsAsync(settings);
                await _vault.DeleteAsync(site.Id, token);
                foreach (var key in _passwords.Keys.Where(key => key.Id == site.Id).ToArray())
                {
                    _passwords.Remove(key);
                }
                RefreshSites();
                RefreshRules();
                Log("已移除保存的站点和密码；队列仍保留入队时的目标地址。");
            });
        }

        private async Task EditCurrentRulesAsync()
        {
            if (_activeSite is null)
            {
                WpfMessageBox.Show("请先选择站点。", "过滤规则", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var layer = CurrentManualRules() ?? RuleDefinitionLayer.Empty;
            var dialog = new RulesDialog(RuleScope.SiteUpload, layer) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            await RunAsync(async _ =>
            {
                switch (dialog.Scope)
                {
                    case RuleScope.GlobalUpload:
                        await SaveSettingsAsync(_settings with { GlobalUploadRules = dialog.Layer });
                        break;
                    case RuleScope.GlobalDownload:
                        await SaveSettingsAsync(_settings with { GlobalDownloadRules = dialog.Layer });
                        break;
                    case RuleScope.SiteUpload:
                    case RuleScope.SiteDownload:
                        var updated = dialog.Scope == RuleScope.SiteUpload
                            ? _activeSite with { UploadRules = dialog.Layer }
                            : _activeSite with { DownloadRules = dialog.Layer };
                        await SaveSettingsAsync(_settings with
                        {
                            Sites = _settings.Sites.Select(site => site.Id == updated.Id ? updated : site).ToArray()
                        });
                        _activeSite = updated;
                        RefreshSites(updated.Id);
                        break;
                    case RuleScope.BatchUpload:
                        _batchUpload = dialog.Layer;
                        break;
                    case RuleScope.BatchDownload:
                        _batchDownload = dialog.Layer;
                        break;
                }
                ClearPreview();
                RefreshRules();
                Log(dialog.Scope is RuleScope.BatchUpload or RuleScope.BatchDownload
                    ? "临时规则将在下次入队后清除；已入队任务使用原规则。"
                    : "规则已保存，重启后仍有效；已入队任务使用原规则。");
            });
        }

        private async Task PreviewAsync(
            TransferDirection direction,
            IRemoteFileSystem? remote,
            SiteProfile endpoint,
            string[] names,
            TransferPolicySnapshot policy,
            CancellationToken token,
            bool showPreview = true,
            UploadSource[]? externalSources = null)
        {
            await RunAsync(async token =>
            {
                // Scanning may visit thousands of files. Progress is reported
                // at most every 200 ms, so the GUI does not update per file.
                var scanClock = Stopwatch.StartNew();
                var scanProgress = new Progress<(int Count, string Path)>(value =>
                {
                    if (!token.IsCancellationRequested && _operation is not null)
                        StatusLabel.Text = $"{UiLanguage.Text("正在扫描下载文件")} · {value.Count} · {value.Path}";
                });
                var preview = await Task.Run(async () =>
                {
                    var planner = new TransferPlanner();
                    if (direction == TransferDirection.Download)
                    {
                        return await planner.PreviewDownloadAsync(
                            remote!, endpoint.RemoteDirectory, endpoint.LocalDirectory,
                            names, policy, token, _settings.VerifyContent,
                            (count, path) =>
                            {
                                if (count != 0 && scanClock.ElapsedMilliseconds < 200) return;
                                scanClock.Restart();
                                ((IProgress<(int Count, string Path)>)scanProgress).Report((count, path));
                            },
                            includeAlreadyComplete: true);
                    }
                    var plan = new UploadPlanner().Build(externalSources ?? new[]
                    {
                        new UploadSource(endpoint.LocalDirectory, "", names),
                    }, policy, true, token);
                    return await planner.PreviewUploadAsync(remote!, plan, endpoint.RemoteDirectory, token);
                }, token);
                token.ThrowIfCancellationRequested();
                _preview = preview; _previewSite = endpoint; _previewPolicy = policy;
                if (showPreview || !preview.CanQueue) ShowPreview();
            });
        }

        private async Task AddPreviewToQueueAsync(bool startImmediately)
        {
            if (_preview is null || _previewSite is null || _previewPolicy is null)
            {
                WpfMessageBox.Show("请先预览一次传输。", "传输", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!_preview.CanQueue)
            {
                WpfMessageBox.Show("预览尚未就绪或没有任务，无法入队。", "传输",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var issues = _preview.Items.Select(item => item.Issue).Where(issue => issue is not null).Distinct().ToArray();
            if (issues.Length > 0)
            {
                WpfMessageBox.Show(string.Join(Environment.NewLine, issues), "抽样预览发现问题",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var batchGroups = _preview.Items
                .GroupBy(item => item.Direction == TransferDirection.Download ? item.LocalPath : item.RemotePath)
                .ToArray();
            // Snapshot the endpoint the user saw; later site dialogs cannot retarget it.
            var batches = batchGroups
                .Select(group => new QueueBatch(
                    Id: Guid.NewGuid(),
                    CreatedUtc: DateTimeOffset.UtcNow,
                    // Preserve this batch's target as the batch's local directory.
                    Endpoint: _previewSite with { LocalDirectory = group.Key },
                    Layer: PolicyNames.ToLayer(_previewPolicy),
                    Entries: group.Select(item => new QueueEntry(item, QueueStatus.Pending, null, null, null, 0)).ToArray()))
                .ToArray();
            await RunAsync(async _ =>
            {
                // Journal every prepared batch.
                foreach (var batch in batches)
                    await _journal.AddAsync(batch);
                var directionScope = _previewPolicy!.Direction;
                if (directionScope == TransferDirection.Upload) _batchUpload = null;
                else _batchDownload = null;
                ClearPreview();
                RefreshRules();
                RefreshQueue();
                BottomTabs.SelectedIndex = 1;
                Log($"已保存队列：{batches.Sum(batch => batch.Entries.Count)} 项。" +
                    (startImmediately ? "正在开始拖放传输。" : "点击“开始传输”执行。"));
            });
        }

        private async Task RunQueueAsync(
            System.Guid? resumeItemId,
            HashSet<System.Guid>? runSelection = null,
            System.Guid? onlyBatchId = null,
            IReadOnlySet<System.Guid>? onlyItemIds = null,
            System.Guid? retryItemId = null,
            string? summary = null)
        {
            await RunAsync(async token =>
            {
                bool QueueScope(QueueBatch batch) => resumeItemId is not null ||
                    onlyBatchId is not null || onlyItemIds is not null || IsInQueueScope(batch);
                bool BatchScope(QueueBatch batch) => !onlyBatchId.HasValue || batch.Id == onlyBatchId.Value;
                bool EntryScope(QueueEntry entry) => onlyItemIds is null || onlyItemIds.Contains(entry.Item.Id);
                var batches = _queueBatches.Where(batch => QueueScope(batch) && BatchScope(batch) &&
                    batch.Entries.Any(entry => EntryScope(entry) && PendingForRun(entry, resumeItemId, runSelection))).ToArray();
                var initiallyPending = batches.Sum(batch => batch.Entries.Count(entry => EntryScope(entry) &&
                    PendingForRun(entry, resumeItemId, runSelection)));
                if (initiallyPending == 0)
                {
                    Log("没有等待或可续传的队列项。");
                    return;
                }
                foreach (var batch in batches)
                {
                    foreach (var entry in batch.Entries.Where(entry => EntryScope(entry) &&
                                 PendingForRun(entry, resumeItemId, runSelection)))
                    {
                        ApplyQueueResult?.Invoke(batch.Id, entry.Item.Id,
                            new TransferItemReport(null, QueueStatus.Waiting, null, null,
                                entry.Checkpoint?.Offset ?? 0));
                    }
                    await WriteQueueStateAsync(batch.Id);
                }
                var completed = resumeItemId is not null ||
                    retryItemId is not null ||
                    runSelection is not null || onlyItemIds is not null ? 0
                    : batches.Sum(batch => batch.Entries.Count(entry => entry.Status == QueueStatus.Complete));
                var failed = 0;
                var cancelled = 0;
                var bytes = 0L;
                RefreshTransferProgress(initiallyPending, completed, 0);
                var executor = new TransferExecutor(_settings.RetryCount, _settings.RetryDelay);

                async Task RunningAsync(QueueBatch batch, CancellationToken backgroundToken)
                {
                    if (!backgroundToken.IsCancellationRequested)
                    {
                        await WriteQueueStateAsync(batch.Id);
                        StatusLabel.Text = batch.Endpoint.Name;
                    }
                }
                async Task SkippedAsync(QueueBatch batch, string message)
                {
                    StatusLabel.Text = message;
                    await WriteQueueStateAsync(batch.Id);
                }

                async Task FailedGroupAsync(QueueBatch batch, TransferBatchSummary result)
                {
                    failed += result.Failed;
                    bytes += result.BytesTransferred;
                    await WriteQueueStateAsync(batch.Id);
                }

                async Task FailedUploadGroupAsync(QueueBatch batch, UploadSource? source, Exception exception)
                {
                    var scope = source is null ? "" : $": {source.DisplayName}";
                    Log($"队列 {batch.Endpoint.Name}{scope}: {exception.Message}");
                    await WriteQueueStateAsync(batch.Id);
                }

                async Task FinishedAsync(bool backgroundCancelled)
                {
                    if (!backgroundCancelled)
                    {
                        Disconnect();
                        CloseProgress();
                    }
                    var message = (summary is null ? $"完成 {completed} 项" : summary) +
                        (failed == 0 ? "" : $"，失败 {failed} 项") +
                        (cancelled > 0 && failed == 0 && completed == 0
                            ? $"，{cancelled} 项被规则跳过（父目录已满足）"
                            : cancelled == 0 ? "" : $"，取消 {cancelled} 项");
                    StatusLabel.Text = message;
                    if (!backgroundCancelled) Log(message + $"，字节 {bytes}。");
                    RefreshQueue();
                }

                await RunQueueBatchesAsync(new QueueRunWork(
                    batches,
                    executor,
                    retryItemId,
                    initiallyPending,
                    EntryScope,
                    TransferExecutor.CanResume,
                    RunningAsync,
                    SkippedAsync,
                    FailedGroupAsync,
                    FailedUploadGroupAsync,
                    report =>
                    {
                        completed = report.Completed;
                        failed = report.Failed;
                        cancelled = report.Cancelled;
                        bytes = report.Bytes;
                    },
                    RefreshTransferProgress,
                    FinishedAsync), token);
            });
        }

        private async void StartTransfersClick(object sender, RoutedEventArgs e)
        {
            if (_preview is not null) await AddPreviewToQueueAsync(true);
            else await RunQueueAsync(null);
        }

        private async void ResumeButtonClick(object sender, RoutedEventArgs e)
        {
            var selected = QueueList.SelectedItem as QueueEntry;
            if (selected is { Status: QueueStatus.Cancelled or QueueStatus.Waiting } &&
                selected.Checkpoint?.IsIncompleteFor(selected.Item) == true)
            {
                await RunQueueAsync(selected.Item.Id);
                return;
            }
            if (selected is { Status: QueueStatus.Failed })
            {
                await RunQueueAsync(null, onlyBatchId: FindQueueBatch(selected.Item.Id)?.Id,
                    onlyItemIds: new HashSet<Guid> { selected.Item.Id }, retryItemId: selected.Item.Id);
                return;
            }

            var (onlyBatchId, onlyItemIds) = SelectedQueueRunScope();
            var failed = _queueBatches.Sum(batch => batch.Entries.Count(entry => QueueScopeMatch(batch, entry) &&
                entry.Status == QueueStatus.Failed));
            if (failed > 0)
            {
                var answer = WpfMessageBox.Show(
                    $"重试失败的 {failed} 项" + (onlyBatchId is null ? "？" : "（当前队列筛选）？"),
                    "重试失败项", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (answer != MessageBoxResult.Yes) return;
                await RunQueueAsync(null, onlyBatchId: onlyBatchId, onlyItemIds: onlyItemIds,
                    retryItemId: selected?.Status == QueueStatus.Failed ? selected.Item.Id : null,
                    summary: "重试失败项");
                return;
            }

            var waiting = _queueBatches.Sum(batch => batch.Entries.Count(entry => QueueScopeMatch(batch, entry) &&
                entry.Status is QueueStatus.Waiting or QueueStatus.Cancelled &&
            entry.Checkpoint?.IsIncompleteFor(entry.Item) != false));
            if (waiting == 0)
            {
                Log("没有等待、已取消或可续传的队列项。");
                return;
            }
            var run = WpfMessageBox.Show(
                $"开始/续传 {waiting} 项" + (onlyBatchId is null ? "？" : "（当前队列筛选）？"),
                "开始传输", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (run == MessageBoxResult.Yes)
                await RunQueueAsync(null, onlyBatchId: onlyBatchId, onlyItemIds: onlyItemIds);
        }

        private async Task ResumeTransfersAsync()
        {
            var scoped = _queueBatches.Any(IsInQueueScope);
            if (scoped)
            {
                var batches = _queueBatches.Where(IsInQueueScope).ToArray();
                var selected = batches.SelectMany(batch => batch.Entries.Where(entry =>
                    PendingForRun(entry, null, null))).ToArray();
                if (selected.Length == 0)
                {
                    Log("R 不会覆盖，已在当前队列范围中处理。已恢复项请用“开始传输”；失败或已完成项请用右键菜单。");
                    ((Control?)Keyboard.FocusedElement)?.Focus();
                    return;
                }
                var answer = WpfMessageBox.Show($"按此规则处理当前队列中的 {selected.Length} 项？", "继续传输",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (answer != MessageBoxResult.Yes)
                {
                    Log("已取消继续传输。");
                    ((Control?)Keyboard.FocusedElement)?.Focus();
                    return;
                }
                var selection = selected.Select(entry => entry.Item.Id).ToHashSet();
                await RunQueueAsync(null, selection);
                ((Control?)Keyboard.FocusedElement)?.Focus();
                return;
            }

            // Eligible entries can mix directions once the queue is filtered,
            // so cross-filter R is an explicit selected-item operation instead of
            // an accidental all-transfer command.
            var waiting = _queueBatches.Sum(batch => batch.Entries.Count(entry =>
                entry.Status is QueueStatus.Waiting or QueueStatus.Cancelled &&
                entry.Checkpoint?.IsIncompleteFor(entry.Item) != false));
            if (waiting == 0)
            {
                Log("R 不会覆盖；没有等待或可续传的队列项。已恢复项用“开始传输”，其它状态用右键菜单。");
            }
            else
            {
                Log("请先用队长名称筛选后再执行 R；全局 R 不会整体跳过冲突。");
            }
            ((Control?)Keyboard.FocusedElement)?.Focus();
        }
    }
}
