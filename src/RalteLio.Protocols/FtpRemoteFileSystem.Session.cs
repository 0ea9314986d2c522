namespace RalteLio.Protocols;

internal sealed partial class FtpRemoteFileSystem
{
    /// <summary>
    /// Set by the certificate callback on a pin rejection; read in ConnectAsync after Connect
    /// fails.
    /// </summary>
    private bool _certificateMismatch;

    /// <summary>Waits for the running operation, then closes the session; later calls throw ObjectDisposedException.</summary>
    public ValueTask DisposeAsync() => _gate.DisposeAsync(() => _client.Dispose());
}
