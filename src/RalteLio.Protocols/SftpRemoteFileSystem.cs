/*
 * Implements remote file operations over SFTP with the SSH.NET client. The constructor parses the
 * expected SHA-256 host-key fingerprint and hooks a host-key check into the handshake, and
 * ConnectAsync turns a rejected key into ServerIdentityMismatchException. Each operation that
 * touches the session enters the shared SessionGate, requires an open connection and validates its
 * remote paths first. StatCoreAsync is the shared existence and type check that the transfer,
 * rename and delete methods run before acting, and Map converts client entries into RemoteEntry
 * values.
 */
using Renci.SshNet;
using Renci.SshNet.Common;

namespace RalteLio.Protocols;

/// <summary>
/// SFTP over SSH, whose server is known by host and port. A SHA-256 host-key pin is required, and
/// the negotiated server key is verified against it before authentication.
/// </summary>
internal sealed class SftpRemoteFileSystem : IRemoteFileSystem, IAsyncDisposable
{
    private readonly SftpClient _client;
    private readonly SessionGate _gate = new();
    /// <summary>
    /// Written by the host-key callback and read by ConnectAsync to tell a pin mismatch apart from
    /// other connection failures.
    /// </summary>
    private bool _hostKeyMismatch;

    public SftpRemoteFileSystem(ConnectionOptions options)
    {
        var expectedKey = IdentityFingerprint.ParseSsh(options.ExpectedSshHostKeySha256);
        _client = new SftpClient(
            options.Host, options.EffectivePort, options.UserName, options.Password);
        // The same timeout applies to connecting and to each SFTP operation.
        _client.ConnectionInfo.Timeout = options.Timeout;
        _client.OperationTimeout = options.Timeout;
        _client.HostKeyReceived += (_, args) =>
        {
            // A non-matching key leaves CanTrust false, so the client refuses it, and the mismatch
            // is recorded for ConnectAsync.
            args.CanTrust = IdentityFingerprint.Matches(expectedKey, args.HostKey);
            if (!args.CanTrust)
            {
                Volatile.Write(ref _hostKeyMismatch, true);
            }
        };
    }

