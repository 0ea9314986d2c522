using System.Text.Json.Serialization;
using RalteLio.Core;
using RalteLio.Transfers;

namespace RalteLio.Desktop;

/// <summary>One persisted queue task: the previewed item, its state, the user's per-item conflict choice, the last execution checkpoint, the text shown for it, and its run order (higher first).</summary>
public sealed record QueueEntry(
    [property: JsonRequired, JsonConverter(typeof(QueueTransferItemConverter))]
    TransferItem Item,
    [property: JsonRequired]
    QueueStatus Status,
    ConflictAction? ApprovedAction = null,
    [property: JsonConverter(typeof(QueueCheckpointConverter))]
    TransferCheckpoint? Checkpoint = null,
    string? Detail = null,
    long Priority = 0);
