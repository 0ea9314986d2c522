/*
 * Implements remote file operations over FTP, explicit FTPS or implicit FTPS on one FluentFTP
 * client. The constructor sets encryption, timeouts, data-connection mode and certificate checks;
 * ConnectAsync must succeed before any other operation. Each public operation holds a lease from
 * _gate, checks the connection, validates paths with RemotePath.Validate and looks up the target
 * through StatCoreAsync before changing anything. StatCoreAsync uses MLST when the server offers
 * it and otherwise lists the parent through ListCoreAsync. The ASCII upload and download variants
 * convert text through a temporary scratch file, and per-transfer data types on the shared client
 * config are reset to binary afterwards.
 */
using System.Net.Security;
using System.Security.Authentication;
using FluentFTP;
using FluentFTP.Exceptions;

namespace RalteLio.Protocols;

internal sealed partial class FtpRemoteFileSystem : IRemoteFileSystem, IAsyncDisposable
{
    /// <summary>
    /// One client serves every operation, so its Config (the upload and download data types) is
    /// shared state that each transfer must restore.
    /// </summary>
    private readonly AsyncFtpClient _client;
    /// <summary>
    /// True for both FTPS protocols; it drives data-channel encryption and the post-connect
    /// encryption check in ConnectAsync.
    /// </summary>
    private readonly bool _requiresTls;
    private FileTransferMode _fileMode;

    public void SetFileTransferMode(FileTransferMode mode)
    {
        // Rejects integers cast to the enum that match no declared member.
        if (!Enum.IsDefined(mode)) { throw new ArgumentOutOfRangeException(nameof(mode)); }
        _fileMode = mode;
    }

    public bool UseAscii(string path) => AsciiTransfer.IsText(_fileMode, path);

    /// <summary>
    /// Every public operation enters this gate before using the client; the Core helpers take no
    /// lease themselves and are only called from methods that already hold one.
    /// </summary>
    private readonly SessionGate _gate = new();

