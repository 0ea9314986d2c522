namespace RalteLio.Protocols;

public static class RemoteFileSystemFactory
{
    /// <summary>Checks the options (ArgumentException for a bad host, port, protocol or pin) and creates an unconnected session.</summary>
    public static IRemoteFileSystem Create(ConnectionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The parameter name reported is "options", even though Host is the bad value.
        ArgumentException.ThrowIfNullOrWhiteSpace(options.Host, nameof(options));
        // Checked on EffectivePort, so a Port of zero or below has already become 21, 22 or 990.
        // Only a port above 65535 can fail here.
        if (options.EffectivePort is < 1 or > 65535) { throw new ArgumentOutOfRangeException(nameof(options), "Port must be 1-65535."); }
        // All three FTP variants share one implementation. Undefined enum values throw.
        return options.Protocol switch
        {
            RemoteProtocol.Ftp or RemoteProtocol.FtpsExplicit or RemoteProtocol.FtpsImplicit => new FtpRemoteFileSystem(options),
            RemoteProtocol.Sftp => new SftpRemoteFileSystem(options),
            _ => throw new ArgumentOutOfRangeException(nameof(options), "Unknown protocol."),
        };
    }
}
