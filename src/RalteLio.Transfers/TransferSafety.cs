/*
 * Guards paths and reads metadata for the transfer executor. Remote paths must be absolute and
 * '/'-separated, with no backslashes, control characters, or empty, "." or ".." segments. Local
 * paths must resolve inside the chosen root, contain no reparse point anywhere on the chain, and
 * use names Windows accepts. ValidateItem combines these checks to confirm that a queued item
 * still matches its root-plus-relative anchor. The metadata readers return null for missing
 * entries and can attach an uppercase hex SHA-256, downloading to a temporary file when the server
 * returns no hash.
 */
using System.Security.Cryptography;
using RalteLio.Core;
using RalteLio.Protocols;

namespace RalteLio.Transfers;

internal static class TransferSafety
{
    /// <summary>
    /// Returns the root without trailing slashes. For example, "/data/" becomes "/data", while
    /// "/data//x" throws because one of its segments is empty.
    /// </summary>
    public static string RemoteRoot(string root)
    {
        if (string.IsNullOrEmpty(root) || !root.StartsWith('/') || root.Contains('\\') || root.Any(char.IsControl))
            throw new IOException("An absolute remote root with '/' separators is required.");
        root = root.TrimEnd('/');
        // A root made only of slashes trims to empty and is returned as "/".
        if (root.Length == 0) return "/";
        if (root[1..].Split('/').Any(part => part is "" or "." or ".."))
            throw new IOException("Remote root contains ambiguous or traversal segments.");
        return root;
    }

    /// <summary>
    /// Backslashes and control characters are rejected before normalization, so they cannot be read
    /// as separators on either side.
    /// </summary>
    public static string Relative(string relative)
    {
        if (relative.Contains('\\') || relative.Any(char.IsControl)) throw new IOException("Ambiguous remote file name or path separators.");
        return SafeRelativePath.Normalize(relative, false);
    }
    /// <summary>
    /// For a root of "/", the result is "/" plus the relative path, which avoids a doubled slash.
    /// For "/a", the result is "/a/" plus the relative path.
    /// </summary>
    public static string RemoteJoin(string root, string relative) => (RemoteRoot(root) == "/" ? "" : RemoteRoot(root)) + "/" + Relative(relative);

