using Microsoft.Win32;
using Renci.SshNet;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using InputBox = Microsoft.VisualBasic.Interaction;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using ScrollChangedEventArgs = System.Windows.Controls.ScrollChangedEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;

namespace RalteLio.Desktop;

public partial class MainWindow
{
    private Guid? retryItemId;
    private Guid? resumeItemId;
    private Guid? onlyBatchId;
    private HashSet<Guid>? onlyItemIds;

    public async Task ExecuteQueueAsync(CancellationToken token, Guid? retryId = null, Guid? resumeId = null,
        Guid? onlyBatchId = null, HashSet<Guid>? onlyItemIds = null)
    {
        var stopwatch = Stopwatch.StartNew();
        retryItemId = retryId;
        this.resumeItemId = resumeId;
        this.onlyBatchId = onlyBatchId;
        this.onlyItemIds = onlyItemIds;
        if (retryId.HasValue)
        {
            var retryBatch = _journal.Document.Batches.Single(value =>
                value.Entries.Any(entry => entry.Item.Id == retryId.Value));
            await _journal.RetryAsync(retryBatch.Id, retryId.Value);
            RefreshQueue();
        }
        var selected = retryId.HasValue
            ? new HashSet<Guid> { retryId.Value }
            : _journal.Document.Batches
                .Where(IsBatchRunnable)
                .Where(batch => onlyBatchId is null || batch.Id == onlyBatchId.Value)
                .SelectMany(batch => batch.Entries)
                .Where(NeedsExecution)
                .Where(entry => this.onlyItemIds is null || this.onlyItemIds.Contains(entry.Item.Id))
                .Select(entry => entry.Item.Id)
                .ToHashSet();
        runSelection = selected;
        _queueExecutionSelection = selected;
        _queueRunPasswords = [];
        UpdateConnectionCommands();
        IRemoteFileSystem? session = null;
        Guid? sessionBatchId = null;
        string? summary = null;
        try
        {
            using var transferControl = BeginTransferControl();
            BottomTabs.SelectedIndex = 1;
            var conflictDecisions = new Dictionary<Guid, ConflictAction>();
        while (true)
        {
            await _transferControl.WaitAsync(token);
            await _queuePriorityWrite;
            token.ThrowIfCancellationRequested();
            var next = _journal.OrderedEntries(NeedsExecution).FirstOrDefault();
            if (next.Item2 is null) { _queueExecutionSelection = null; break; }
            var batch = next.Item1;
            var queued = next.Item2;
            if (sessionBatchId != batch.Id)
            {
                if (session is not null) await session.DisposeAsync();
                session = null;
                sessionBatchId = null;
                var queuePassword = await QueuePasswordForAsync(batch.Endpoint, token);
                if (queuePassword is null) break;
                session = RemoteFileSystemFactory.Create(batch.Endpoint.ToConnectionOptions(queuePassword));
                await ConnectWithCredentialsAsync(session, batch.Endpoint, queuePassword, token);
                sessionBatchId = batch.Id;
            }
            ConflictAction? approval;
            if (session is null) throw new InvalidOperationException("Queue session is missing.");
            if (queued.Item.NeedsPlanning) { await ResolveDownloadAsync(batch, queued, session, selected, token); continue; }
            approval = queued.ApprovedAction;
            if (queued.Item.Decision.Action is ConflictAction.Ask && approval is null)
            {
                approval = conflictDecisions.TryGetValue(batch.Id, out var sameBatchAction)
                    ? sameBatchAction : null;
                if (approval is null)
                {
                    var conflict = new ConflictDialog(queued.Item) { Owner = this };
                    if (conflict.ShowDialog() != true) { _operation?.Cancel(); token.ThrowIfCancellationRequested(); }
                    approval = conflict.Action;
                    if (conflict.ApplyToBatch && approval is { } action)
                    {
                        conflictDecisions[batch.Id] = action;
                    }
                }
            }
            await _journal.UpdateAsync(batch.Id, queued.Item.Id, entry => entry with
            {
                Status = QueueStatus.Running,
                ApprovedAction = approval,
                Detail = "准备执行"
            });
            RefreshQueue();
            BeginFileProgress(queued.Item);
            _queueProgress?.BeginItem(queued.Item.Id,
                resumeItemId == queued.Item.Id || queued.Status is QueueStatus.ResumePending);
            TransferResult result;
            try
            {
                result = await Task.Run(async () =>
                {
                    Func<TransferCheckpoint, Task> saveCheckpoint = async checkpoint =>
                    {
                        await Dispatcher.InvokeAsync(async () =>
                        {
                            await _journal.UpdateAsync(batch.Id, queued.Item.Id, entry => entry with
                            {
                                Checkpoint = checkpoint,
                                Detail = TaskProgressLabel(queued.Item.Direction, checkpoint.Phase)
                            });
                            RefreshQueue();
                        }).Task.Unwrap();
                    };
                    return queued.Item.Direction switch
                    {
                        TransferDirection.Upload => await new UploadEngine(session!,
                            saveCheckpoint).ExecuteAsync(new WindowsFileSystem().OpenReadable(queued.Item.LocalPath!),
                            queued.Item.RemotePath!, batch.RemoteRoot, token, queued.Item.Decision with
                        {
                            Action = approval ?? queued.Item.Decision.Action
                        },
                            queued.Item.TransferChecksumExpected ?? queued.Item.ChecksumExpected,
                            queued.Item.ChecksumAlgorithm, queued.Item.Checkpoint),
                        TransferDirection.Download => await new DownloadEngine(session!, saveCheckpoint).ExecuteAsync(queued.Item.RemotePath!,
                            queued.Item.LocalPath!, queued.Item.SourceSize, queued.Item.SourceModified,
                            queued.Item.SourceChecksum, queued.Item.Decision, token,
                            queued.Item.Checkpoint),
                        _ => throw new InvalidOperationException("Folder operations are queued as file tasks.")
                    };
                }, CancellationToken.None);
            }
            catch (Exception error)
            {
                await _journal.UpdateAsync(batch.Id, queued.Item.Id, entry => entry with
                {
                    Status = QueueStatus.NeedsAttention,
                    Detail = $"操作结果需核查（{error.GetType().Name}）；保留最后记录。"
                });
                RefreshQueue();
                throw;
            }
            await _journal.UpdateAsync(batch.Id, queued.Item.Id, entry => entry with
            {
                Status = result.Outcome switch
                {
                    TransferOutcome.Completed => QueueStatus.Completed,
                    TransferOutcome.Skipped => QueueStatus.Skipped,
                    TransferOutcome.Canceled => QueueStatus.Canceled,
                    TransferOutcome.Failed => QueueStatus.Failed,
                    _ => QueueStatus.NeedsAttention
                },
                Detail = TransferDetailLabel(result)
            });
            UpdateQueueProgressClock();
            _queueProgress?.FinishItem(queued.Item,
                result.Outcome is TransferOutcome.Completed ? QueueStatus.Completed : QueueStatus.Failed,
                resumeItemId == queued.Item.Id || queued.Status is QueueStatus.ResumePending);
            Log($"{(queued.Item.Direction == TransferDirection.Upload ? UiLanguage.Text("上传") : UiLanguage.Text("下载"))} · {queued.Item.RelativePath} · {TransferDetailLabel(result)}");
            RefreshQueue();
            if (result.Outcome is TransferOutcome.Failed or TransferOutcome.NeedsAttention or TransferOutcome.Canceled)
            { Log("队列已停止，请查看任务详情；未执行的任务保持等待。"); return; }
        }
        Log("本轮队列执行结束。");
        await LoadLocalAsync(_localPath, token);
        if (_remote is not null) await LoadRemoteAsync(_remotePath, token);
        }
        finally
        {
            await _queuePriorityWrite;
            _queueExecutionSelection = null;
            _queueRunPasswords = null;
            if (session is not null) await session.DisposeAsync();
            if (selected.Count > 0)
            {
                var statuses = _journal.Document.Batches.SelectMany(batch => batch.Entries)
                    .Where(entry => selected.Contains(entry.Item.Id))
                    .Select(entry => entry.Status).ToArray();
                summary = QueueRunSummary(statuses, stopwatch.Elapsed);
                AddLogEntry(summary, statuses.Any(status => status is QueueStatus.Failed or QueueStatus.Interrupted)
                    ? "错误" : statuses.Any(status => status is not (QueueStatus.Completed or QueueStatus.Skipped))
                        ? "提示" : "成功");
            }
            RefreshQueue();
        }
    }
}
