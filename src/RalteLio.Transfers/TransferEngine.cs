/*
 * Moves one previewed file or folder between local disk and a remote file system in journaled
 * steps. It validates the item against its preview, stages the data into a sidecar ".partial" path
 * and checks its SHA-256. Any existing destination is moved to a sidecar ".backup", the staging
 * file is renamed onto the destination, and then the backup is deleted. Before each action the
 * caller's journal callback is awaited with a checkpoint that names the phase and both sidecar
 * paths. On failure, the catch block uses the progress flags to decide whether to fail outright,
 * restore the backup, flag the item for attention or leave the staging file for a resume.
 */
using RalteLio.Core;
using RalteLio.Protocols;

namespace RalteLio.Transfers;

/// <summary>
/// Phases ending in Intent are journaled before the action they name, and the matching past-tense
/// phase is journaled after it. A checkpoint therefore shows whether an interrupted step may have
/// started.
/// </summary>
public enum TransferPhase { Prepared, StageIntent, Staged, Verified, BackupIntent, BackedUp, PublishIntent, Published, CleanupIntent, Completed, RollbackIntent, RolledBack, NeedsAttention, Canceled, ResumeEligible }
public enum TransferOutcome { Completed, Skipped, NeedsAttention, Canceled, Failed }

/// <summary>Thrown by a journal callback to stop a transfer at a checkpoint; the executor lets it propagate untouched.</summary>
public sealed class TransferCheckpointException(TransferCheckpoint checkpoint) : Exception($"Transfer stopped at the {checkpoint.Phase} checkpoint.")
{
    /// <summary>
    /// The checkpoint the journal callback was handling when it stopped. Because Mark sets the
    /// journaling flag around the callback, ExecuteAsync's catch filter does not intercept this
    /// exception.
    /// </summary>
    public TransferCheckpoint Checkpoint { get; } = checkpoint;
}

/// <summary>Carries one previewed item through staging, SHA-256 verification, backup, publish and cleanup, journaling each phase before it acts.</summary>
public sealed class TransferExecutor
{
    /// <summary>True when the checkpoint belongs to the item, lies before the backup/replace boundary and names the item's own sidecar paths.</summary>
    public static bool CanResume(TransferItem item, TransferCheckpoint? checkpoint) =>
        checkpoint?.ItemId == item.Id &&
        checkpoint.Phase is TransferPhase.Prepared or TransferPhase.StageIntent or TransferPhase.Staged or TransferPhase.Verified or TransferPhase.ResumeEligible or TransferPhase.Canceled &&
        (item.Source.Kind == EntryKind.Directory
            ? checkpoint.StagingPath is null && checkpoint.BackupPath is null
            : checkpoint.StagingPath == Sidecar(item) + ".partial" && checkpoint.BackupPath == Sidecar(item) + ".backup");

    // The convention BackupRecovery.CanInspect checks: <destination folder>/.raltelio-<id:N>
    internal static string Sidecar(TransferItem item) => (item.Direction == TransferDirection.Upload
        ? item.RemotePath[..(item.RemotePath.LastIndexOf('/') + 1)]
        : Path.GetDirectoryName(item.LocalPath) + Path.DirectorySeparatorChar) + ".raltelio-" + item.Id.ToString("N");