    /// <summary>
    /// Returns the full path without a trailing separator. It throws if the path does not exist as
    /// a directory or if it or any ancestor is a reparse point.
    /// </summary>
    public static string LocalRoot(string root)
    {
        var absolute = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        CheckLocalChain(absolute);
        if (!Directory.Exists(absolute)) throw new IOException("The selected local root must already be an ordinary directory.");
        return absolute;
    }
    public static string LocalJoin(string root, string relative)
    {
        root = LocalRoot(root);
        relative = Relative(relative);
        // Every segment must be a valid Windows name before it is joined, because the same
        // relative path names a local file on download.
        foreach (var part in relative.Split('/')) RequireWindowsName(part);
        var absolute = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        RequireLocalWithin(root, absolute);
        CheckLocalChain(absolute);
        return absolute;
    }
    public static void RequireLocalWithin(string root, string path)
    {
        var r = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
        // A path on another drive comes back fully qualified. A path outside the root starts with
        // "..". For example, root C:\a and path C:\b give "..\b", which throws.
        if (Path.IsPathFullyQualified(r) || r == ".." || r.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new IOException("Local path escapes the selected root.");
    }
    public static void RequireWindowsName(string name)
    {
        // Names ending in a dot or space are rejected along with the characters Windows forbids.
        if (name.Length == 0 || name is "." or ".." || name.Any(ch => ch < 32 || "<>:\"/\\|?*".Contains(ch)) || name.EndsWith('.') || name.EndsWith(' '))
            throw new IOException("A remote name cannot be represented safely on Windows.");
        // The stem is the part before the first dot, so "con.txt" is checked as CON and rejected.
        var stem = name.Split('.')[0].ToUpperInvariant();
        // COM and LPT followed by a digit 1 to 9 or a superscript 1, 2 or 3 are device names.
        // "COM10" has a five-character stem and passes.
        if (stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" ||
            (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && stem[3] is >= '1' and <= '9' or '\u00b2' or '\u00b3' or '\u00b9'))
            throw new IOException("A remote name is a reserved Windows device name.");
    }
    public static void CheckLocalChain(string path)
    {
        var full = Path.GetFullPath(path);
        // Walks from the path up to the drive root. Missing components are skipped, so a path that
        // does not exist yet can still be checked.
        for (string? current = full; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Local symbolic links or junctions are not supported.");
            // The leaf itself may be a file, but every existing ancestor must be a directory.
            if (current != full && (attributes & FileAttributes.Directory) == 0) throw new IOException("A local path ancestor is not a directory.");
        }
    }
    /// <summary>
    /// For example, "/a/b/c" with includeLeaf false stats "/" and then "/a" and "/a/b". With
    /// allowMissing true, the first missing entry returns false instead of throwing.
    /// </summary>
    public static async Task<bool> CheckRemoteChainAsync(IRemoteFileSystem remote, string path, bool includeLeaf, bool allowMissing, CancellationToken ct)
    {
        // RemoteRoot both validates the segments and removes trailing slashes before the path is
        // split.
        path = RemoteRoot(path);
        var parts = path == "/" ? Array.Empty<string>() : path[1..].Split('/');
        var current = "/";
        if (await remote.StatAsync("/", ct).ConfigureAwait(false) is not { Kind: RemoteEntryKind.Directory }) throw new IOException("Remote root is not an accessible ordinary directory.");
        var count = includeLeaf ? parts.Length : Math.Max(0, parts.Length - 1);
        for (var i = 0; i < count; i++)
        {
            current = current == "/" ? "/" + parts[i] : current + "/" + parts[i];
            var entry = await remote.StatAsync(current, ct).ConfigureAwait(false);
            if (entry is null && allowMissing) return false;
            if (entry is not { Kind: RemoteEntryKind.Directory }) throw new IOException("A remote parent is missing, a link, or not an ordinary directory.");
        }
        return true;
    }
    public static void ValidateItem(TransferItem item, TransferPolicySnapshot policy)
    {
        if (item.NeedsPlanning) throw new IOException("Download selection must be resolved before execution.");
        // The policy must be for the same direction as the item.
        if (item.Id == Guid.Empty || item.Direction != policy.Direction)
            throw new IOException("Invalid item identity or policy direction.");
        // Remote paths must match exactly, while the local comparison for downloads ignores case.
        if (!string.Equals(RemoteJoin(item.RemoteRoot, item.RelativePath), item.RemotePath, StringComparison.Ordinal))
            throw new IOException("Remote target no longer matches its anchored relative path.");
        LocalRoot(item.LocalRoot); RequireLocalWithin(item.LocalRoot, item.LocalPath); CheckLocalChain(item.LocalPath);
        if (item.Direction == TransferDirection.Download && !string.Equals(LocalJoin(item.LocalRoot, item.RelativePath), Path.GetFullPath(item.LocalPath), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Local target no longer matches its anchored relative path.");
        if (!Enum.IsDefined(item.Source.Kind) || item.Target.Presence == TargetPresence.Unknown) throw new IOException("Unknown source or target cannot be queued.");
        // A present target must have the same kind as the source. Otherwise the preview has to be
        // redone.
        if (item.Target.Presence == TargetPresence.Present && item.Target.Metadata?.Kind != item.Source.Kind) throw new IOException("File and directory conflicts require a new preview.");
    }
    public static async Task<EntryMetadata?> LocalMetadataAsync(string path, CancellationToken ct, bool computeHash = false, bool requireCaseExact = false)
    {
        CheckLocalChain(path);
        FileAttributes attributes;
        try { attributes = File.GetAttributes(path); } catch (FileNotFoundException) { return null; } catch (DirectoryNotFoundException) { return null; }
        // The parent directory is listed using the file name as a pattern, and an ordinal name
        // match is required. On a case-insensitive disk, a name differing only in case is found by
        // the attribute read but fails this check.
        if (requireCaseExact && !Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(Path.GetFullPath(path))!, Path.GetFileName(path)).Any(entry => Path.GetFileName(entry) == Path.GetFileName(path)))
            throw new IOException("The local name differs from the requested name only by letter case.");
        // Directories carry no size.
        if ((attributes & FileAttributes.Directory) != 0) return new EntryMetadata(EntryKind.Directory, null, new DateTimeOffset(Directory.GetLastWriteTimeUtc(path)));
        var info = new FileInfo(path); var beforeLength = info.Length; var beforeTime = info.LastWriteTimeUtc;
        if (!computeHash) return new EntryMetadata(EntryKind.File, beforeLength, new DateTimeOffset(beforeTime), TimeSpan.FromTicks(1));
        // The length and write time are read before hashing and compared afterwards, so a file
        // written during the hash throws instead of returning a mixed result.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
        var after = new FileInfo(path);
        if (beforeLength != after.Length || beforeTime != after.LastWriteTimeUtc)
            throw new IOException("Local file changed while it was being observed.");
        return new EntryMetadata(EntryKind.File, beforeLength, new DateTimeOffset(beforeTime),
            TimeSpan.FromTicks(1), true, new ContentFingerprint("SHA256", hash, true));
    }

    public static async Task<EntryMetadata?> RemoteMetadataAsync(IRemoteFileSystem remote, string path, CancellationToken ct, bool computeHash = false, bool requireCaseExact = false)
    {
        var entry = await remote.StatAsync(path, ct).ConfigureAwait(false);
        if (entry is null) return null;
        // The name returned by stat must equal the last path segment exactly.
        if (requireCaseExact && entry.Name != path[(path.LastIndexOf('/') + 1)..]) throw new IOException("The remote name differs from the requested name only by letter case.");
        // Links and special remote entries throw rather than being mapped to a file or directory.
        var kind = entry.Kind switch { RemoteEntryKind.File => EntryKind.File, RemoteEntryKind.Directory => EntryKind.Directory, _ => throw new IOException("Remote links and special files are not supported.") };
        var metadata = new EntryMetadata(kind, entry.Size, entry.Modified, entry.Modified is null ? null : TimeSpan.FromSeconds(1), entry.Modified is not null);
        if (!computeHash || kind != EntryKind.File) return metadata;
        var hash = await remote.GetSha256Async(path, ct).ConfigureAwait(false);
        // When the server returns no hash, the file is downloaded to a fresh temporary path and
        // hashed locally. The finally block deletes that copy whether or not the hash succeeds.
        if (hash is null)
        {
            var scratch = NewVerificationPath();
            try
            {
                await remote.DownloadAsync(path, scratch, TransferWriteMode.CreateNew, ct).ConfigureAwait(false);
                hash = (await LocalMetadataAsync(scratch, ct, true).ConfigureAwait(false))!.Hash!.Value;
            }
            finally { TryDeleteVerification(scratch); }
        }
        // The hash is uppercased to match the form Convert.ToHexString produces for local hashes.
        return metadata with { Hash = new ContentFingerprint("SHA256", hash.ToUpperInvariant(), true) };
    }
    /// <summary>
    /// Uppercase hex of the UTF-8 bytes. For example, "A" gives "41".
    /// </summary>
    public static string Hex(string value) => Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Two nulls count as the same, and directories are the same when their kinds match. Files need
    /// equal size and time and SHA-256 hashes on both sides, so a file without a hash never counts
    /// as the same.
    /// </summary>
    public static bool Same(EntryMetadata? before, EntryMetadata? after)
    {
        if (before is null || after is null) return before is null && after is null;
        if (before.Kind != after.Kind) return false; if (before.Kind == EntryKind.Directory) return true;
        return before.Size == after.Size && before.ModifiedAt == after.ModifiedAt &&
            before.Hash?.Algorithm == "SHA256" && after.Hash?.Algorithm == "SHA256" &&
            string.Equals(before.Hash.Value, after.Hash.Value, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Unlike Same, this ignores the modification time, because a staging file gets a new time
    /// while holding identical bytes.
    /// </summary>
    public static bool SameContent(EntryMetadata before, EntryMetadata after) =>
        before.Kind == EntryKind.File && after.Kind == EntryKind.File && before.Size == after.Size &&
        before.Hash?.Algorithm == "SHA256" && after.Hash?.Algorithm == "SHA256" &&
        string.Equals(before.Hash.Value, after.Hash.Value, StringComparison.OrdinalIgnoreCase);

    public static TargetObservation Observe(EntryMetadata? metadata) => metadata is null ? new(TargetPresence.Missing) : new(TargetPresence.Present, metadata);
    /// <summary>
    /// Each call returns a new GUID-named path under a shared temp folder. The folder's chain is
    /// checked before it is created.
    /// </summary>
    public static string NewVerificationPath()
    {
        var root = Path.Combine(Path.GetTempPath(), "RalteLioVerification");
        CheckLocalChain(root); Directory.CreateDirectory(root);
        return Path.Combine(root, Guid.NewGuid().ToString("N") + ".bin");
    }
    internal static void TryDeleteVerification(string path)
    {
        // Only I/O and access errors are swallowed, so a failed cleanup does not hide the error
        // that ended the download.
        try { CheckLocalChain(path); File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
