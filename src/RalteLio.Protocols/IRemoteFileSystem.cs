/*
 * Declares the operations one remote session offers: connecting, listing, stat, folder creation,
 * binary and ASCII transfers, rename, deletes and remote hashing. DeleteAsync is a default
 * interface method built only from StatAsync, ListAsync, DeleteFileAsync and
 * DeleteEmptyDirectoryAsync, so each implementation gets recursive delete from those four calls.
 */
namespace RalteLio.Protocols;

/// <summary>One remote session over FTP, FTPS or SFTP. Get one from <see cref="RemoteFileSystemFactory"/>, then connect.</summary>
public interface IRemoteFileSystem : IAsyncDisposable
{
    Task ConnectAsync(CancellationToken cancellationToken = default);
    Task<string> GetWorkingDirectoryAsync(CancellationToken ct = default);
    Task<IReadOnlyList<RemoteEntry>> ListAsync(string remotePath, CancellationToken cancellationToken = default);
    Task<RemoteEntry?> StatAsync(string remotePath, CancellationToken cancellationToken = default);
    Task CreateDirectoryAsync(string remotePath, CancellationToken cancellationToken = default);
    Task UploadAsync(string localPath, string remotePath, TransferWriteMode mode, CancellationToken cancellationToken = default);
    Task DownloadAsync(string remotePath, string localPath, TransferWriteMode mode, CancellationToken cancellationToken = default);
    Task UploadAsciiAsync(string localPath, string remotePath, CancellationToken ct = default);
    Task DownloadAsciiAsync(string remotePath, string localPath, CancellationToken ct = default);
    Task RenameAsync(string oldRemotePath, string newRemotePath, CancellationToken cancellationToken = default);
    Task DeleteFileAsync(string remotePath, CancellationToken cancellationToken = default);
    Task DeleteEmptyDirectoryAsync(string remotePath, CancellationToken cancellationToken = default);
    Task<string?> GetSha256Async(string remotePath, CancellationToken cancellationToken = default);
    void SetFileTransferMode(FileTransferMode mode);
    bool UseAscii(string path);

    /// <summary>Deletes a file, or a folder with everything in it (files first, then folders bottom-up).</summary>
    async Task DeleteAsync(string remotePath, CancellationToken cancellationToken = default)
    {
        // The validated result replaces the argument, so the root check and the child paths below
        // use it.
        remotePath = RemotePath.Validate(remotePath);
        // The root is refused before anything is listed or deleted.
        if (remotePath == "/") { throw new IOException("Not a removable directory."); }
        var entry = await StatAsync(remotePath, cancellationToken).ConfigureAwait(false)
            ?? throw new FileNotFoundException("The remote entry does not exist.");
        // Entries of kind SymbolicLink or Other also go through DeleteFileAsync, so recursion
        // descends only into entries reported as Directory.
        if (entry.Kind != RemoteEntryKind.Directory) { await DeleteFileAsync(remotePath, cancellationToken).ConfigureAwait(false); return; }
        // The listing is taken once, and each child path is built as parent + "/" + name, e.g.
        // "/a" and "b" give "/a/b". An error in any child stops the whole delete and leaves the
        // remaining entries in place.
        foreach (var child in await ListAsync(remotePath, cancellationToken).ConfigureAwait(false))
        { await DeleteAsync(remotePath + "/" + child.Name, cancellationToken).ConfigureAwait(false); }
        // Runs only after every child is gone, so the folder is empty when removed.
        await DeleteEmptyDirectoryAsync(remotePath, cancellationToken).ConfigureAwait(false);
    }
}