    public async Task<string> GetWorkingDirectoryAsync(CancellationToken ct = default)
    {
        using var operation = await _gate.EnterAsync(ct).ConfigureAwait(false);
        EnsureConnected();
        return RemotePath.Validate(_client.WorkingDirectory);
    }

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        using var operation = await _gate.EnterAsync(cancellationToken).ConfigureAwait(false);
        // Calling this on an already connected client returns at once, so repeated calls do
        // nothing more.
        if (_client.IsConnected)
        {
            return;
        }
        // Cleared for each attempt, so a mismatch left over from an earlier failed connect cannot
        // relabel an unrelated failure.
        Volatile.Write(ref _hostKeyMismatch, false);
        try
        {
            await _client.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SshConnectionException exception)
            when (Volatile.Read(ref _hostKeyMismatch) && !cancellationToken.IsCancellationRequested)
        {
            // Only a connection failure that follows a rejected key, and is not caused by
            // cancellation, becomes an identity mismatch. Other exceptions propagate unchanged.
            throw new ServerIdentityMismatchException(
                "The SFTP server host key does not match the expected SHA-256 fingerprint.", exception);
        }
    }

    public async Task<IReadOnlyList<RemoteEntry>> ListAsync(
        string remotePath, CancellationToken cancellationToken = default)
    {
        using var operation = await _gate.EnterAsync(cancellationToken).ConfigureAwait(false);
        EnsureConnected();
        remotePath = RemotePath.Validate(remotePath);
        var entries = new List<RemoteEntry>();
        await foreach (var item in _client.ListDirectoryAsync(remotePath, cancellationToken).ConfigureAwait(false))
        {
            // The self and parent entries are dropped, so the result holds only real children.
            if (item.Name is not ("." or ".."))
            {
                entries.Add(Map(item));
            }
        }
        return entries;
    }

    public async Task<RemoteEntry?> StatAsync(string remotePath, CancellationToken cancellationToken = default)
    {
        using var operation = await _gate.EnterAsync(cancellationToken).ConfigureAwait(false);
        EnsureConnected();
        return await StatCoreAsync(RemotePath.Validate(remotePath), cancellationToken).ConfigureAwait(false);
    }

    public async Task CreateDirectoryAsync(string remotePath, CancellationToken cancellationToken = default)
    {
        using var operation = await _gate.EnterAsync(cancellationToken).ConfigureAwait(false);
        EnsureConnected();
        remotePath = RemotePath.Validate(remotePath);
        var existing = await StatCoreAsync(remotePath, cancellationToken).ConfigureAwait(false);
        // An existing directory counts as success, so creating it again does nothing. Any other
        // existing entry is an error rather than being replaced.
        if (existing?.Kind == RemoteEntryKind.Directory)
        {
            return;
        }
        if (existing is not null)
        {
            throw new IOException("A non-directory already exists at the destination.");
        }
        await _client.CreateDirectoryAsync(remotePath, cancellationToken).ConfigureAwait(false);
    }

    public async Task UploadAsync(
        string localPath,
        string remotePath,
        TransferWriteMode mode,
        CancellationToken cancellationToken = default)
    {
        using var operation = await _gate.EnterAsync(cancellationToken).ConfigureAwait(false);
        EnsureConnected();
        remotePath = RemotePath.Validate(remotePath);
        TransferGuards.ValidateMode(mode);
        // The local file is opened and checked before any remote lookup, so a bad local path fails
        // without a server round trip. The wrapper is given no total length here.
        await using var source = TransferControl.Wrap(TransferGuards.OpenLocalRead(localPath), "上传数据", null);
        var existing = await StatCoreAsync(remotePath, cancellationToken).ConfigureAwait(false);
        // The checks run in order: CreateNew refuses any existing entry, any existing target must
        // be a regular file, and Resume needs an existing remote file smaller than the local one.
        if (mode == TransferWriteMode.CreateNew && existing is not null)
        {
            throw new IOException("The remote destination already exists.");
        }
        if (existing is not null)
        {
            TransferGuards.RequireRegularFile(existing);
        }
        if (mode == TransferWriteMode.Resume)
        {
            if (existing is null)
            {
                throw new IOException("Resume requires an existing remote partial file.");
            }
            TransferGuards.RequirePartial(existing.Size, source.Length);
        }

        // CreateNew still fails if the file appeared after the stat, Create truncates for
        // Overwrite, and Open keeps the existing bytes for Resume.
        var fileMode = mode switch
        {
            TransferWriteMode.CreateNew => FileMode.CreateNew,
            TransferWriteMode.Overwrite => FileMode.Create,
            TransferWriteMode.Resume => FileMode.Open,
            _ => throw new ArgumentOutOfRangeException(nameof(mode)),
        };
        await using var destination = await _client
            .OpenAsync(remotePath, fileMode, FileAccess.Write, cancellationToken)
            .ConfigureAwait(false);
        if (mode == TransferWriteMode.Resume)
        {
            // The size is checked again on the open handle because the earlier stat may be stale.
            // Both streams then seek to that size, so a 40-byte remote part of a 100-byte file
            // receives bytes 40 through 99.
            var resumePosition = destination.Length;
            TransferGuards.RequirePartial(resumePosition, source.Length);
            destination.Position = resumePosition;
            source.Position = resumePosition;
        }
        // Copies in 128 KiB chunks, then flushes so buffered data is written before the handle is
        // disposed.
        await source.CopyToAsync(destination, 128 * 1024, cancellationToken).ConfigureAwait(false);
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DownloadAsync(
        string remotePath,
        string localPath,
        TransferWriteMode mode,
        CancellationToken cancellationToken = default)
    {
        using var operation = await _gate.EnterAsync(cancellationToken).ConfigureAwait(false);
        EnsureConnected();
        remotePath = RemotePath.Validate(remotePath);
        TransferGuards.ValidateMode(mode);
        // The source must exist and be a regular file before anything is opened locally, so a
        // missing or non-file source creates no local file.
        var sourceInfo = await StatCoreAsync(remotePath, cancellationToken).ConfigureAwait(false)
            ?? throw new FileNotFoundException("The remote source does not exist.");
        TransferGuards.RequireRegularFile(sourceInfo);
        await using var source = await _client
            .OpenAsync(remotePath, FileMode.Open, FileAccess.Read, cancellationToken)
            .ConfigureAwait(false);
        // The local stream is opened with the length of the open remote handle, so Resume checks
        // the partial file against that size.
        await using var destination = TransferControl.Wrap(TransferGuards.OpenLocalWrite(localPath, mode, source.Length), "下载 / 读取校验数据", source.Length);
        // Matches the read position to the write position: 0 for CreateNew and Overwrite, or the
        // existing local length for Resume.
        source.Position = destination.Position;
        // Captured before copying, so the final check compares against the size seen when the file
        // was opened.
        var sourceLength = source.Length;
        await source.CopyToAsync(destination, 128 * 1024, cancellationToken).ConfigureAwait(false);
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        // If the remote file grew or shrank during the copy, the local length differs from the
        // captured size and this throws, leaving the local file as written.
        if (destination.Length != sourceLength)
        {
            throw new IOException("Downloaded size differs from the source metadata; the remote source may have changed.");
        }
    }

    public async Task RenameAsync(
        string oldRemotePath, string newRemotePath, CancellationToken cancellationToken = default)
    {
        using var operation = await _gate.EnterAsync(cancellationToken).ConfigureAwait(false);
        EnsureConnected();
        oldRemotePath = RemotePath.Validate(oldRemotePath);
        newRemotePath = RemotePath.Validate(newRemotePath);
        // A missing source throws FileNotFoundException, and only files and directories may be
        // renamed.
        var old = await StatCoreAsync(oldRemotePath, cancellationToken).ConfigureAwait(false)
                  ?? throw new FileNotFoundException("The remote source does not exist.");
        if (old.Kind is not (RemoteEntryKind.File or RemoteEntryKind.Directory))
        {
            throw new IOException("Renaming symbolic links or special files is not supported.");
        }
        // An existing destination of any kind stops the rename before the client is called.
        if (await StatCoreAsync(newRemotePath, cancellationToken).ConfigureAwait(false) is not null)
        {
            throw new IOException("The rename destination already exists.");
        }
        await _client.RenameFileAsync(oldRemotePath, newRemotePath, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteFileAsync(string remotePath, CancellationToken cancellationToken = default)
    {
        using var operation = await _gate.EnterAsync(cancellationToken).ConfigureAwait(false);
        EnsureConnected();
        remotePath = RemotePath.Validate(remotePath);
        // Only a regular file is deleted. Directories, links and other entries throw IOException,
        // and a missing path throws FileNotFoundException.
        TransferGuards.RequireRegularFile(await StatCoreAsync(remotePath, cancellationToken).ConfigureAwait(false)
                                          ?? throw new FileNotFoundException("The remote file does not exist."));
        await _client.DeleteFileAsync(remotePath, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteEmptyDirectoryAsync(string remotePath, CancellationToken cancellationToken = default)
    {
        using var operation = await _gate.EnterAsync(cancellationToken).ConfigureAwait(false);
        EnsureConnected();
        remotePath = RemotePath.Validate(remotePath);
        // The root is refused outright. A missing path fails the same way as a non-directory,
        // because its null stat is not Directory.
        if (remotePath == "/" ||
            (await StatCoreAsync(remotePath, cancellationToken).ConfigureAwait(false))?.Kind
            != RemoteEntryKind.Directory)
        {
            throw new IOException("Not a removable directory.");
        }
        await _client.DeleteDirectoryAsync(remotePath, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>SFTP has no text mode: files always move unchanged, so every mode is accepted and none converts.</summary>
    public void SetFileTransferMode(FileTransferMode mode)
    {
        // Rejects values outside the enum, and a defined value changes nothing.
        if (!Enum.IsDefined(mode)) { throw new ArgumentOutOfRangeException(nameof(mode)); }
    }

    public bool UseAscii(string path) => false;

    /// <summary>
    /// Both ASCII variants copy bytes unchanged with CreateNew, so neither one overwrites an
    /// existing destination.
    /// </summary>
    public Task UploadAsciiAsync(string localPath, string remotePath, CancellationToken ct = default) =>
        UploadAsync(localPath, remotePath, TransferWriteMode.CreateNew, ct);

    public Task DownloadAsciiAsync(string remotePath, string localPath, CancellationToken ct = default) =>
        DownloadAsync(remotePath, localPath, TransferWriteMode.CreateNew, ct);

    /// <summary>SFTP has no standard hash command; null means the server cannot tell.</summary>
    public async Task<string?> GetSha256Async(string remotePath, CancellationToken cancellationToken = default)
    {
        using var operation = await _gate.EnterAsync(cancellationToken).ConfigureAwait(false);
        EnsureConnected();
        // The session and path are still checked, so a closed connection or invalid path raises
        // the same errors as other operations before null is returned.
        RemotePath.Validate(remotePath);
        return null;
    }

    /// <summary>
    /// Disposes the client once under the gate, after any running operation has finished.
    /// </summary>
    public ValueTask DisposeAsync() => _gate.DisposeAsync(() => _client.Dispose());

    private void EnsureConnected()
    {
        if (!_client.IsConnected)
        {
            throw new InvalidOperationException("Connect the remote session first.");
        }
    }

    private async Task<RemoteEntry?> StatCoreAsync(string remotePath, CancellationToken cancellationToken)
    {
        try
        {
            // The root and the dot names can't be split into a parent and a name, so they are
            // fetched directly.
            if (remotePath is "/" or "." or "..")
            {
                return Map(await _client.GetAsync(remotePath, cancellationToken).ConfigureAwait(false));
            }
            // Other paths are found by listing the parent and matching the name with
            // case-sensitive ordinal comparison. If nothing matches, the entry is absent.
            var (parent, name) = RemotePath.Split(remotePath);
            await foreach (var item in _client
                .ListDirectoryAsync(parent, cancellationToken)
                .ConfigureAwait(false))
            {
                if (string.Equals(item.Name, name, StringComparison.Ordinal))
                {
                    return Map(item);
                }
            }
            return null;
        }
        catch (SftpPathNotFoundException)
        {
            // A missing parent directory, or a missing path in the direct fetch, is reported as
            // absent rather than thrown.
            return null;
        }
    }

    private static RemoteEntry Map(Renci.SshNet.Sftp.ISftpFile entry)
    {
        // The flags are tested in order, so a link is always reported as SymbolicLink whatever
        // else is flagged. Anything that isn't a link, directory or regular file becomes Other.
        var kind = entry.IsSymbolicLink ? RemoteEntryKind.SymbolicLink
            : entry.IsDirectory ? RemoteEntryKind.Directory
            : entry.IsRegularFile ? RemoteEntryKind.File : RemoteEntryKind.Other;
        // A size is recorded only for regular files and is null otherwise. The write time is
        // marked as UTC, so the DateTimeOffset gets a zero offset.
        return new RemoteEntry(
            entry.Name,
            entry.FullName,
            kind,
            kind == RemoteEntryKind.File ? entry.Length : null,
            new DateTimeOffset(DateTime.SpecifyKind(entry.LastWriteTimeUtc, DateTimeKind.Utc)));
    }
}
