/*
 * Records for a transfer preview: items with their target observations, notices, a queue check,
 * and the checkpoint journaled during a transfer.
 */
using RalteLio.Core;

namespace RalteLio.Transfers;

public sealed record TransferItem(Guid Id, TransferDirection Direction, string RelativePath,
    string LocalRoot, string RemoteRoot, string LocalPath, string RemotePath,
    EntryMetadata Source, TargetObservation Target, ConflictDecision Decision) {
    public bool Ascii { get; init; }
    public bool NeedsPlanning { get; init; }
}
public sealed record TransferNotice(
    string Path,
    string Code,
    string Detail,
    bool IsError,
    string? MatchedPattern = null,
    bool ContentsNotScanned = false);
public sealed record TransferPreview(IReadOnlyList<TransferItem> Items, IReadOnlyList<TransferNotice> Notices) {
    /// <summary>
    /// Empty lists pass; any error notice, unknown target presence, or present target of another
    /// kind blocks queueing.
    /// </summary>
    public bool CanQueue => Notices.All(notice => !notice.IsError) && Items.All(item =>
        item.Target.Presence != TargetPresence.Unknown &&
        (item.Target.Presence != TargetPresence.Present || item.Target.Metadata?.Kind == item.Source.Kind));
}
public sealed record TransferCheckpoint(Guid ItemId, TransferPhase Phase, string? StagingPath, string? BackupPath, string Detail);