    public FtpRemoteFileSystem(ConnectionOptions options)
    {
        _fileMode = options.FileMode;
        // Any protocol other than plain Ftp counts as TLS; unknown values are rejected by the
        // switch below anyway.
        _requiresTls = options.Protocol is not RemoteProtocol.Ftp;
        // The checked cast throws OverflowException for timeouts above int.MaxValue milliseconds,
        // e.g. 30 days = 2,592,000,000 ms; fractional milliseconds are truncated.
        var timeoutMilliseconds = checked((int)options.Timeout.TotalMilliseconds);

        _client = new AsyncFtpClient(
            options.Host,
            options.UserName,
            options.Password,
            options.EffectivePort);

        _client.Config.EncryptionMode = options.Protocol switch
        {
            RemoteProtocol.Ftp => FtpEncryptionMode.None,
            RemoteProtocol.FtpsExplicit => FtpEncryptionMode.Explicit,
            RemoteProtocol.FtpsImplicit => FtpEncryptionMode.Implicit,
            _ => throw new ArgumentOutOfRangeException(nameof(options)),
        };
        // Data connections are encrypted whenever the control channel is, and the control channel
        // stays encrypted after login rather than only during authentication.
        _client.Config.DataConnectionEncryption = _requiresTls;
        _client.Config.EncryptAuthenticationOnly = false;
        // With blanket acceptance off, the ValidateCertificate handler below decides every
        // certificate.
        _client.Config.ValidateAnyCertificate = false;
        _client.Config.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
        // The same timeout applies to control and data connections, for connect, read and write
        // alike.
        _client.Config.ConnectTimeout = timeoutMilliseconds;
        _client.Config.ReadTimeout = timeoutMilliseconds;
        _client.Config.WriteTimeout = timeoutMilliseconds;
        _client.Config.DataConnectionConnectTimeout = timeoutMilliseconds;
        _client.Config.DataConnectionReadTimeout = timeoutMilliseconds;
        _client.Config.DataConnectionWriteTimeout = timeoutMilliseconds;
        // Any mode other than Active or ExtendedPassive, including plain passive, falls back to
        // PASV.
        _client.Config.DataConnectionType = options.FtpMode switch
        {
            FtpConnectionMode.Active => FtpDataConnectionType.AutoActive,
            FtpConnectionMode.ExtendedPassive => FtpDataConnectionType.EPSV,
            _ => FtpDataConnectionType.PASV,
        };
        // Listing times are converted to UTC, which Map relies on when it marks Modified as Utc.
        _client.Config.TimeConversion = FtpDate.UTC;
        // Logging is off, and host, user name and password are kept out of any log output.
        _client.Config.LogToConsole = false;
        _client.Config.LogHost = false;
        _client.Config.LogUserName = false;
        _client.Config.LogPassword = false;
        // A malformed pin throws from ParseTls here, in the constructor, before any connection is
        // attempted.
        var certificatePin = options.ExpectedTlsCertificateSha256 is null
            ? null
            : IdentityFingerprint.ParseTls(options.ExpectedTlsCertificateSha256);
        // Without a pin only a certificate with no policy errors is accepted; with a pin,
        // acceptance depends solely on the SHA-256 of the raw certificate equalling the pin, so
        // chain or name errors are ignored.
        _client.ValidateCertificate += (_, args) =>
        {
            args.Accept = certificatePin is null
                ? args.PolicyErrors == SslPolicyErrors.None
                : args.Certificate is not null &&
                  IdentityFingerprint.Matches(certificatePin, args.Certificate.GetRawCertData());
            // Only a pin mismatch sets the flag, which lets ConnectAsync tell it apart from other
            // TLS failures.
            if (certificatePin is not null && !args.Accept) { Volatile.Write(ref _certificateMismatch, true); }
        };
    }

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // The lease is held until the method returns.
        using var operation = await _gate.EnterAsync(cancellationToken).ConfigureAwait(false);
        if (!_client.IsConnected)
        {
            // Cleared so a mismatch recorded on an earlier attempt cannot relabel this attempt's
            // failure.
            Volatile.Write(ref _certificateMismatch, false);
            // The filter rewraps only a flagged pin mismatch that is not a cancellation; every
            // other AuthenticationException propagates unchanged.
            try { await _client.Connect(cancellationToken).ConfigureAwait(false); }
            catch (AuthenticationException exception)
                when (Volatile.Read(ref _certificateMismatch) && !cancellationToken.IsCancellationRequested)
            {
                throw new ServerIdentityMismatchException(
                    "The FTPS server certificate does not match the expected SHA-256 fingerprint.", exception);
            }
            // A fresh session may reach a server with different MLST support, so the cached
            // conclusion is dropped.
            _singleInfoUnsupported = false;
        }

