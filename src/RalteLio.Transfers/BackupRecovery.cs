/*
 * Puts a backed-up original file back at its destination after an interrupted transfer, using a
 * remote rename for uploads and a local move for downloads. CanInspect accepts a checkpoint only
 * if it belongs to the item, the item is a file whose target carries a reliable SHA256 hash, the
 * phase is not final, and both recorded paths follow the sibling naming scheme. RestoreAsync
 * verifies, journals a rollback intent, verifies again, moves the backup into place, then journals
 * RolledBack.
 */
using System.IO;
using RalteLio.Core;
using RalteLio.Protocols;

namespace RalteLio.Transfers;

public static class BackupRecovery {
    public static bool CanInspect(TransferItem item, TransferCheckpoint? checkpoint) {
        // A null checkpoint yields null, which differs from the item id, so it returns false here.
        if (checkpoint?.ItemId != item.Id || item.Source.Kind != EntryKind.File ||
            item.Target.Metadata?.Hash is not { Algorithm: "SHA256", Reliable: true } ||
            checkpoint.Phase is TransferPhase.Completed or TransferPhase.RolledBack) return false;
        var destination = item.Direction == TransferDirection.Upload ? item.RemotePath : item.LocalPath;
        // For "/a/b.txt" this gives "/a/"; a path without '/' gives "", so the prefix becomes
        // relative.
        var parent = item.Direction == TransferDirection.Upload
            ? destination[..(destination.LastIndexOf('/') + 1)]
            : Path.GetDirectoryName(destination) + Path.DirectorySeparatorChar;
        // The "N" format writes the id as 32 hex digits with no hyphens.
        var prefix = parent + ".raltelio-" + item.Id.ToString("N");
        return checkpoint.BackupPath == prefix + ".backup" && checkpoint.StagingPath == prefix + ".partial";
    }

    public static async Task RestoreAsync(
        IRemoteFileSystem remote,
        TransferItem item,
        TransferPolicySnapshot policy,
        TransferCheckpoint checkpoint,
        Func<TransferCheckpoint, Task> journal,
        CancellationToken token = default) {
        TransferSafety.ValidateItem(item, policy);
        if (!CanInspect(item, checkpoint)) throw new IOException("Backup recovery record is invalid.");
        var target = item.Direction == TransferDirection.Upload ? item.RemotePath : item.LocalPath;
        var backup = checkpoint.BackupPath!;
        // Fails unless the destination is absent and the backup's metadata matches what was
        // recorded for the original target.
        async Task Verify() {
            token.ThrowIfCancellationRequested();
            EntryMetadata? retainedBackup;
            if (item.Direction == TransferDirection.Upload) {
                await TransferSafety.CheckRemoteChainAsync(remote, item.RemoteRoot, true, false, token);
                if (await TransferSafety.RemoteMetadataAsync(remote, target, token) is not null)
                    throw new IOException("Destination exists; recovery will not overwrite it.");
                retainedBackup = await TransferSafety.RemoteMetadataAsync(remote, backup, token, true, false);
            } else {
                if (await TransferSafety.LocalMetadataAsync(target, token) is not null)
                    throw new IOException("Destination exists; recovery will not overwrite it.");
                retainedBackup = await TransferSafety.LocalMetadataAsync(backup, token, true);
            }
            if (retainedBackup is null || !TransferSafety.SameContent(item.Target.Metadata, retainedBackup))
                throw new IOException("Backup does not match the original file.");
        }
        await Verify();
        await journal(checkpoint with { Phase = TransferPhase.RollbackIntent, Detail = "Restore authenticated backup to a vacant original path." });
        // Checking again after the journal write confirms the state just before the move.
        await Verify();
        if (item.Direction == TransferDirection.Upload) {
            await remote.RenameAsync(backup, target, token);
        } else {
            // With overwrite false, the move throws if the destination appeared in the meantime.
            File.Move(backup, target, overwrite: false);
        }
        // The staging file is left in place.
        await journal(checkpoint with {
            Phase = TransferPhase.RolledBack,
            Detail = "Original file restored; staging retained for inspection.",
        });
    }
}
