using System.Diagnostics;
using System.Security.Authentication;
using System.Text;
using FluentFTP.Exceptions;
using RalteLio.Protocols;
using Renci.SshNet.Common;

namespace RalteLio.Tests;

/// <summary>
/// Each test case gets its own instance, so the temp directory and its deletion in Dispose are per
/// test.
/// </summary>
public sealed class ProtocolsTests : IDisposable
{
    private static TestServers Servers => TestServers.Current;
    /// <summary>
    /// This is a fresh local directory per instance, so local file names never collide between
    /// tests.
    /// </summary>
    private readonly string _local = Directory.CreateTempSubdirectory("raltelio-protocols-").FullName;
    public static TheoryData<RemoteProtocol> Protocols => TestServers.Protocols;
    public void Dispose() => Directory.Delete(_local, true);

    /// <summary>
    /// Without content only the path is returned, so it can serve as a download target that must
    /// not exist yet.
    /// </summary>
    private string Local(string name, byte[]? content = null)
    {
        var path = Path.Combine(_local, name);
        if (content is not null) { File.WriteAllBytes(path, content); }
        return path;
    }

    [Theory, MemberData(nameof(Protocols))]
    public async Task ConnectsListsAndStatsAndAWrongPasswordIsRefused(RemoteProtocol protocol)
    {
        var (remote, folder) = await Servers.ConnectAsync(protocol);
        await using (remote)
        {
            await remote.UploadAsync(Local("a.bin", new byte[1234]), folder + "/a.bin", TransferWriteMode.CreateNew);
            await remote.CreateDirectoryAsync(folder + "/sub");
            // The listing order is not relied on, so entries are sorted by name before comparing.
            var entries = (await remote.ListAsync(folder)).OrderBy(entry => entry.Name).ToArray();
            Assert.Equal(["a.bin", "sub"], entries.Select(entry => entry.Name));
            Assert.Equal((RemoteEntryKind.File, (long?)1234), (entries[0].Kind, entries[0].Size));
            Assert.Equal(RemoteEntryKind.Directory, entries[1].Kind);
            Assert.Equal(1234, (await remote.StatAsync(folder + "/a.bin"))?.Size);
            // A trailing slash on a directory path must still stat as that directory.
            Assert.Equal(RemoteEntryKind.Directory, (await remote.StatAsync(folder + "/sub/"))?.Kind);
            // A missing path yields null rather than an exception.
            Assert.Null(await remote.StatAsync(folder + "/missing"));
        }
        // Leaving the using block disposes the session, and later calls must throw instead of
        // reconnecting.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => remote.ListAsync(folder));
        await using var wrong = RemoteFileSystemFactory.Create(Servers.Options(protocol) with { Password = "wrong" });
        // The exception type depends on the protocol's library, so any type is caught and checked
        // below with its text as the message.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => wrong.ConnectAsync());
        Assert.True(error is FtpAuthenticationException or SshAuthenticationException, error.ToString());
    }

    /// <summary>
    /// Plain FTP is left out because it has no server identity to pin.
    /// </summary>
    [Theory]
    [InlineData(RemoteProtocol.FtpsExplicit)]
    [InlineData(RemoteProtocol.FtpsImplicit)]
    [InlineData(RemoteProtocol.Sftp)]
    public async Task AWrongIdentityPinIsRefused(RemoteProtocol protocol)
    {
        var options = Servers.Options(protocol);
        // Only the pin the protocol uses is replaced. Sixty-four hex digits and "SHA256:" plus 43
        // base64 characters have the lengths of a real SHA-256 pin, so the mismatch is refused at
        // connect time and not as a malformed option.
        await using var wrong = RemoteFileSystemFactory.Create(options with
        {
            ExpectedTlsCertificateSha256 = options.ExpectedTlsCertificateSha256 is null ? null : new string('0', 64),
            ExpectedSshHostKeySha256 = options.ExpectedSshHostKeySha256 is null ? null : "SHA256:" + new string('A', 43),
        });
        await Assert.ThrowsAsync<ServerIdentityMismatchException>(() => wrong.ConnectAsync());
        if (protocol != RemoteProtocol.Sftp)
        {   // Without a pin a self-signed certificate is not trusted.
            await using var unpinned = RemoteFileSystemFactory.Create(options with { ExpectedTlsCertificateSha256 = null });
            await Assert.ThrowsAnyAsync<AuthenticationException>(() => unpinned.ConnectAsync());
        }
    }

