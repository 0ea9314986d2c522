/*
 * Merges layered transfer settings into one immutable policy and defines the records that describe
 * an upload plan and its skipped entries, scan errors and target collisions. Create starts from
 * built-in defaults and applies the global, site and batch layers in that order, so a later
 * non-null value overrides an earlier one. Exclusion rules are merged by ID, and each one is
 * tagged with the layer that supplied it.
 */
namespace RalteLio.Core;

/// <summary>
/// A null property keeps the value from an earlier layer or the default; ReplaceExclusions clears
/// the rules gathered so far before this layer's rules are added.
/// </summary>
public sealed record TransferPolicyLayer
{
    public ConflictPolicy? Conflict { get; init; }
    public UnknownFileAction? UnknownFileAction { get; init; }
    public bool? CaseSensitive { get; init; }
    public TimeSpan? TimeTolerance { get; init; }
    public bool ReplaceExclusions { get; init; }
    public IReadOnlyList<ExclusionRule>? Exclusions { get; init; }
}

public sealed class TransferPolicySnapshot
{
    public TransferDirection Direction { get; }
    public ConflictPolicy Conflict { get; }
    public UnknownFileAction UnknownFileAction { get; }
    public bool CaseSensitive { get; }
    public TimeSpan TimeTolerance { get; }
    public System.Collections.ObjectModel.ReadOnlyCollection<EffectiveExclusionRule> Exclusions { get; }

    private TransferPolicySnapshot(TransferDirection direction, ConflictPolicy conflict, UnknownFileAction unknown,
        bool caseSensitive, TimeSpan timeTolerance, IEnumerable<EffectiveExclusionRule> exclusions)
    {
        Direction = direction; Conflict = conflict; UnknownFileAction = unknown;
        CaseSensitive = caseSensitive; TimeTolerance = timeTolerance;
        // Copying into an array means later changes to the caller's list cannot alter the
        // snapshot.
        Exclusions = Array.AsReadOnly(exclusions.ToArray());
    }

    public static TransferPolicySnapshot Create(TransferDirection direction,
        TransferPolicyLayer? global = null, TransferPolicyLayer? site = null, TransferPolicyLayer? batch = null)
    {
        if (!Enum.IsDefined(direction)) throw new ArgumentOutOfRangeException(nameof(direction));

        var conflict = ConflictPolicy.Ask;
        var unknown = RalteLio.Core.UnknownFileAction.Ask;
        // Name matching defaults to case-sensitive for downloads and case-insensitive for any
        // other direction.
        var caseSensitive = direction == TransferDirection.Download;
        var tolerance = TimeSpan.FromSeconds(2);
        var rules = new List<EffectiveExclusionRule>();

        foreach (var (layer, source) in new (TransferPolicyLayer? Layer, PolicySource Source)[]
        {
            (global, PolicySource.Global), (site, PolicySource.Site), (batch, PolicySource.Batch)
        })
        {
            if (layer is null) continue;
            conflict = layer.Conflict ?? conflict;
            unknown = layer.UnknownFileAction ?? unknown;
            caseSensitive = layer.CaseSensitive ?? caseSensitive;
            tolerance = layer.TimeTolerance ?? tolerance;
            // Checks run on the merged values after each supplied layer, so an undefined enum
            // value cast in, or a negative tolerance, throws even if a later layer would have
            // replaced it.
            if (!Enum.IsDefined(conflict) || !Enum.IsDefined(unknown) || tolerance < TimeSpan.Zero)
                throw new ArgumentException("Invalid conflict policy, fallback action, or time tolerance.");
            if (layer.ReplaceExclusions) rules.Clear();

            // IDs only need to be unique within one layer; across layers a repeated ID replaces
            // the earlier rule in its original position. Example: global rules [a, b] then site
            // rule b give [a, b from Site].
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var rule in layer.Exclusions ?? [])
            {
                if (rule is null || string.IsNullOrWhiteSpace(rule.Id) || !ids.Add(rule.Id))
                    throw new ArgumentException("Every rule needs a unique, nonempty ID within its layer.");
                ExclusionMatcher.Validate(rule);
                // The empty with-expression stores a shallow copy of the rule record rather than
                // the caller's instance.
                var effective = new EffectiveExclusionRule(rule with { }, source);
                var index = rules.FindIndex(existing => existing.Rule.Id == rule.Id);
                if (index >= 0) rules[index] = effective; else rules.Add(effective);
            }
        }
        return new(direction, conflict, unknown, caseSensitive, tolerance, rules);
    }
}

/// <summary>
/// Any conflict policy other than Ask, Overwrite or Skip counts as non-interactive only when the
/// fallback UnknownFileAction is not Ask.
/// </summary>
public static class TransferPolicySnapshotExtensions
{
    /// <summary>True when the policy decides every same-kind file conflict without asking (ConflictResolver never returns Ask for it).</summary>
    public static bool IsSafeNonInteractive(this TransferPolicySnapshot policy) => policy.Conflict switch
    {
        ConflictPolicy.Ask => false,
        ConflictPolicy.Overwrite or ConflictPolicy.Skip => true,
        _ => policy.UnknownFileAction != UnknownFileAction.Ask
    };
}

public sealed record UploadSource(string RootPath, string TargetPrefix = "", IReadOnlyList<string>? SelectedRelativePaths = null)
{
    /// <summary>
    /// The trailing separator is trimmed first, so "/data/photos/" yields "photos"; when no name is
    /// left, as for "/", RootPath itself is used.
    /// </summary>
    public string DisplayName => Path.GetFileName(Path.TrimEndingDirectorySeparator(RootPath)) is { Length: > 0 } name ? name : RootPath;
}

public sealed record UploadPlanEntry(string LocalPath, string RelativePath, string TargetRelativePath,
    EntryMetadata Metadata);

public sealed record UploadSkip(string LocalPath, string RelativePath, string Reason, bool ContentsNotScanned,
    EffectiveExclusionRule? MatchedRule = null);
public sealed record UploadScanError(string LocalPath, string Reason, string Message);
public sealed record UploadTargetCollision(string TargetRelativePath,
    System.Collections.ObjectModel.ReadOnlyCollection<UploadPlanEntry> Entries, string Reason);
