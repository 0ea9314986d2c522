/*
 * Handles the queue menu actions and restores a transfer's original file from its backup. The
 * start, clear and prioritize handlers each store their task in _queueMenuAction before awaiting
 * it. Restoring asks for confirmation and a password, then opens a remote session and passes the
 * work to BackupRecovery. A callback saves each checkpoint to the journal as it arrives. Once
 * connected, the queue view is refreshed whether or not the restore succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using FluentFTP;
using Microsoft.Win32;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

public partial class MainWindow : Window
{
    private async void OnQueueStartClick(MenuItem start)
    {
        if (!start.IsEnabled) return;
        // The task is kept in the field before the await, so the field holds the action while it
        // is still running.
        _queueMenuAction = RunQueueAsync(null, null, null, null);
        await _queueMenuAction;
    }

    private async void OnQueueClearClick(HashSet<Guid> ids, HashSet<Guid> allIds)
    {
        // The empty check uses ids, while the removal below acts on allIds.
        if (_closing || _operation != null || ids.Count == 0) return;
        _queueMenuAction = RunOperationAsync("清理队列记录", token => RemoveQueueRecordsAsync(allIds));
        await _queueMenuAction;
    }

    private async Task RemoveQueueRecordsAsync(HashSet<Guid> allIds)
    {
        // The journal is updated first, so RefreshQueue reads the records without the removed
        // entries.
        await _journal.RemoveAsync(allIds);
        RefreshQueue();
        Log($"已清理 {allIds.Count} 条队列记录，本地及远端文件未改动。");
    }

    private async void OnQueuePriorityClick(MenuItem priority, IReadOnlySet<Guid> priorityIds)
    {
        if (!priority.IsEnabled || !CanPrioritizeQueue) return;
        // Both fields hold the same task, so _queuePriorityWrite also tracks the pending write.
        _queueMenuAction = _queuePriorityWrite = PrioritizeQueueAsync(priorityIds);
        await _queueMenuAction;
    }

    private async Task RestoreBackupAsync(QueueBatch batch, QueueEntry entry, CancellationToken token)
    {
        // The dialog names the file that was overwritten: the remote path for an upload, the local
        // path for a download.
        string path = entry.Item.Direction == TransferDirection.Upload ? entry.Item.RemotePath : entry.Item.LocalPath;
        bool? confirmed = new RecoveryConfirmDialog(batch.Endpoint.Host, path) { Owner = this, Icon = Icon }.ShowDialog();
        if (confirmed != true) return;
        string? password = await PasswordForAsync(batch.Endpoint, token);
        // A null password ends the restore before any connection is made.
        if (password == null) return;

        await using IRemoteFileSystem session = RemoteFileSystemFactory.Create(batch.Endpoint.ToConnectionOptions(password));
        await session.ConnectAsync(token);
        try
        {
            await BackupRecovery.RestoreAsync(
                session,
                entry.Item,
                TransferPolicySnapshot.Create(entry.Item.Direction, null, null, batch.Policy),
                entry.Checkpoint,
                checkpoint => SaveRestoreCheckpointAsync(batch, entry, checkpoint),
                token);
            Log(UiLanguage.Text("原文件已恢复，临时文件保留"));
            try
            {
                if (entry.Item.Direction == TransferDirection.Download)
                {
                    await LoadLocalAsync(_localPath, token);
                }
                else if (_remote != null && _activeSite != null && EndpointIdentity(_activeSite) == EndpointIdentity(batch.Endpoint))
                {
                    await LoadRemoteAsync(_remotePath, token);
                }
            }
            catch (Exception)
            {
                // A failed reload is caught here, so it is not reported as a failed restore.
                Log(UiLanguage.Text("原文件已恢复，目录刷新失败，请手动刷新"));
            }
        }
        finally
        {
            RefreshQueue();
        }
    }

    private async Task SaveRestoreCheckpointAsync(QueueBatch batch, QueueEntry entry, TransferCheckpoint checkpoint)
    {
        // Each checkpoint keeps the entry at NeedsAttention, and its detail switches to the
        // restored text once the phase reaches RolledBack.
        await _journal.UpdateAsync(batch.Id, entry.Item.Id, value => value with
        {
            Checkpoint = checkpoint,
            Status = QueueStatus.NeedsAttention,
            Detail = UiLanguage.Text(checkpoint.Phase == TransferPhase.RolledBack ? "原文件已恢复，临时文件保留" : "正在恢复原文件")
        });
        RefreshQueue();
    }
}