    [Fact]
    public async Task TheFactoryChecksTheOptionsWithoutConnecting()
    {
        // Create does not connect, so an unreachable port still builds and disposes without error.
        var sftp = Servers.Options(RemoteProtocol.Sftp) with { Port = 1 };
        await RemoteFileSystemFactory.Create(sftp).DisposeAsync();
        // SFTP cannot be created without a host key pin, and a pin of the wrong shape is refused
        // as well.
        Assert.Throws<ArgumentException>(() => RemoteFileSystemFactory.Create(sftp with { ExpectedSshHostKeySha256 = null }));
        Assert.Throws<ArgumentException>(() => RemoteFileSystemFactory.Create(sftp with { ExpectedSshHostKeySha256 = "SHA256:abc" }));
        Assert.Throws<ArgumentException>(() => RemoteFileSystemFactory.Create(Servers.Options(RemoteProtocol.FtpsExplicit) with { ExpectedTlsCertificateSha256 = "12:34" }));
        // ThrowsAny admits subclasses such as ArgumentOutOfRangeException for a port above 65535.
        Assert.ThrowsAny<ArgumentException>(() => RemoteFileSystemFactory.Create(sftp with { Port = 70000 }));
        Assert.ThrowsAny<ArgumentException>(() => RemoteFileSystemFactory.Create(sftp with { Host = " " }));
        // These are the effective ports when none is set: 21 for a default options object, 990 for
        // implicit FTPS and 22 for SFTP.
        Assert.Equal((21, 990, 22), (new ConnectionOptions().EffectivePort, new ConnectionOptions { Protocol = RemoteProtocol.FtpsImplicit }.EffectivePort, new ConnectionOptions { Protocol = RemoteProtocol.Sftp }.EffectivePort));
    }

