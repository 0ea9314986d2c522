using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;
using WpfMessageBox = System.Windows.MessageBox;

namespace RalteLio.Desktop
{
    public partial class MainWindow
    {
        private async Task ClearAsync()
        {
            if (_operation is not null) return;
            StatusLabel.Text = "已清除预览";
            ClearPreview();
            RefreshRules();
        }

        private async Task ForgetQueueItemsAsync(IReadOnlyCollection<QueueEntry> selected)
        {
            if (selected.Count == 0) return;
            var affected = _queueBatches
                .Where(batch => batch.Entries.Any(entry => selected.Contains(entry)))
                .ToArray();
            var selectedByBatch = affected.ToDictionary(
                batch => batch.Id,
                batch => batch.Entries.Where(selected.Contains).ToArray());
            List<QueueBatch>? updated = null;
            if (affected.Length > 0)
            {
                updated = _queueBatches.ToList();
                foreach (var batch in affected)
                {
                    var removed = selectedByBatch[batch.Id];
                    var index = updated.FindIndex(saved => saved.Id == batch.Id);
                    var replacement = batch with
                    {
                        Entries = batch.Entries.Except(removed).ToArray(),
                    };
                    updated[index] = replacement;
                }
                try
                {
                    var changed = affected.Where(replacement => updated.Contains(replacement)).ToArray();
                    // Single-batch edits replace only that batch; anything else
                    // rewrites the whole queue.
                    if (changed.Length == 1 &&
                        updated.Single(batch => batch.Id == changed[0].Id) is { Entries.Count: > 0 } saved)
                        await _journal.ReplaceAsync(saved);
                    else
                        await _journal.ReplaceAllAsync(updated.Where(batch => batch.Entries.Count > 0).ToArray());
                }
                catch (Exception error)
                {
                    WpfMessageBox.Show(error.Message, "移除队列项", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                _queueBatches = updated;
            }
            foreach (var key in selected.Select(entry => entry.Item.Id).ToArray())
            {
                _transferStopAsked.Remove(key);
                _clearedTransferStatus.Remove(key);
                _advisoryTransferFingerprints.Remove(key);
            }
            ClearPreview();
            RefreshRules();
            RefreshQueue();
            Log($"已移除 {selected.Count} 个队列入口；{selected.Count} 个项目可重新开始。");
        }

        private async Task RetryQueueAsync()
        {
            if (_operation is not null) return;
            var failed = _queueBatches.Sum(batch => batch.Entries.Count(entry => entry.Status == QueueStatus.Failed));
            if (failed == 0)
            {
                if (_queueBatches.Count == 0) StatusLabel.Text = "队列为空";
                else StatusLabel.Text = "没有失败项";
                return;
            }
            var answer = WpfMessageBox.Show($"重试当前队列中的 {failed} 个失败项？", "重试失败项",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;
            await RunQueueAsync(null, summary: "重试失败项");
        }

        private async Task CompleteQueueAvailabilityAsync()
        {
            if (_isRefreshingConnections) return;
            var candidates = KnownQueueItemIds();
            if (candidates.Count == 0)
            {
                Log("当前队列没有可通过等待项或续传检查点验证的目标。");
                return;
            }
            // The verification constructs remote protocol clients and must honor app lifetime.
            await RunAsync(async token =>
            {
                isKnownRemote = CanVerifyRemoteTarget;
                if (isKnownRemote)
                {
                    try
                    {
                        await VerifyQueueRemoteDestinationsAsync(token, candidates);
                    }
                    catch (Exception error)
                    {
                        if (error is not OperationCanceledException) GarmelorTrace.Trace(error);
                        return;
                    }
                }
                var removed = new List<QueueEntry>();
                foreach (var batch in _queueBatches)
                {
                    foreach (var entry in batch.Entries)
                    {
                        if (!candidates.Contains(entry.Item.Id)) continue;
                        if (isKnownRemote && !IsKnownRemotePresent(entry))
                        {
                            Log($"保留未确认终点项，请先运行继续传输或重试：{Path.GetFileName(entry.Item.LocalPath)}");
                            continue;
                        }
                        removed.Add(entry);
                    }
                }
                if (removed.Count == 0)
                {
                    Log("没有可由队列上传检查点或续传检查点证明已存在的远端终点。");
                    return;
                }
                await ForgetQueueItemsAsync(removed);
                RefreshButtons();
            });
        }

        private async Task RemoveSelectedQueueItemsAsync()
        {
            if (_operation is not null) return;
            var selected = QueueList.SelectedItems.OfType<QueueEntry>().ToArray();
            if (selected.Length == 0) return;
            var running = selected.Count(entry => entry.Status == QueueStatus.Running);
            var runningHint = running == 0
                ? " 将会从队列中做实施后删除；再次点击开始时重新从 0 开始。"
                : " 其中的 Running 项会删除条目；等待、取消、失败和已完成将实施删除。";
            var answer = WpfMessageBox.Show(
                $"移除/清除选中的 {selected.Length} 个队列项？" +
                runningHint,
                "移除队列项", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;

            await ForgetQueueItemsAsync(selected);
            if (running > 0) Log("已删除 Running 队列条目，需要时请单独重新入队。");
        }
    }
}
