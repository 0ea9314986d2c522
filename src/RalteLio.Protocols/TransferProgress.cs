namespace RalteLio.Protocols;

/// <summary>Position progress emitted by a user-initiated remote file operation.</summary>
public sealed record TransferProgress(
    string Operation,
    long Position,
    long? Length,
    long BytesProcessed,
    TimeSpan Elapsed);
