/*
 * Holds a transfer outcome, its detail and optional staging and backup paths.
 */
namespace RalteLio.Transfers;

public sealed record TransferResult(
    TransferOutcome Outcome,
    string Detail,
    string? StagingPath = null,
    string? BackupPath = null);
