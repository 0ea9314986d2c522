/*
 * Guards local file transfers. A local path is resolved to its full form and refused if any
 * existing component is a reparse point. Write streams are opened according to the transfer mode,
 * and Resume positions the stream at the end of a shorter existing file.
 */
using System;
using System.IO;

namespace RalteLio.Protocols;

/// <summary>Shared local transfer guards.</summary>
internal static class TransferGuards
{
    public static void ValidateMode(TransferWriteMode mode)
    {
        if (!Enum.IsDefined<TransferWriteMode>(mode))
        {
            throw new ArgumentOutOfRangeException(nameof(mode));
        }
    }

    public static void RequireRegularFile(RemoteEntry entry)
    {
        if (entry.Kind != RemoteEntryKind.File)
        {
            throw new IOException("Only regular remote files are supported for this operation.");
        }
    }

    /// <summary>
    /// Passes only a known length from 0 up to one less than the source. For example, a 40-byte
    /// target with a 100-byte source resumes at 40, while 100 with 100 throws, because equal sizes
    /// can still hide different content.
    /// </summary>
    public static void RequirePartial(long? targetLength, long sourceLength)
    {
        if (targetLength is null || targetLength.Value < 0 || targetLength.Value >= sourceLength)
        {
            throw new IOException("Resume requires a known existing partial file shorter than the source; equal size does not prove equal content.");
        }
    }

    public static FileStream OpenLocalRead(string localPath)
    {
        var fullPath = ValidateLocalPath(localPath);
        return new FileStream(
            fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
    }

    public static FileStream OpenLocalWrite(string localPath, TransferWriteMode mode, long? sourceLength)
    {
        var fullPath = ValidateLocalPath(localPath);
        ValidateMode(mode);
        // Overwrite truncates through Create, and Resume uses Open, so a missing local file throws
        // instead of being created.
        var fileMode = mode switch
        {
            TransferWriteMode.CreateNew => FileMode.CreateNew,
            TransferWriteMode.Overwrite => FileMode.Create,
            TransferWriteMode.Resume => FileMode.Open,
            _ => throw new ArgumentOutOfRangeException(nameof(mode)),
        };
        var stream = new FileStream(
            fullPath, fileMode, FileAccess.Write, FileShare.None, 128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        try
        {
            if (mode == TransferWriteMode.Resume)
            {
                if (sourceLength is null)
                {
                    throw new IOException("Remote source size must be known to resume.");
                }
                // Uses the actual length of the opened file rather than any earlier size, then
                // appends from its end.
                RequirePartial(stream.Length, sourceLength.Value);
                stream.Position = stream.Length;
            }
            return stream;
        }
        catch
        {
            // Closes the handle when a Resume check throws, so the caller never gets a stream that
            // is left open.
            stream.Dispose();
            throw;
        }
    }

    private static string ValidateLocalPath(string localPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);
        var fullPath = Path.GetFullPath(localPath);
        // Walks from the full path up to the root, where GetDirectoryName returns null. Components
        // that don't exist yet are skipped, because the loop step still moves on to the parent.
        for (var path = fullPath; path is not null; path = Path.GetDirectoryName(path))
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(path); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Local paths through symbolic links, junctions or other reparse points are not supported.");
            }
        }
        return fullPath;
    }
}
