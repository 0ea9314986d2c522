using System.Text.Json;
using RalteLio.Protocols;

namespace RalteLio.Tests;

/// <summary>The loopback servers that scripts/test-servers.sh started, read from the state JSON at RALTELIO_TEST_STATE.</summary>
public sealed record TestServers(string Host, string UserName, string Password, int FtpPort, int FtpsExplicitPort,
    int FtpsImplicitPort, int SftpPort, string FtpsCertificateSha256, string SftpHostKeySha256)
{
    /// <summary>
    /// The state file is read once per test run. Web defaults match camelCase property names
    /// case-insensitively.
    /// </summary>
    private static readonly Lazy<TestServers> Loaded = new(() => JsonSerializer.Deserialize<TestServers>(File.ReadAllText(
        Environment.GetEnvironmentVariable("RALTELIO_TEST_STATE") ?? "/tmp/raltelio-test-servers/state.json"),
        new JsonSerializerOptions(JsonSerializerDefaults.Web))!);

    public static TestServers Current => Loaded.Value;

    /// <summary>
    /// These four protocols feed the theories that run against every server.
    /// </summary>
    public static TheoryData<RemoteProtocol> Protocols => new() { RemoteProtocol.Ftp, RemoteProtocol.FtpsExplicit, RemoteProtocol.FtpsImplicit, RemoteProtocol.Sftp };

    /// <summary>Options for the server of that protocol, with its port and the right identity pin.</summary>
    public ConnectionOptions Options(RemoteProtocol protocol) => new()
    {
        Protocol = protocol, Host = Host, UserName = UserName, Password = Password,
        Port = protocol switch { RemoteProtocol.Ftp => FtpPort, RemoteProtocol.FtpsExplicit => FtpsExplicitPort, RemoteProtocol.FtpsImplicit => FtpsImplicitPort, _ => SftpPort },
        ExpectedTlsCertificateSha256 = protocol is RemoteProtocol.FtpsExplicit or RemoteProtocol.FtpsImplicit ? FtpsCertificateSha256 : null,
        ExpectedSshHostKeySha256 = protocol == RemoteProtocol.Sftp ? SftpHostKeySha256 : null,
    };

    /// <summary>A connected session (through RemoteFileSystemFactory) and a new empty folder in the login directory.</summary>
    public async Task<(IRemoteFileSystem Remote, string Folder)> ConnectAsync(RemoteProtocol protocol)
    {
        var remote = RemoteFileSystemFactory.Create(Options(protocol));
        await remote.ConnectAsync();
        // TrimEnd keeps a root of "/" from producing "//". The GUID gives each call its own
        // folder.
        var folder = (await remote.GetWorkingDirectoryAsync()).TrimEnd('/') + "/test-" + Guid.NewGuid().ToString("N");
        await remote.CreateDirectoryAsync(folder);
        return (remote, folder);
    }
}