        // Runs even when already connected, so an FTPS session that ends up unencrypted is never
        // used.
        if (_requiresTls && !_client.IsEncrypted)
        {
            throw new AuthenticationException("The FTPS control channel was not encrypted.");
        }
    }

    public async Task<IReadOnlyList<RemoteEntry>> ListAsync(
        string remotePath,
        CancellationToken cancellationToken = default)
    {
        using var operation = await _gate.EnterAsync(cancellationToken).ConfigureAwait(false);
        EnsureConnected();
        return await ListCoreAsync(RemotePath.Validate(remotePath), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the path does not exist.
    /// </summary>
    public async Task<RemoteEntry?> StatAsync(string remotePath, CancellationToken cancellationToken = default)
    {
        using var operation = await _gate.EnterAsync(cancellationToken).ConfigureAwait(false);
        EnsureConnected();
        return await StatCoreAsync(RemotePath.Validate(remotePath), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Succeeds without action when a directory already exists; any other entry at that path
    /// throws.
    /// </summary>
    public async Task CreateDirectoryAsync(string remotePath, CancellationToken cancellationToken = default)
    {
        using var operation = await _gate.EnterAsync(cancellationToken).ConfigureAwait(false);
        EnsureConnected();
        remotePath = RemotePath.Validate(remotePath);
        var existing = await StatCoreAsync(remotePath, cancellationToken).ConfigureAwait(false);
        if (existing?.Kind is RemoteEntryKind.Directory) { return; }
        if (existing is not null) { throw new IOException("A non-directory already exists at the destination."); }
        // The false argument asks FluentFTP not to create missing parent directories, and a false
        // result becomes an IOException.
        if (!await _client.CreateDirectory(remotePath, false, cancellationToken).ConfigureAwait(false))
        {
            throw new IOException("The FTP server did not create the directory.");
        }
    }

    public Task UploadAsync(string localPath, string remotePath, TransferWriteMode mode, CancellationToken cancellationToken = default) => UploadCoreAsync(localPath, remotePath, mode, ascii: false, cancellationToken);

    /// <summary>
    /// The whole local file is normalized into a uniquely named scratch file first, then uploaded
    /// with ASCII type in CreateNew mode, so an existing remote file always fails; the lease is
    /// taken only inside UploadCoreAsync, after normalization.
    /// </summary>
    public async Task UploadAsciiAsync(string localPath, string remotePath, CancellationToken ct = default)
    {
        var scratch = Path.Combine(Path.GetTempPath(), "raltelio-ascii-" + Guid.NewGuid().ToString("N"));
        try
        {
            await using (var input = TransferGuards.OpenLocalRead(localPath))
            await using (var output = new FileStream(scratch, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
                await AsciiTransfer.NormalizeAsync(input, output, upload: true, ct).ConfigureAwait(false);
            // The finally deletes the scratch file whether the upload succeeded or threw.
            await UploadCoreAsync(scratch, remotePath, TransferWriteMode.CreateNew,
                ascii: true, ct).ConfigureAwait(false);
        }
        finally { File.Delete(scratch); }
    }

    private async Task UploadCoreAsync(
        string localPath,
        string remotePath,
        TransferWriteMode mode,
        bool ascii,
        CancellationToken cancellationToken)
    {
        // Order matters: lease, connection, path and mode checks, opening the local source, then
        // the remote lookup that decides whether the write mode is allowed.
        using var operation = await _gate.EnterAsync(cancellationToken).ConfigureAwait(false);
        EnsureConnected();
        remotePath = RemotePath.Validate(remotePath);
        TransferGuards.ValidateMode(mode);
        // Opening the local file before any remote call makes a missing local file fail without
        // touching the server.
        await using var source = TransferControl.Wrap(TransferGuards.OpenLocalRead(localPath), "上传数据");

        var existing = await StatCoreAsync(remotePath, cancellationToken).ConfigureAwait(false);
        // CreateNew is checked here and again by FluentFTP through FtpRemoteExists.Skip.
        if (mode is TransferWriteMode.CreateNew && existing is not null)
        {
            throw new IOException("The remote destination already exists.");
        }
        // Overwrite and Resume may only replace a regular file.
        if (existing is not null) { TransferGuards.RequireRegularFile(existing); }
        if (mode is TransferWriteMode.Resume)
        {
            // Resume needs the remote partial file and compares its size with the local length
            // through RequirePartial.
            if (existing is null) { throw new IOException("Resume requires an existing remote partial file."); }
            TransferGuards.RequirePartial(existing.Size, source.Length);
        }
        // If a file appears between the lookup and the upload, Skip leaves it untouched and the
        // Skipped status below turns that into an IOException.
        var existsMode = mode switch
        {
            TransferWriteMode.CreateNew => FtpRemoteExists.Skip,
            TransferWriteMode.Overwrite => FtpRemoteExists.Overwrite,
            TransferWriteMode.Resume => FtpRemoteExists.Resume,
            _ => throw new ArgumentOutOfRangeException(nameof(mode)),
        };
        // Set on the shared config and reset to Binary in the finally, so the next transfer starts
        // binary even after a failure.
        _client.Config.UploadDataType = ascii ? FtpDataType.ASCII : FtpDataType.Binary;
        try
        {
            // The false argument stops FluentFTP from creating missing remote directories; null
            // means no progress callback.
            var status = await _client.UploadStream(source, remotePath, existsMode, false,
                null, cancellationToken).ConfigureAwait(false);
            // Checked after the call so a cancelled transfer is never reported as success.
            cancellationToken.ThrowIfCancellationRequested();
            if (status == FtpStatus.Skipped)
            {
                throw new IOException("The FTP upload was skipped because the destination already exists.");
            }
            if (status != FtpStatus.Success)
            {
                throw new IOException("The FTP upload did not complete successfully.");
            }
        }
        finally { _client.Config.UploadDataType = FtpDataType.Binary; }
    }

    public Task DownloadAsync(
        string remotePath,
        string localPath,
        TransferWriteMode mode,
        CancellationToken cancellationToken = default)
    {
        return DownloadCoreAsync(remotePath, localPath, mode, ascii: false, cancellationToken);
    }

    /// <summary>
    /// The remote file is downloaded in ASCII into a scratch file first; the local output is opened
    /// in CreateNew mode only after that download succeeds, then filled by normalizing the scratch
    /// copy, which the finally deletes.
    /// </summary>
    public async Task DownloadAsciiAsync(string remotePath, string localPath, CancellationToken ct = default)
    {
        var scratch = Path.Combine(Path.GetTempPath(), "raltelio-ascii-" + Guid.NewGuid().ToString("N"));
        try
        {
            await DownloadCoreAsync(remotePath, scratch, TransferWriteMode.CreateNew, ascii: true,
                ct).ConfigureAwait(false);
            await using var input = TransferGuards.OpenLocalRead(scratch);
            await using var output = TransferGuards.OpenLocalWrite(
                localPath, TransferWriteMode.CreateNew, null);
            await AsciiTransfer.NormalizeAsync(input, output, upload: false, ct).ConfigureAwait(false);
        }
        finally { File.Delete(scratch); }
    }

    private async Task DownloadCoreAsync(
        string remotePath,
        string localPath,
        TransferWriteMode mode,
        bool ascii,
        CancellationToken cancellationToken)
    {
        // The source must exist and be a regular file before any local file is opened.
        using var operation = await _gate.EnterAsync(cancellationToken).ConfigureAwait(false);
        EnsureConnected();
        remotePath = RemotePath.Validate(remotePath);
        TransferGuards.ValidateMode(mode);
        var source = await StatCoreAsync(remotePath, cancellationToken).ConfigureAwait(false)
            ?? throw new FileNotFoundException("The remote source does not exist.");
        TransferGuards.RequireRegularFile(source);
        // The remote size is passed to both the local open and the wrapper; it is null when the
        // listing gave no size.
        await using var destination = TransferControl.Wrap(
            TransferGuards.OpenLocalWrite(localPath, mode, source.Size),
            "下载 / 读取校验数据", source.Size);

        // FluentFTP starts resume at destination.Position exactly.
        _client.Config.DownloadDataType = ascii ? FtpDataType.ASCII : FtpDataType.Binary;
        // Data type is reset in the finally before the result is judged, so every exit leaves the
        // client binary.
        bool completed;
        try
        {
            // The restart offset is whatever position OpenLocalWrite left the stream at.
            completed = await _client.DownloadStream(destination, remotePath, destination.Position,
                null, cancellationToken).ConfigureAwait(false);
        }
        finally { _client.Config.DownloadDataType = FtpDataType.Binary; }
        // Cancellation is rechecked so a cancelled download is never reported as complete.
        cancellationToken.ThrowIfCancellationRequested();
        if (!completed)
        {
            throw new IOException("The FTP download did not complete successfully.");
        }
        // Flush the stream before reading its Length; ASCII conversion may shrink the file.
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        // Only binary downloads are size-checked, and only when the remote size is known; e.g.
        // metadata 1000 bytes and a local length of 990 throws.
        if (!ascii && source.Size is { } expected && destination.Length != expected)
        { throw new IOException("Downloaded size differs from the source metadata; the remote source may have changed."); }
    }

    public async Task RenameAsync(
        string oldRemotePath,
        string newRemotePath,
        CancellationToken cancellationToken = default)
    {
        // Both paths are validated before either is looked up.
        using var operation = await _gate.EnterAsync(cancellationToken).ConfigureAwait(false);
        EnsureConnected();
        oldRemotePath = RemotePath.Validate(oldRemotePath);
        newRemotePath = RemotePath.Validate(newRemotePath);
        var oldEntry = await StatCoreAsync(oldRemotePath, cancellationToken).ConfigureAwait(false)
            ?? throw new FileNotFoundException("The remote source does not exist.");
        // Links and other entry kinds are refused; only files and directories are renamed.
        if (oldEntry.Kind is not (RemoteEntryKind.File or RemoteEntryKind.Directory))
        { throw new IOException("Renaming symbolic links or special files is not supported."); }
        // The destination is looked up before the rename is sent, so an existing destination
        // throws.
        if (await StatCoreAsync(newRemotePath, cancellationToken).ConfigureAwait(false) is not null)
        { throw new IOException("The rename destination already exists."); }
        await _client.Rename(oldRemotePath, newRemotePath, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteFileAsync(string remotePath, CancellationToken cancellationToken = default)
    {
        using var operation = await _gate.EnterAsync(cancellationToken).ConfigureAwait(false);
        EnsureConnected();
        remotePath = RemotePath.Validate(remotePath);
        var entry = await StatCoreAsync(remotePath, cancellationToken).ConfigureAwait(false)
            ?? throw new FileNotFoundException("The remote file does not exist.");
        // Directories, links and special entries cannot be removed through this method.
        TransferGuards.RequireRegularFile(entry);
        await _client.DeleteFile(remotePath, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteEmptyDirectoryAsync(string remotePath, CancellationToken cancellationToken = default)
    {
        using var operation = await _gate.EnterAsync(cancellationToken).ConfigureAwait(false);
        EnsureConnected();
        remotePath = RemotePath.Validate(remotePath);
        // Root is refused outright; a missing path gives a null Kind, which also fails the
        // Directory test and throws.
        if (remotePath == "/" || (await StatCoreAsync(remotePath, cancellationToken).ConfigureAwait(false))?.Kind
                != RemoteEntryKind.Directory)
        { throw new IOException("Not a removable directory."); }
        // RMD is sent as a raw command and its reply is checked directly.
        var reply = await _client.Execute("RMD " + remotePath, cancellationToken).ConfigureAwait(false);
        if (!reply.Success) { throw new IOException("Directory removal rejected."); }
    }

    /// <summary>
    /// Returns null when SHA-256 is not advertised, the path is missing, the command fails or the
    /// reply is malformed; a non-regular entry throws instead.
    /// </summary>
    public async Task<string?> GetSha256Async(string remotePath, CancellationToken cancellationToken = default)
    {
        using var operation = await _gate.EnterAsync(cancellationToken).ConfigureAwait(false);
        EnsureConnected();
        remotePath = RemotePath.Validate(remotePath);
        // Checked against the client's advertised algorithms before any command is sent.
        if (!_client.HashAlgorithms.HasFlag(FtpHashAlgorithm.SHA256))
        {
            return null;
        }

        var entry = await StatCoreAsync(remotePath, cancellationToken).ConfigureAwait(false);
        if (entry is null) { return null; }
        TransferGuards.RequireRegularFile(entry);
        try
        {
            var hash = await _client.GetChecksum(
                remotePath,
                FtpHashAlgorithm.SHA256,
                cancellationToken).ConfigureAwait(false);
            // Accepted only as exactly 64 hex digits, e.g. a 62-character or non-hex value yields
            // null; letter case is returned as the server sent it.
            return hash.IsValid && hash.Algorithm == FtpHashAlgorithm.SHA256 &&
                   hash.Value.Length == 64 &&
                   hash.Value.All(Uri.IsHexDigit)
                ? hash.Value
                : null;
        }
        catch (FtpCommandException)
        {
            // Advertised HASH can still fail for a directory, inaccessible path or transient FTP
            // state. The file integrity command must therefore not poison the control session.
            return null;
        }
        catch (NotSupportedException)
        {
            // Also treated as "no hash available" rather than a failure.
            return null;
        }
    }

    public async Task<string> GetWorkingDirectoryAsync(CancellationToken ct = default)
    {
        using var operation = await _gate.EnterAsync(ct).ConfigureAwait(false);
        EnsureConnected();
        // The server's reply passes through Validate, so a trailing slash is trimmed while "/"
        // stays "/".
        return RemotePath.Validate(await _client.GetWorkingDirectory(ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Only checks the client's flag; it never reconnects.
    /// </summary>
    private void EnsureConnected()
    {
        if (!_client.IsConnected) { throw new InvalidOperationException("Connect the remote session first."); }
    }

    /// <summary>
    /// An empty first listing could mean an empty directory or a silent failure, so the method
    /// changes into the path, forces a LIST and accepts the empty result only if the server's reply
    /// was a success.
    /// </summary>
    private async Task<IReadOnlyList<RemoteEntry>> ListCoreAsync(string remotePath, CancellationToken cancellationToken)
    {
        var entries = await _client.GetListing(remotePath, FtpListOption.AllFiles, cancellationToken)
            .ConfigureAwait(false);
        if (entries.Length == 0)
        {
            // The previous working directory is saved so the finally can restore it.
            var previous = await _client.GetWorkingDirectory(cancellationToken).ConfigureAwait(false);
            try
            {
                await _client.SetWorkingDirectory(remotePath, cancellationToken).ConfigureAwait(false);
                entries = await _client.GetListing(remotePath, FtpListOption.ForceList | FtpListOption.NoPath,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (!_client.LastReply.Success)
                {
                    throw new IOException("FTP directory listing was rejected; an empty directory could not be confirmed.");
                }
            }
            finally
            {
                // Restoring is skipped after a disconnect so a second error cannot mask the first.
                if (_client.IsConnected)
                {
                    await _client.SetWorkingDirectory(previous, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        // "." and ".." are dropped so callers see only real children.
        return entries
            .Where(entry => entry.Name is not "." and not "..")
            .Select(Map)
            .ToArray();
    }

    // Some FTP servers do not support the non-standard single-file MLSD extension. Cache that
    // conclusion per session so metadata refresh does not fail after each successful upload; the
    // fallback below still uses a standard directory-scoped MLSD/list.
    private bool _singleInfoUnsupported;

    /// <summary>
    /// MLST is tried only when offered and not already found unsupported; failing or mismatching
    /// answers fall through to a listing of the parent.
    /// </summary>
    private async Task<RemoteEntry?> StatCoreAsync(string remotePath, CancellationToken cancellationToken)
    {
        if (!_singleInfoUnsupported && _client.HasFeature(FtpCapability.MLST))
        {
            var direct = await _client.GetObjectInfo(remotePath, token: cancellationToken)
                .ConfigureAwait(false);
            if (direct is not null)
            {
                // The direct answer is used only when the reply carries a "type=" fact and its
                // name equals the requested path ignoring trailing slashes; FullPath is then set
                // to the requested form.
                if (_client.LastReply.InfoMessages?.Contains("type=", StringComparison.OrdinalIgnoreCase) == true &&
                    string.Equals(direct.FullName?.TrimEnd('/'), remotePath.TrimEnd('/'), StringComparison.Ordinal))
                { return Map(direct) with { FullPath = remotePath }; }
            }
            // 500, 502 and 504 mark the command as unsupported for the rest of the session.
            if (_client.LastReply.Code is "500" or "502" or "504") { _singleInfoUnsupported = true; }
        }
        // These names have no parent entry to match, so they are checked with DirectoryExists and
        // carry no size or time.
        if (remotePath is "/" or "." or "..")
        {
            return await _client.DirectoryExists(remotePath, cancellationToken).ConfigureAwait(false)
                ? new RemoteEntry(remotePath, remotePath, RemoteEntryKind.Directory, null, null)
                : null;
        }

        // e.g. "/data/a.txt" lists "/data" and looks for "a.txt"; a bare "a.txt" lists ".".
        var (parent, name) = RemotePath.Split(remotePath);
        var siblings = await ListCoreAsync(parent, cancellationToken).ConfigureAwait(false);
        // Names compare case-sensitively; no match gives null.
        return siblings.FirstOrDefault(entry => string.Equals(entry.Name, name, StringComparison.Ordinal));
    }

    private static RemoteEntry Map(FtpListItem item)
    {
        var kind = item.Type switch
        {
            FtpObjectType.File => RemoteEntryKind.File,
            FtpObjectType.Directory => RemoteEntryKind.Directory,
            FtpObjectType.Link => RemoteEntryKind.SymbolicLink,
            _ => RemoteEntryKind.Other,
        };
        // A time is reported only when the raw entry has a "modify=" fact and parsed to a real
        // value; it is stamped UTC to match the client's TimeConversion.
        DateTimeOffset? modified = item.Input?.Contains("modify=", StringComparison.OrdinalIgnoreCase) == true &&
                                   item.Modified != DateTime.MinValue
            ? new DateTimeOffset(DateTime.SpecifyKind(item.Modified, DateTimeKind.Utc))
            : null;
        // Size is kept only for files with a non-negative size; directories, links and unknown
        // sizes give null.
        return new RemoteEntry(
            item.Name,
            item.FullName,
            kind,
            kind == RemoteEntryKind.File && item.Size >= 0 ? item.Size : null,
            modified);
    }
}