    /// <summary>
    /// The approval, when supplied, overrides the previewed decision. A checkpoint, when supplied,
    /// must pass CanResume. The journal is awaited before every filesystem change, and any
    /// exception it throws escapes unchanged.
    /// </summary>
    public async Task<TransferResult> ExecuteAsync(IRemoteFileSystem remote, TransferItem item, TransferPolicySnapshot policy, ConflictAction? approval,
        Func<TransferCheckpoint, Task> journal, CancellationToken token = default, TransferCheckpoint? checkpoint = null)
    {
        ArgumentNullException.ThrowIfNull(remote); ArgumentNullException.ThrowIfNull(item); ArgumentNullException.ThrowIfNull(journal);
        var action = approval ?? item.Decision.Action;
        // Ask and Skip return before any filesystem access or journaling, so nothing needs
        // recovery.
        if (action == ConflictAction.Ask) return new(TransferOutcome.NeedsAttention, "This same-name conflict needs an explicit overwrite or skip.");
        if (action == ConflictAction.Skip) return new(TransferOutcome.Skipped, approval is null ? "Skipped by the batch rule: " + item.Decision.Basis : "Skipped by the per-item choice.");
        var upload = item.Direction == TransferDirection.Upload;
        var file = item.Source.Kind == EntryKind.File;
        var target = upload ? item.RemotePath : item.LocalPath;
        // Directories get no sidecar paths, and their checkpoints carry nulls, which is what
        // CanResume expects for a directory.
        var staging = file ? Sidecar(item) + ".partial" : null;
        var backup = file ? Sidecar(item) + ".backup" : null;
        // These flags record how far the transfer got. The catch block reads them to pick a
        // recovery path.
        bool journaling = false, prepared = false, backedUp = false, published = false;
        // The journaling flag is true only while the callback runs, which makes the catch filter
        // false for journal failures. A failing journal therefore propagates instead of triggering
        // recovery steps that would need the same journal.
        async Task Mark(TransferPhase phase, string detail)
        {
            journaling = true;
            await journal(new(item.Id, phase, staging, backup, detail)).ConfigureAwait(false);
            journaling = false;
        }
        // The destination lives remotely for uploads and locally for downloads, so each
        // observation and move goes to that side.
        Task<EntryMetadata?> Observe(string path, bool hash, CancellationToken ct) => upload
            ? TransferSafety.RemoteMetadataAsync(remote, path, ct, hash)
            : TransferSafety.LocalMetadataAsync(path, ct, hash);
        Task Move(string from, string to, CancellationToken ct)
        {
            if (upload) return remote.RenameAsync(from, to, ct);
            // Overwrite is false, so a file that appears at the destination between the check and
            // the move causes an exception rather than being replaced.
            File.Move(from, to, overwrite: false);
            return Task.CompletedTask;
        }
        try
        {
            TransferSafety.ValidateItem(item, policy);
            // For example, a BackedUp or Published checkpoint is refused here, because CanResume
            // accepts only phases before the backup step.
            if (checkpoint is not null && !CanResume(item, checkpoint)) throw new IOException("The checkpoint is not a safe point to resume from.");
            // Only the remote parents of the target are checked (includeLeaf false), and a missing
            // parent throws (allowMissing false).
            if (upload) await TransferSafety.CheckRemoteChainAsync(remote, target, false, false, token).ConfigureAwait(false);
            // The source is hashed only for non-ASCII files, because ASCII conversion changes the
            // bytes and no hash comparison is made for it.
            var source = upload
                ? await TransferSafety.LocalMetadataAsync(item.LocalPath, token, file && !item.Ascii).ConfigureAwait(false)
                : await TransferSafety.RemoteMetadataAsync(remote, item.RemotePath, token, file && !item.Ascii).ConfigureAwait(false);
            if (Changed(item.Source, source)) return new(TransferOutcome.Failed, "The source changed after preview; create a new preview.");
            // A folder whose target is now an existing folder only needs the folder to be there.
            if (await Observe(target, false, token).ConfigureAwait(false) is var now && Changed(item.Target.Metadata, now) && (file || now?.Kind != EntryKind.Directory))
                return new(TransferOutcome.Failed, "The destination changed after preview; create a new preview.");
            if (!file)
            {
                prepared = true;
                await Mark(TransferPhase.Prepared, "Directory target validated.").ConfigureAwait(false);
                if (upload) await remote.CreateDirectoryAsync(target, token).ConfigureAwait(false); else Directory.CreateDirectory(target);
                await Mark(TransferPhase.Completed, "Directory is ready.").ConfigureAwait(false);
                return new(TransferOutcome.Completed, "Directory is ready.");
            }
            var staged = await Observe(staging!, false, token).ConfigureAwait(false);
            // Because && binds tighter than ||, a leftover staging file is allowed only when
            // resuming from a checkpoint. A leftover backup blocks the transfer in every case.
            if (staged is not null && checkpoint is null || await Observe(backup!, false, token).ConfigureAwait(false) is not null)
                return new(TransferOutcome.NeedsAttention, "Found an existing staging or backup file; inspect it and create a new preview.", staging, backup);
            // The prepared flag is set before the Prepared checkpoint is journaled, so any later
            // non-journal failure goes through the recovery path that writes a checkpoint.
            prepared = true;
            await Mark(TransferPhase.Prepared, "Source and destination validated; staging and backup paths recorded.").ConfigureAwait(false);
            if (staged is not null && item.Ascii)
            {
                // ASCII conversion has no byte-exact resume: restage from the start.
                if (upload) await remote.DeleteFileAsync(staging!, token).ConfigureAwait(false); else File.Delete(staging!);
                staged = null;
            }
            else if (staged is not null)
            {
                // The partial staging file is rehashed so that ResumeVerification can check that
                // it matches the start of the source before more bytes are appended.
                staged = await Observe(staging!, true, token).ConfigureAwait(false);
                await ResumeVerification.VerifyPrefixAsync(remote, item, staged!, token).ConfigureAwait(false);
            }
            // Copying happens only when there is no staging file or it is shorter than the source.
            // For example, a staged length of 40 against a source of 100 appends in Resume mode.
            // An equal or longer staging file is left to SHA-256 verification to accept or reject.
            if (staged is null || staged.Size < source!.Size)
            {
                var mode = staged is null ? TransferWriteMode.CreateNew : TransferWriteMode.Resume;
                await Mark(TransferPhase.StageIntent, staged is null ? "Copy the source into the staging file." : "Resume the verified staging file.").ConfigureAwait(false);
                if (upload) await (item.Ascii ? remote.UploadAsciiAsync(item.LocalPath, staging!, token) : remote.UploadAsync(item.LocalPath, staging!, mode, token)).ConfigureAwait(false);
                else await (item.Ascii ? remote.DownloadAsciiAsync(item.RemotePath, staging!, token) : remote.DownloadAsync(item.RemotePath, staging!, mode, token)).ConfigureAwait(false);
            }
            await Mark(TransferPhase.Staged, "Staging file written.").ConfigureAwait(false);
            var done = "Transferred without content verification.";
            EntryMetadata? verified = null;
            if (!item.Ascii)
            {
                // The full staging file is hashed and compared by size and SHA-256 with the source
                // metadata read before staging.
                verified = await Observe(staging!, true, token).ConfigureAwait(false);
                if (verified is null || !TransferSafety.SameContent(source!, verified))
                    throw new InvalidDataException("Staged SHA-256 does not match the source; the destination was not replaced.");
                await Mark(TransferPhase.Verified, "Staged SHA-256 matches the source.").ConfigureAwait(false);
                // A second unhashed read confirms that the size and time did not change between
                // hashing and publishing.
                if (Changed(verified, await Observe(staging!, false, token).ConfigureAwait(false)))
                    throw new InvalidDataException("The staging file changed after verification; the destination was not replaced.");
                done = "Transferred and verified with SHA-256.";
            }
            // A backup is made only when something occupies the destination. Otherwise the backup
            // path stays absent and no cleanup is needed.
            if (await Observe(target, false, token).ConfigureAwait(false) is not null)
            {
                await Mark(TransferPhase.BackupIntent, "Move the original destination to the backup path.").ConfigureAwait(false);
                await Move(target, backup!, token).ConfigureAwait(false);
                backedUp = true;
                await Mark(TransferPhase.BackedUp, "Original destination moved to the backup path.").ConfigureAwait(false);
            }
            await Mark(TransferPhase.PublishIntent, "Move the staging file to the destination.").ConfigureAwait(false);
            await Move(staging!, target, token).ConfigureAwait(false);
            published = true;
            await Mark(TransferPhase.Published, "Destination replaced by the staging file.").ConfigureAwait(false);
            // After publishing, the destination's size must equal the verified staging size. For
            // ASCII transfers, which have no verified metadata, only its existence is required.
            var final = await Observe(target, false, token).ConfigureAwait(false);
            if (final is null || verified is not null && final.Size != verified.Size)
                throw new InvalidDataException("Final bytes could not be confirmed before cleanup; the backup is retained.");
            await Mark(TransferPhase.CleanupIntent, backedUp ? "Remove the backup of the replaced destination." : "No backup to remove.").ConfigureAwait(false);
            if (backedUp) { if (upload) await remote.DeleteFileAsync(backup!, token).ConfigureAwait(false); else File.Delete(backup!); }
            await Mark(TransferPhase.Completed, done).ConfigureAwait(false);
            return new(TransferOutcome.Completed, done);
        }
        catch (Exception error) when (!journaling)
        {
            // Cancellation is decided from the token rather than the exception type, so any
            // failure after a cancel request is reported as canceled.
            var canceled = token.IsCancellationRequested;
            var detail = canceled ? "Stopped on request." : error.GetType().Name + ": " + error.Message;
            // Without the prepared flag no checkpoint was written, so there is nothing to roll
            // back or resume.
            if (!prepared) return new(canceled ? TransferOutcome.Canceled : TransferOutcome.Failed, detail);
            if (published)
            {
                // The prefix is skipped when the message already mentions cleanup, such as the
                // final-bytes check above, so the wording is not doubled.
                if (!detail.Contains("before cleanup", StringComparison.Ordinal)) detail = "Published, but stopped before cleanup. " + detail;
                await Mark(TransferPhase.NeedsAttention, detail).ConfigureAwait(false);
                // The staging file was consumed by the publish move, so only the backup, if one
                // was made, is reported.
                return new(TransferOutcome.NeedsAttention, detail, null, backedUp ? backup : null);
            }
            if (backedUp)
            {
                try
                {
                    // The original is moved back only if the destination slot is empty.
                    // CancellationToken.None lets the restore run even after cancellation.
                    if (await Observe(target, false, CancellationToken.None).ConfigureAwait(false) is null)
                    {
                        await Mark(TransferPhase.RollbackIntent, "Restore the original destination from the backup.").ConfigureAwait(false);
                        await Move(backup!, target, CancellationToken.None).ConfigureAwait(false);
                        await Mark(TransferPhase.RolledBack, "Original destination restored; staging retained for inspection.").ConfigureAwait(false);
                        return new(TransferOutcome.NeedsAttention, "Original destination restored; staging retained for inspection. " + detail, staging);
                    }
                }
                catch (Exception) when (!journaling) { }
                // Reached when the destination is occupied or the restore threw. Both the staging
                // and backup paths are reported so the user can sort them out.
                await Mark(TransferPhase.NeedsAttention, detail).ConfigureAwait(false);
                return new(TransferOutcome.NeedsAttention, detail, staging, backup);
            }
            // Hash and prefix mismatches are recorded as NeedsAttention, which CanResume rejects.
            // Other errors are recorded as ResumeEligible, so a later call can resume from the
            // staging file.
            var refused = !canceled && error is ResumeVerificationException or InvalidDataException;
            await Mark(canceled ? TransferPhase.Canceled : refused ? TransferPhase.NeedsAttention : TransferPhase.ResumeEligible, detail).ConfigureAwait(false);
            return new(canceled ? TransferOutcome.Canceled : TransferOutcome.Failed, detail, staging);
        }
    }

    // Kind, size and time must match; a hash is compared only where both sides carry one.
    private static bool Changed(EntryMetadata? before, EntryMetadata? now) => before is null || now is null
        ? (before is null) != (now is null)
        : before.Kind != now.Kind || before.Kind == EntryKind.File && (before.Size != now.Size || before.ModifiedAt != now.ModifiedAt ||
            before.Hash is not null && now.Hash is not null && !TransferSafety.Same(before, now));
}
