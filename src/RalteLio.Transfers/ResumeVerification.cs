/*
 * Decides whether a staged partial file may be resumed by hashing the first stage.Size bytes of
 * the transfer's source with SHA-256 and comparing the hex digest with the partial's reliable
 * recorded fingerprint. Downloads first fetch the remote file to a scratch path, and other
 * directions read the item's local path. Refusals raised here are ResumeVerificationException, and
 * the scratch copy is deleted whether verification passes or throws.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using RalteLio.Core;
using RalteLio.Protocols;

namespace RalteLio.Transfers;

internal static class ResumeVerification
{
    internal static async Task VerifyPrefixAsync(
        IRemoteFileSystem remote, TransferItem item, EntryMetadata stage, CancellationToken token)
    {
        // Use the partial only if its content still matches the source prefix;
        // any mismatch refuses the resume.
        if (stage.Kind != EntryKind.File || stage.Size is not { } size
            || item.Source.Size is not { } total || size < 0 || size > total
            || stage.Hash is not { Reliable: true } fingerprint
            || !string.Equals(fingerprint.Algorithm, "SHA256", StringComparison.OrdinalIgnoreCase))
        {
            // The prefix length must lie in 0..total: a 4096-byte partial of a 10000-byte source
            // passes, but 12000 fails. A missing size, a non-file entry, or an unreliable or
            // non-SHA256 hash also refuses.
            throw new ResumeVerificationException("The partial file cannot be verified for resume.");
        }

        string? scratch = null;
        try
        {
            string prefix = item.LocalPath;
            if (item.Direction == TransferDirection.Download)
            {
                // Downloads hash the remote source, so it is copied to a local scratch file first.
                scratch = TransferSafety.NewVerificationPath();
                await remote.DownloadAsync(item.RemotePath, scratch, TransferWriteMode.CreateNew, token)
                           .ConfigureAwait(false);
                prefix = scratch;
            }

            TransferSafety.CheckLocalChain(prefix);
            await using var source = new FileStream(
                prefix, FileMode.Open, FileAccess.Read, FileShare.Read,
                131072, useAsync: true);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[131072];
            long remaining = size;
            // Each pass reads at most the remaining count, so only the prefix is hashed; for size
            // 200000 it reads 131072, then 68928.
            while (remaining > 0)
            {
                int read = await source.ReadAsync(
                    buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), token).ConfigureAwait(false);
                // A source shorter than the recorded partial cannot match, so an early end is a
                // refusal.
                if (read == 0)
                {
                    throw new ResumeVerificationException("Source ended during prefix verification.");
                }

                hash.AppendData(buffer, 0, read);
                remaining -= read;
            }

            // The comparison ignores case, so uppercase output still matches a lowercase stored
            // value.
            string actual = Convert.ToHexString(hash.GetHashAndReset());
            if (!string.Equals(actual, fingerprint.Value, StringComparison.OrdinalIgnoreCase))
            {
                throw new ResumeVerificationException(
                    "Partial content differs from the source prefix; resume refused.");
            }
        }
        finally
        {
            if (scratch is not null)
            {
                // Cleanup errors are swallowed so they cannot replace the verification result or
                // its exception.
                try { File.Delete(scratch); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}

internal sealed class ResumeVerificationException : IOException
{
    public ResumeVerificationException(string message) : base(message) { }
}
