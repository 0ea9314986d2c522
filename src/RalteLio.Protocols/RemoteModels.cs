using System.Security.Authentication;

namespace RalteLio.Protocols;

public enum RemoteProtocol { Ftp, FtpsExplicit, FtpsImplicit, Sftp }

public enum FtpConnectionMode { Passive, Active, ExtendedPassive }

public enum FileTransferMode { Binary, Auto, Ascii }

public enum RemoteEntryKind { File, Directory, SymbolicLink, Other }

/// <summary>How a transfer treats an existing target: refuse it, replace it, or append to a shorter partial.</summary>
public enum TransferWriteMode { CreateNew, Overwrite, Resume }

/// <summary>A remote file or folder. Size is known for files only; Modified only when the server reports it.</summary>
public sealed record RemoteEntry(string Name, string FullPath, RemoteEntryKind Kind, long? Size, DateTimeOffset? Modified)
{
    public string? Warning { get; init; }
}

public sealed record ConnectionOptions
{
    public RemoteProtocol Protocol { get; init; }
    public string Host { get; init; } = "";
    /// <summary>0 means the protocol's default port.</summary>
    public int Port { get; init; }
    /// <summary>
    /// Any Port of zero or below gives the default: Sftp 22, FtpsImplicit 990, Ftp and FtpsExplicit
    /// 21.
    /// </summary>
    public int EffectivePort => Port > 0 ? Port : Protocol switch
    {
        RemoteProtocol.FtpsImplicit => 990,
        RemoteProtocol.Sftp => 22,
        _ => 21,
    };
    public string UserName { get; init; } = "";
    public string Password { get; init; } = "";
    public FtpConnectionMode FtpMode { get; init; }
    public FileTransferMode FileMode { get; init; }
    /// <summary>
    /// Parsed by IdentityFingerprint.ParseTls as 64 hex digits, with colons allowed.
    /// </summary>
    public string? ExpectedTlsCertificateSha256 { get; init; }
    /// <summary>
    /// "SHA256:" followed by 43 unpadded base64 characters. SFTP needs it, and null makes the SFTP
    /// session constructor throw.
    /// </summary>
    public string? ExpectedSshHostKeySha256 { get; init; }
    /// <summary>
    /// SFTP uses this value for both the connect timeout and each operation's timeout.
    /// </summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);
}

/// <summary>The server presented a certificate or host key other than the pinned SHA-256 fingerprint.</summary>
public sealed class ServerIdentityMismatchException(string message, Exception innerException)
    : AuthenticationException(message, innerException);
