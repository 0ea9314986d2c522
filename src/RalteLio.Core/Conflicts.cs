/*
 * Decides what a transfer does when a source entry meets a same-named target, and checks relative
 * transfer paths. Decide takes source metadata, a target observation and a policy snapshot. It
 * settles presence, entry kind and directories first, then name-only policies, and only then
 * compares times (CompareTime), sizes or canonical hashes (TryGetCanonical). Any fact it cannot
 * establish goes through Unknown, which applies the policy's fallback or asks. SafeRelativePath
 * rejects rooted, drive-like and traversal paths and joins two normalized parts with a slash.
 */
using System;
using System.Linq;

namespace RalteLio.Core;

/// <summary>A stable content hash. <c>Reliable=false</c> marks metadata, not an invented digest.</summary>
public sealed record ContentFingerprint(string Algorithm, string Value, bool Reliable = true)
{
    /// <summary>
    /// Removes dashes and uppercases the algorithm, so "sha-256" becomes "SHA256". It accepts the
    /// hash only when Reliable is set, the algorithm is listed, and the value is hex of that
    /// digest's exact length. Case in the value is kept; Decide compares values ignoring case.
    /// </summary>
    internal bool TryGetCanonical(out string algorithm, out string value)
    {
        algorithm = (Algorithm ?? "").Replace("-", "", StringComparison.Ordinal).ToUpperInvariant();
        value = Value ?? "";
        // Lengths are hex characters, two per digest byte. An unlisted algorithm gives 0, which
        // the length check always fails.
        int size = algorithm switch { "SHA256" => 64, "SHA384" => 96, "SHA512" => 128, "SHA1" => 40, "MD5" => 32, _ => 0 };
        return Reliable && size > 0 && value.Length == size && value.All(Uri.IsHexDigit);
    }
}

/// <summary>
/// A null or negative Size, a null ModifiedAt, a negative TimePrecision or TimestampReliable=false
/// each make the matching comparison in Decide unknown rather than guessed.
/// </summary>
public sealed record EntryMetadata(
    EntryKind Kind, long? Size = null, DateTimeOffset? ModifiedAt = null,
    TimeSpan? TimePrecision = null, bool TimestampReliable = true, ContentFingerprint? Hash = null);

public sealed record TargetObservation(TargetPresence Presence, EntryMetadata? Metadata = null)
{
    /// <summary>A target not observed yet, as for a download selection that still needs planning.</summary>
    public static TargetObservation Unknown { get; } = new(TargetPresence.Unknown);
}

public sealed record ConflictDecision(ConflictAction Action, string Reason, string Basis, bool ContentVerified = false)
{
    /// <summary>The decision of a selection whose target is observed and decided only when it is planned.</summary>
    public static ConflictDecision PlanningRequired() => new(ConflictAction.Ask, "target-unknown", "The target is observed and decided when the selection is planned.");
}

/// <summary>Pure same-name decision; every absent, stale, or unsupported fact becomes explicit.</summary>
public static class ConflictResolver
{
    public static ConflictDecision Decide(EntryMetadata source, TargetObservation target, TransferPolicySnapshot policy)
    {
        if (!Enum.IsDefined(source.Kind)) return Ask("invalid-source", "Source type is unknown.");
        // A missing target transfers before any target metadata is read, so Missing needs no
        // Metadata.
        if (target.Presence == TargetPresence.Missing) return new ConflictDecision(ConflictAction.Transfer, "target-missing", "Target does not exist.");
        // Unknown presence or absent metadata asks under every policy, including Overwrite.
        if (target.Presence != TargetPresence.Present || target.Metadata is null) return Ask("target-unknown", "Target existence or metadata lookup was incomplete.");
        var targetData = target.Metadata;
        if (!Enum.IsDefined(targetData.Kind) || source.Kind != targetData.Kind) return Ask("type-conflict", "Source and target types differ or are unknown.");
        // Matching directories merge under every policy; the policy applies only to files.
        if (source.Kind == EntryKind.Directory) return new ConflictDecision(ConflictAction.MergeDirectory, "directory-merge", "Merge traversal without deleting the target directory.");
        // Ask, Overwrite and Skip decide by name alone, before any metadata is compared.
        if (policy.Conflict == ConflictPolicy.Ask) return Ask("same-name", "A file with the same name exists.");
        if (policy.Conflict == ConflictPolicy.Overwrite) return Transfer("overwrite", "Explicit overwrite policy.");
        if (policy.Conflict == ConflictPolicy.Skip) return Skip("same-name", "Skipped by name; contents were not compared.");
        // 1 means the source is newer beyond tolerance, -1 older, 0 within tolerance, and null
        // means no reliable times.
        int? timeOrder = CompareTime(source, targetData, policy.TimeTolerance);
        bool? sameSize = source.Size is >= 0 && targetData.Size is >= 0 ? source.Size.Value == targetData.Size.Value : null;
        // Comparisons with a null timeOrder are false. For example, SizeDiffersOrNewer with sizes
        // 10 and 10 and a null timeOrder reaches Unknown. Only a hash match sets ContentVerified.
        return policy.Conflict switch
        {
            ConflictPolicy.OnlyNewer when timeOrder is > 0 => Transfer("source-newer", "Source modification time is newer beyond the tolerance."),
            ConflictPolicy.OnlyNewer when timeOrder is not null => Skip("source-not-newer", "Source is older or within the configured time tolerance."),
            ConflictPolicy.OnlyNewer => Unknown(policy, "Reliable modification times are unavailable."),
            ConflictPolicy.SizeDiffersOrNewer when sameSize == false || timeOrder > 0 => Transfer("size-differs-or-newer", "A known size difference or newer source requires transfer."),
            ConflictPolicy.SizeDiffersOrNewer when sameSize == true && timeOrder is not null => Skip("same-size-not-newer", "Sizes match and source is not newer; contents were not compared."),
            ConflictPolicy.SizeDiffersOrNewer => Unknown(policy, "Size or reliable modification time is unavailable."),
            ConflictPolicy.SkipSameSizeAndTime when sameSize == false || timeOrder is -1 or 1 => Transfer("metadata-differs", "Size or modification time differs."),
            ConflictPolicy.SkipSameSizeAndTime when sameSize == true && timeOrder == 0 => Skip("same-size-time", "Skipped by size and time only; this is not content verification."),
            ConflictPolicy.SkipSameSizeAndTime => Unknown(policy, "Size or reliable modification time is unavailable."),
            ConflictPolicy.SkipSameHash => (source.Hash, targetData.Hash) is (not null, not null) && source.Hash.TryGetCanonical(out var sourceAlgorithm, out var sourceHash) && targetData.Hash.TryGetCanonical(out var targetAlgorithm, out var targetHash) && sourceAlgorithm == targetAlgorithm
                ? string.Equals(sourceHash, targetHash, StringComparison.OrdinalIgnoreCase) ? new ConflictDecision(ConflictAction.Skip, "same-content-hash", $"Content hashes match ({sourceAlgorithm}).", true) : Transfer("content-hash-differs", $"Content hashes differ ({sourceAlgorithm}).")
                : Unknown(policy, "Reliable content hashes using the same supported algorithm are unavailable."),
            _ => Ask("unsupported-policy", "Conflict policy is not supported."),
        };
    }

