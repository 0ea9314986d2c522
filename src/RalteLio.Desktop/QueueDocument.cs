/*
 * Checks a deserialized transfer queue before use and reports every rejected shape as an
 * InvalidDataException. Validate checks each batch's endpoint and frozen rule snapshot, then each
 * entry's identity, status, file mode, target observation, decision and recovery checkpoint.
 * Private helpers check the endpoint, file metadata and paths. Batch and item ids are tracked in
 * sets shared by the whole walk, and the first failure stops it.
 */
using System.IO;
using System.Text.Json.Serialization;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

public sealed record QueueDocument(
    [property: JsonRequired]
    int SchemaVersion,
    [property: JsonRequired]
    IReadOnlyList<QueueBatch> Batches) : IStateDocument
{
    /// <summary>
    /// Only schema version 1 is accepted; a document with zero batches passes.
    /// </summary>
    public void Validate()
    {
        if (SchemaVersion is not 1 || Batches is null)
        {
            throw new InvalidDataException("Unsupported queue document.");
        }

        // The item set lives outside the batch loop, so an item id repeated in two different
        // batches is also rejected.
        var batchIds = new HashSet<Guid>();
        var itemIds = new HashSet<Guid>();
        foreach (var batch in Batches)
        {
            // HashSet.Add returns false on a repeat, so a second batch with the same id fails; a
            // default CreatedUtc counts as missing.
            if (batch is null || batch.Id == Guid.Empty || !batchIds.Add(batch.Id)
                || batch.CreatedUtc == default || batch.Endpoint is null
                || batch.Policy is null || batch.Entries is null)
            {
                throw new InvalidDataException(
                    "Queue batch identity or content is missing or duplicated.");
            }

            ValidateEndpoint(batch.Endpoint);
            // Every rule field must already be resolved and ReplaceExclusions must be true, so the
            // stored snapshot is complete on its own.
            if (!batch.Policy.Conflict.HasValue || !batch.Policy.UnknownFileAction.HasValue
                || !batch.Policy.CaseSensitive.HasValue
                || !batch.Policy.TimeTolerance.HasValue || !batch.Policy.ReplaceExclusions
                || batch.Policy.Exclusions is null)
            {
                throw new InvalidDataException(
                    "The queue must contain a complete resolved rule snapshot.");
            }

            // Null entries are skipped in this count and rejected by the entry loop below; one
            // upload plus one download entry gives 2 and fails.
            var itemDirections = batch.Entries
                .Where(entry => entry?.Item is not null)
                .Select(entry => entry.Item.Direction)
                .Distinct()
                .Count();
            if (itemDirections > 1)
            {
                throw new InvalidDataException(
                    "One batch cannot mix upload and download rule directions.");
            }

            foreach (var entry in batch.Entries)
            {
                // An approval, when present, may only be Transfer or Skip; priority must be
                // non-negative.
                if (entry is null || entry.Item is null || entry.Item.Id == Guid.Empty
                    || !itemIds.Add(entry.Item.Id)
                    || !Enum.IsDefined(entry.Status)
                    || !Enum.IsDefined(entry.Item.Direction) || entry.Priority < 0
                    || entry.ApprovedAction is not null
                        and not (ConflictAction.Transfer or ConflictAction.Skip))
                {
                    throw new InvalidDataException(
                        "Queue entry identity, status, direction, or approval is invalid.");
                }

                var item = entry.Item;
                try
                {
                    // Only the exception matters: the persisted policy is rebuilt for the item's
                    // direction, and any ArgumentException is reported as corrupt data.
                    _ = TransferPolicySnapshot.Create(
                        item.Direction, null, null, batch.Policy);
                }
                catch (ArgumentException exception)
                {
                    throw new InvalidDataException(
                        "Invalid persisted transfer rules.", exception);
                }

                ValidateMetadata(item.Source);
                // The stored Ascii flag must match what the frozen site settings choose now: only
                // files over non-SFTP protocols can be text, so a directory or any SFTP item must
                // be false.
                var expectedAscii = item.Source.Kind is EntryKind.File
                    && batch.Endpoint.Protocol is not RemoteProtocol.Sftp
                    && AsciiTransfer.IsText(batch.Endpoint.FileMode, item.RemotePath);
                if (item.Ascii != expectedAscii)
                {
                    throw new InvalidDataException(
                        "Queued file mode does not match the frozen site settings.");
                }

                // An item still awaiting planning must be a fresh download selection: no
                // checkpoint, no approval, and a target whose presence is Unknown.
                if (item.NeedsPlanning)
                {
                    if (item.Direction is not TransferDirection.Download
                        || entry.Checkpoint is not null
                        || item.Target is not { Presence: TargetPresence.Unknown }
                        || entry.ApprovedAction is not null)
                    {
                        throw new InvalidDataException(
                            "Invalid unresolved download selection.");
                    }
                }

                // Unknown presence is allowed only while planning is pending, Present needs target
                // metadata of the source's kind, and Missing must have no metadata; a decision
                // with a defined action, non-empty reason and basis is always required.
                if (item.Target is not { } target
                    || !Enum.IsDefined(target.Presence)
                    || (target.Presence is TargetPresence.Unknown && !item.NeedsPlanning)
                    || (target.Presence is TargetPresence.Present
                        && target.Metadata?.Kind != item.Source.Kind)
                    || (target.Presence is TargetPresence.Missing
                        && target.Metadata is not null)
                    || item.Decision is not { } decision
                    || !Enum.IsDefined(decision.Action)
                    || string.IsNullOrEmpty(decision.Reason) || decision.Basis is null)
                {
                    throw new InvalidDataException(
                        "Queue source/target observations or conflict decisions are invalid.");
                }

                if (target.Metadata is not null)
                {
                    ValidateMetadata(target.Metadata);
                }
                ValidatePaths(item, batch.Endpoint);

                if (entry.Checkpoint is { } checkpoint
                    && (checkpoint.ItemId != item.Id
                        || !Enum.IsDefined(checkpoint.Phase)
                        || checkpoint.Detail is null))
                {
                    throw new InvalidDataException(
                        "The recovery checkpoint belongs to a different item or has an invalid phase.");
                }
                // A Pending entry that already has a checkpoint is rejected rather than run again
                // from the start.
                if (entry.Status is QueueStatus.Pending && entry.Checkpoint is not null)
                {
                    throw new InvalidDataException(
                        "An item with a prior execution checkpoint must not be replayed as pending.");
                }
                // ResumePending is accepted only when TransferExecutor.CanResume approves the item
                // together with its checkpoint.
                if (entry.Status is QueueStatus.ResumePending
                    && !TransferExecutor.CanResume(item, entry.Checkpoint))
                {
                    throw new InvalidDataException(
                        "Queued resume requires a safe pre-commit checkpoint.");
                }
            }
        }
    }

    /// <summary>
    /// Besides the id and name, the endpoint is checked by building a remote file system for it and
    /// discarding it at once.
    /// </summary>
    private static void ValidateEndpoint(SiteProfile endpoint)
    {
        if (endpoint.Id == Guid.Empty || string.IsNullOrWhiteSpace(endpoint.Name))
        {
            throw new InvalidDataException("The queued endpoint identity is incomplete.");
        }
        try
        {
            // Constructing the per-entry client rejects corrupted hostnames,
            // ports, protocols, and unsupported portable identities.
            var fileSystem = RemoteFileSystemFactory.Create(endpoint.ToConnectionOptions(""));
            // Disposed synchronously because Validate is synchronous; only ArgumentException is
            // translated, so other factory failures propagate unchanged.
            fileSystem.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException(
                "The queued endpoint or server identity is invalid.", exception);
        }
    }

    private static void ValidateMetadata(EntryMetadata metadata)
    {
        // A null Size passes because the relational pattern only matches a value; a negative
        // TimePrecision is rejected.
        if (metadata is null || !Enum.IsDefined(metadata.Kind)
            || metadata.Size is < 0 || metadata.TimePrecision < TimeSpan.Zero)
        {
            throw new InvalidDataException("Invalid queued file metadata.");
        }

        if (metadata.Hash is { } hash
            && (string.IsNullOrEmpty(hash.Algorithm) || string.IsNullOrEmpty(hash.Value)))
        {
            throw new InvalidDataException("Invalid queued content fingerprint.");
        }
    }

    /// <summary>
    /// Proves the item's relative, local and remote paths still agree with each other and with the
    /// endpoint's configured directories.
    /// </summary>
    private static void ValidatePaths(TransferItem item, SiteProfile endpoint)
    {
        try
        {
            var normalized = SafeRelativePath.Normalize(item.RelativePath, false);
            // Each failed check throws a bare ArgumentException so the single catch below reports
            // every path failure with one message.
            if (normalized.Contains('\\') || normalized.Any(char.IsControl)
                || !Path.IsPathFullyQualified(item.LocalRoot)
                || !Path.IsPathFullyQualified(item.LocalPath)
                || string.IsNullOrEmpty(item.RemoteRoot) || !item.RemoteRoot.StartsWith('/')
                || item.RemoteRoot.Contains('\\') || item.RemoteRoot.Any(char.IsControl))
            {
                throw new ArgumentException();
            }

            // Trailing slashes are dropped, so a root of '/' becomes empty and skips the segment
            // check.
            var remoteRoot = item.RemoteRoot.TrimEnd('/');
            // Past the leading '/', every segment must be a real name: '/data/in' passes, while
            // '/data//in' or '/data/../in' fails.
            if (remoteRoot.Length > 0 && remoteRoot[1..].Split('/')
                .Any(part => part is "" or "." or ".."))
            {
                throw new ArgumentException();
            }
            // The remote path must be built exactly from root and relative path: root '/data' with
            // 'a/b.txt' needs '/data/a/b.txt', root '/' needs '/a/b.txt'; the endpoint's trimmed
            // remote directory must equal the root.
            if (remoteRoot + "/" + normalized != item.RemotePath
                || endpoint.RemoteDirectory.TrimEnd('/') != remoteRoot)
            {
                throw new ArgumentException();
            }

            var localRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(item.LocalRoot));
            var localPath = Path.GetFullPath(item.LocalPath);
            // The local path may not escape its root: with root C:\q, C:\other\x gives
            // '..\other\x' and fails, and another drive gives a fully qualified result and fails.
            var relative = Path.GetRelativePath(localRoot, localPath);
            if (Path.IsPathFullyQualified(relative) || relative == ".."
                || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new ArgumentException();
            }

            var comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // The old local root remains the cleanup identity, including
            // across destination aliases. Upload cleanup still proves it is
            // inside the current configured source root at execution time.
            if (!string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(endpoint.LocalDirectory)),
                    localRoot, comparison))
            {
                throw new ArgumentException();
            }
            // Only downloads must have a local path equal to the root joined with the relative
            // path; uploads are held only to the containment check above.
            if (item.Direction is TransferDirection.Download
                && !string.Equals(Path.GetFullPath(Path.Combine(
                        localRoot, normalized.Replace('/', Path.DirectorySeparatorChar))),
                    localPath, comparison))
            {
                throw new ArgumentException();
            }
        }
        catch (Exception exception) when (exception is ArgumentException
            or NotSupportedException or NullReferenceException)
        {
            throw new InvalidDataException(
                "A queued path no longer matches its frozen local and remote roots.", exception);
        }
    }
}