    [Theory, MemberData(nameof(Protocols))]
    public async Task UploadsAndDownloadsInEachWriteMode(RemoteProtocol protocol)
    {
        var (remote, folder) = await Servers.ConnectAsync(protocol);
        await using var _ = remote;
        // Counting "0," to "4999," gives 23,890 distinct bytes, so a resume at the wrong offset
        // would show up in the comparison.
        var full = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 5000).Select(i => i + ",")));
        var first = Local("first", full[..1000]);
        var whole = Local("whole", full);
        var target = folder + "/f.bin";
        await remote.UploadAsync(first, target, TransferWriteMode.CreateNew);
        // CreateNew must not touch an existing target.
        await Assert.ThrowsAsync<IOException>(() => remote.UploadAsync(whole, target, TransferWriteMode.CreateNew));
        // Resume appends the rest after the 1,000 bytes already on the server.
        await remote.UploadAsync(whole, target, TransferWriteMode.Resume);
        Assert.Equal(full.Length, (await remote.StatAsync(target))?.Size);
        // Resuming onto a target already as long as the source is refused.
        await Assert.ThrowsAsync<IOException>(() => remote.UploadAsync(whole, target, TransferWriteMode.Resume));
        await remote.UploadAsync(first, target, TransferWriteMode.Overwrite);
        Assert.Equal(1000, (await remote.StatAsync(target))?.Size);
        await remote.UploadAsync(whole, target, TransferWriteMode.Overwrite);

        var copy = Local("copy");
        await remote.DownloadAsync(target, copy, TransferWriteMode.CreateNew);
        Assert.Equal(full, File.ReadAllBytes(copy));
        await Assert.ThrowsAsync<IOException>(() => remote.DownloadAsync(target, copy, TransferWriteMode.CreateNew));
        // The local file is cut to a 2,500-byte prefix, so Resume has to fetch only the remainder.
        File.WriteAllBytes(copy, full[..2500]);
        await remote.DownloadAsync(target, copy, TransferWriteMode.Resume);
        Assert.Equal(full, File.ReadAllBytes(copy));
        // Overwrite must replace local content that is not a prefix of the source.
        File.WriteAllBytes(copy, [1, 2, 3]);
        await remote.DownloadAsync(target, copy, TransferWriteMode.Overwrite);
        Assert.Equal(full, File.ReadAllBytes(copy));
    }

    [Theory]
    [InlineData(RemoteProtocol.Ftp)]
    [InlineData(RemoteProtocol.FtpsImplicit)]
    public async Task AsciiTransfersConvertLineEndingsByDirection(RemoteProtocol protocol)
    {
        var (remote, folder) = await Servers.ConnectAsync(protocol);
        await using var _ = remote;
        // Auto chooses ASCII by extension, and the extension match ignores case.
        remote.SetFileTransferMode(FileTransferMode.Auto);
        Assert.Equal((true, false), (remote.UseAscii("/x/readme.TXT"), remote.UseAscii("/x/photo.jpg")));
        // The source mixes CRLF, a bare LF and a bare CR, and all three must arrive as LF.
        await remote.UploadAsciiAsync(Local("text.txt", "a\r\nb\nc\rd"u8.ToArray()), folder + "/text.txt");
        await remote.DownloadAsync(folder + "/text.txt", Local("raw"), TransferWriteMode.CreateNew);
        Assert.Equal("a\nb\nc\nd", File.ReadAllText(Local("raw")));   // the Unix server stores its own line ending
        await remote.DownloadAsciiAsync(folder + "/text.txt", Local("back.txt"));
        // An ASCII download writes the local platform's line ending.
        Assert.Equal(string.Join(Environment.NewLine, "a", "b", "c", "d"), File.ReadAllText(Local("back.txt")));
    }

    [Theory, MemberData(nameof(Protocols))]
    public async Task CreatesRenamesAndDeletesFilesAndFolders(RemoteProtocol protocol)
    {
        var (remote, folder) = await Servers.ConnectAsync(protocol);
        await using var _ = remote;
        var file = Local("f", [1, 2]);
        await remote.CreateDirectoryAsync(folder + "/d");
        // Creating a directory that already exists succeeds.
        await remote.CreateDirectoryAsync(folder + "/d");
        await remote.CreateDirectoryAsync(folder + "/d/e");
        await remote.UploadAsync(file, folder + "/d/e/f", TransferWriteMode.CreateNew);
        await remote.UploadAsync(file, folder + "/f", TransferWriteMode.CreateNew);
        // A directory cannot replace a file, and a rename cannot land on an existing directory.
        await Assert.ThrowsAsync<IOException>(() => remote.CreateDirectoryAsync(folder + "/f"));
        await Assert.ThrowsAsync<IOException>(() => remote.RenameAsync(folder + "/f", folder + "/d"));
        // Non-ASCII names must survive both rename and listing.
        await remote.RenameAsync(folder + "/f", folder + "/中文_日本語.txt");
        await remote.RenameAsync(folder + "/d", folder + "/d2");
        Assert.Equal(["d2", "中文_日本語.txt"], (await remote.ListAsync(folder)).Select(entry => entry.Name).Order());
        // The kind-specific deletes refuse the wrong kind of entry.
        await Assert.ThrowsAsync<IOException>(() => remote.DeleteFileAsync(folder + "/d2"));
        await Assert.ThrowsAsync<IOException>(() => remote.DeleteEmptyDirectoryAsync(folder + "/中文_日本語.txt"));
        await remote.DeleteFileAsync(folder + "/中文_日本語.txt");
        await remote.CreateDirectoryAsync(folder + "/empty");
        await remote.DeleteEmptyDirectoryAsync(folder + "/empty");
        // DeleteAsync removes d2 even though it still holds e/f.
        await remote.DeleteAsync(folder + "/d2");
        Assert.Empty(await remote.ListAsync(folder));
        await remote.DeleteAsync(folder);
        Assert.Null(await remote.StatAsync(folder));
    }

    [Theory]
    [InlineData(RemoteProtocol.Ftp)]
    [InlineData(RemoteProtocol.Sftp)]
    public async Task TransferControlPausesAndLimitsTheRateOfARunningTransfer(RemoteProtocol protocol)
    {
        var (remote, folder) = await Servers.ConnectAsync(protocol);
        await using var _ = remote;
        var content = new byte[300_000];
        Random.Shared.NextBytes(content);
        // At 200,000 bytes per second, 300,000 bytes need at least 1.5 s, and the lower bound of
        // 1.2 s leaves slack for timing.
        var control = new TransferControl { BytesPerSecond = 200_000 };
        using (control.Activate())
        {
            var clock = Stopwatch.StartNew();
            await remote.UploadAsync(Local("src", content), folder + "/f", TransferWriteMode.CreateNew);
            Assert.InRange(clock.Elapsed.TotalSeconds, 1.2, 10);
            Assert.Equal((content.Length, (long?)content.Length), (control.Progress!.BytesProcessed, control.Progress.Length));

            // At 50,000 bytes per second the download needs about 6 s, so it is still running when
            // paused.
            control.BytesPerSecond = 50_000;
            var download = remote.DownloadAsync(folder + "/f", Local("copy"), TransferWriteMode.CreateNew);
            // This waits until progress has moved off the upload's operation and the download has
            // counted bytes, so the pause lands on the download.
            while (control.Progress.Operation == "上传数据" || control.Progress.BytesProcessed == 0) { await Task.Delay(20); }
            control.Pause();
            // The first delay lets in-flight data settle. After it the count must not move for 700
            // ms.
            await Task.Delay(300);
            var paused = control.Progress.BytesProcessed;
            await Task.Delay(700);
            Assert.Equal((true, false, paused), (control.IsPaused, download.IsCompleted, control.Progress.BytesProcessed));
            control.BytesPerSecond = 0;
            control.Resume();
            await download;
            Assert.Equal(content, File.ReadAllBytes(Local("copy")));
            control.Pause();   // a paused transfer can still be cancelled
            // The token fires while paused, so cancellation has to get through the pause.
            using var cancel = new CancellationTokenSource(500);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => remote.DownloadAsync(folder + "/f", Local("again"), TransferWriteMode.CreateNew, cancel.Token));
            // The control is resumed so that it is not left paused when the scope ends.
            control.Resume();
        }
        await control.WaitAsync(CancellationToken.None);
    }
}
