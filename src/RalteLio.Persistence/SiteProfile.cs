using RalteLio.Core;
using RalteLio.Protocols;

namespace RalteLio.Persistence;

/// <summary>A saved site: the connection endpoint and its rules. The password never lives here (see <see cref="CredentialVault"/>).</summary>
public sealed record SiteProfile
{
    /// <summary>
    /// Each new instance gets a fresh Id; a loaded document replaces it with the stored one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public RemoteProtocol Protocol { get; init; }
    public string Host { get; init; } = "";
    /// <summary>0 means the protocol's default port (<see cref="ConnectionOptions.EffectivePort"/>).</summary>
    public int Port { get; init; }
    public string UserName { get; init; } = "";
    public FtpConnectionMode FtpMode { get; init; }
    public FileTransferMode FileMode { get; init; }
    /// <summary>
    /// When set, an FTPS connection accepts only a certificate matching this fingerprint, in place
    /// of ordinary chain validation.
    /// </summary>
    public string? ExpectedTlsCertificateSha256 { get; init; }
    public string? ExpectedSshHostKeySha256 { get; init; }
    public string LocalDirectory { get; init; } = "";
    /// <summary>"" = the server's login directory.</summary>
    public string RemoteDirectory { get; init; } = "";
    /// <summary>Per-site rule layers; null inherits the global layer.</summary>
    public TransferPolicyLayer? UploadRules { get; init; }
    public TransferPolicyLayer? DownloadRules { get; init; }

    /// <summary>
    /// The password is stored in the vault, not in the profile, so callers pass it in here; it
    /// defaults to empty.
    /// </summary>
    public ConnectionOptions ToConnectionOptions(string password = "") => new()
    {
        Protocol = Protocol,
        Host = Host,
        Port = Port,
        FtpMode = FtpMode,
        FileMode = FileMode,
        UserName = UserName,
        Password = password,
        ExpectedTlsCertificateSha256 = ExpectedTlsCertificateSha256,
        ExpectedSshHostKeySha256 = ExpectedSshHostKeySha256
    };
}
