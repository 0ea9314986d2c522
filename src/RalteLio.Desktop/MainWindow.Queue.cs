using System.Windows;
using RalteLio.Core;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

public partial class MainWindow
{
    private readonly SleepInhibitor _sleepInhibitor = new();

    /// <summary>Shows a queue run in the window: its live selection, pause and priority waits, same-name questions, per-file progress and results.</summary>
    private Task<ConflictAction?> Progress(QueueRunStep step) => Dispatcher.InvokeAsync<Task<ConflictAction?>>(async () =>
    {
        var batch = step.Batch!;
        var queued = step.Entry!;
        switch (step.Stage)
        {
            case QueueRunStage.Started:
                _queueExecutionSelection = step.Selection;
                CacheQueueProgress();
                RefreshQueue();
                break;
            case QueueRunStage.Waiting:
                // The Waiting stage blocks while paused and then until any pending priority write
                // has finished. The run therefore continues with the reordered queue.
                await _transferControl!.WaitAsync(_operation?.Token ?? CancellationToken.None);
                await _queuePriorityWrite;
                break;
            case QueueRunStage.Conflict:
                ConflictAction? approval;
                var conflictDecisions = step.BatchApprovals;
                var conflict = new ConflictDialog(queued.Item) { Owner = this };
                // Dismissing the dialog cancels the whole operation and answers with no action.
                if (conflict.ShowDialog() != true) { _operation?.Cancel(); return null; }
                approval = conflict.Action;
                // With "apply to batch", the action is recorded under this batch's id in the
                // step's batch approvals.
                if (conflict.ApplyToBatch && approval is { } action)
                {
                    conflictDecisions[batch.Id] = action;
                }
                return approval;
            case QueueRunStage.Planning:
                StatusLabel.Text = UiLanguage.Text("正在下载") + " · " + queued.Item.RelativePath;
                BeginFileProgress(queued.Item, TransferPhase.Prepared);
                break;
            case QueueRunStage.Running:
                RefreshQueue();
                BeginFileProgress(queued.Item);
                _queueProgress?.BeginItem(queued.Item.Id, step.Resumed);
                break;
            case QueueRunStage.Checkpoint:
                _queueCheckpointCount++;
                BeginFileProgress(queued.Item, queued.Checkpoint?.Phase);
                if (queued.Checkpoint is { } checkpoint) _queueProgress?.ObservePhase(checkpoint.Phase);
                break;
            case QueueRunStage.Finished when step.Result is { } result:
                await _journal.UpdateAsync(batch.Id, queued.Item.Id, entry => entry with
                {
                    Detail = TransferDetailLabel(result)
                });
                UpdateQueueProgressClock();
                _queueProgress?.FinishItem(queued.Item,
                    result.Outcome is TransferOutcome.Completed ? QueueStatus.Completed : QueueStatus.Failed,
                    step.Resumed);
                // Only a completed file gets the "已完成" wording. The priority fixture matches
                // exactly that text.
                var fileDone = result.Outcome == TransferOutcome.Completed && queued.Item.Source.Kind == EntryKind.File;
                Log($"{UiLanguage.Text(queued.Item.Direction == TransferDirection.Upload ? fileDone ? "上传已完成" : "上传" : fileDone ? "下载已完成" : "下载")} · {queued.Item.RelativePath} · {TransferDetailLabel(result)}");
                RefreshQueue();
                if (result.Outcome is TransferOutcome.Failed or TransferOutcome.NeedsAttention or TransferOutcome.Canceled)
                { Log("队列已停止，请查看任务详情；未执行的任务保持等待。"); }
                break;
            case QueueRunStage.Finished:
                if (queued.Status == QueueStatus.NeedsAttention) Log(UiLanguage.Text("无法读取，请检查权限或路径") + " · " + queued.Item.RelativePath);
                RefreshQueue();
                break;
        }
        return null;
    }).Task.Unwrap();

    /// <summary>
    /// A limit of 0 removes throttling. It is stored for later runs and also applied to a running
    /// transfer.
    /// </summary>
    private void RateLimitClick(long bytesPerSecond)
    {
        _rateLimit = bytesPerSecond;
        if (_transferControl is not null) _transferControl.BytesPerSecond = bytesPerSecond;
        Log(bytesPerSecond == 0 ? UiLanguage.Text("已取消限速") : string.Format(UiLanguage.Text("传输限速 {0}/s"), ProgressSize(bytesPerSecond)));
    }
}