    private static int? CompareTime(EntryMetadata source, EntryMetadata target, TimeSpan tolerance)
    {
        // A null TimePrecision passes these checks, because the lifted comparison with null is
        // false; only a negative precision is refused.
        if (!(source.TimestampReliable && target.TimestampReliable && source.ModifiedAt is { } a && target.ModifiedAt is { } b &&
            !(source.TimePrecision < TimeSpan.Zero) && !(target.TimePrecision < TimeSpan.Zero)))
            return null;
        // Uses the coarsest of the tolerance and both precisions. With a 1s tolerance and 2s
        // source precision, times 1.5s apart compare as 0.
        tolerance = new[] { tolerance, source.TimePrecision ?? TimeSpan.Zero, target.TimePrecision ?? TimeSpan.Zero }.Max();
        var difference = a - b;
        return difference.Duration() <= tolerance ? 0 : difference > TimeSpan.Zero ? 1 : -1;
    }

    /// <summary>
    /// Only an explicit Overwrite or Skip fallback acts; every other value asks and keeps the basis
    /// unchanged.
    /// </summary>
    private static ConflictDecision Unknown(TransferPolicySnapshot policy, string basis) => policy.UnknownFileAction switch
    {
        UnknownFileAction.Overwrite => Transfer("unknown-explicit-overwrite", $"{basis} Explicit fallback: overwrite."),
        UnknownFileAction.Skip => Skip("unknown-explicit-skip", $"{basis} Explicit fallback: skip; equality is not proven."),
        _ => Ask("comparison-unknown", basis),
    };
    private static ConflictDecision Ask(string reason, string basis) => new(ConflictAction.Ask, reason, basis);
    private static ConflictDecision Transfer(string reason, string basis) => new(ConflictAction.Transfer, reason, basis);
    private static ConflictDecision Skip(string reason, string basis) => new(ConflictAction.Skip, reason, basis);
}

/// <summary>Normalizes relative transfer paths without granting authority outside local/remote base pairs.</summary>
public static class SafeRelativePath
{
    /// <summary>
    /// Turns backslashes into slashes and otherwise returns the path unchanged. "a\\b" gives "a/b",
    /// while "a//b", "./a" and "a/" throw.
    /// </summary>
    public static string Normalize(string path, bool allowEmpty = false)
    {
        ArgumentNullException.ThrowIfNull(path);
        path = path.Replace('\\', '/');
        // An empty path is returned only when allowEmpty is set; otherwise the next check rejects
        // it.
        if (path.Length == 0 && allowEmpty) return path;
        // Any colon is refused, which also blocks drive forms such as "C:x".
        if (path.Length == 0 || path[0] == '/' || path.Contains(':') || path.Contains('\0'))
            throw new ArgumentException("Expected a safe relative path.", nameof(path));
        if (path.Split('/').Any(segment => segment is "" or "." or ".."))
            throw new ArgumentException("Empty or traversal path segments are not allowed.", nameof(path));
        return path;
    }

    /// <summary>
    /// Both parts may be empty. "a" with "b\\c" gives "a/b/c", "" with "x" gives "x", and two empty
    /// parts give "".
    /// </summary>
    public static string Combine(string prefix, string path)
    {
        prefix = Normalize(prefix, true);
        path = Normalize(path, true);
        return prefix.Length == 0 ? path : path.Length == 0 ? prefix : prefix + "/" + path;
    }
}
