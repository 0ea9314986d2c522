using RalteLio.Core;

namespace RalteLio.Tests;

/// <summary>Core: upload scan with exclusion rules, same-name decisions, rule layering, safe relative paths.</summary>
public sealed class CoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("raltelio-core-").FullName;
    public void Dispose() => Directory.Delete(_root, true);

    private string Touch(string relative, string text = "x")
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private static TransferPolicySnapshot Upload(params ExclusionRule[] rules) =>
        TransferPolicySnapshot.Create(TransferDirection.Upload, new() { Exclusions = rules });

    private static ExclusionRule Rule(ExclusionKind kind, string pattern, string? id = null, bool enabled = true) => new(id ?? pattern, kind, pattern, enabled, null);

    [Fact]
    public void UploadPlannerScansSourcesWithExclusionRules()
    {
        foreach (var file in new[] { "src/a.txt", "src/b.log", "src/node_modules/x.js", "src/runtime/cache/c.bin", "src/runtime/keep.txt", "src/broken/d.txt" }) Touch(file);
        var src = Path.Combine(_root, "src");
        var policy = Upload(Rule(ExclusionKind.FileName, "*.log"), Rule(ExclusionKind.DirectoryName, "node_modules"), Rule(ExclusionKind.RelativePath, "runtime/cache/**"));
        var planner = new UploadPlanner(path => Path.GetFileName(path) == "broken" ? throw new IOException("denied") : Directory.EnumerateFileSystemEntries(path));

        var plan = planner.Build([new(src, "site")], policy);

        Assert.Equal(new[] { "site", "site/a.txt", "site/broken", "site/runtime", "site/runtime/cache", "site/runtime/keep.txt" },
            plan.Entries.Select(entry => entry.TargetRelativePath).Order(StringComparer.Ordinal));
        Assert.Equal(new[] { ("b.log", false), ("node_modules", true), ("runtime/cache/c.bin", false) },
            plan.Skips.Select(skip => (skip.RelativePath, skip.ContentsNotScanned)).Order());
        Assert.All(plan.Skips, skip => Assert.Equal("excluded-by-rule", skip.Reason));
        Assert.Equal("node_modules", plan.Skips.Single(skip => skip.ContentsNotScanned).MatchedRule!.Rule.Pattern);
        var error = Assert.Single(plan.Errors);
        Assert.Equal(("scan-failed", Path.Combine(src, "broken")), (error.Reason, error.LocalPath));
        Assert.False(plan.CanQueue);

        var selected = planner.Build([new(src, "", ["runtime/keep.txt", "node_modules/x.js"])], policy);
        Assert.Equal("runtime/keep.txt", Assert.Single(selected.Entries).TargetRelativePath);
        Assert.Equal("node_modules", Assert.Single(selected.Skips).RelativePath);
        Assert.True(selected.CanQueue);
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 1)]
    public void UploadPlannerReportsTargetCollisions(bool targetCaseSensitive, int collisions)
    {
        var plan = new UploadPlanner().Build([new(Touch("one/Same.txt")), new(Touch("two/same.TXT"))], Upload(), targetCaseSensitive);
        Assert.Equal(collisions, plan.Collisions.Count);
        Assert.All(plan.Collisions, collision => Assert.Equal(("multiple-sources-same-target", 2), (collision.Reason, collision.Entries.Count)));
        Assert.Equal(targetCaseSensitive, plan.CanQueue);
    }

    private static readonly DateTimeOffset T = new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);

    [Theory]
    [InlineData(ConflictPolicy.Ask, UnknownFileAction.Overwrite, 5, 5, 9, null, null, ConflictAction.Ask, "same-name")]
    [InlineData(ConflictPolicy.Overwrite, UnknownFileAction.Ask, 5, 5, 0, null, null, ConflictAction.Transfer, "overwrite")]
    [InlineData(ConflictPolicy.Skip, UnknownFileAction.Ask, 5, 6, 9, null, null, ConflictAction.Skip, "same-name")]
    [InlineData(ConflictPolicy.OnlyNewer, UnknownFileAction.Ask, 5, 5, 9, null, null, ConflictAction.Transfer, "source-newer")]
    [InlineData(ConflictPolicy.OnlyNewer, UnknownFileAction.Ask, 5, 6, 1, null, null, ConflictAction.Skip, "source-not-newer")]
    [InlineData(ConflictPolicy.OnlyNewer, UnknownFileAction.Ask, 5, 5, null, null, null, ConflictAction.Ask, "comparison-unknown")]
    [InlineData(ConflictPolicy.OnlyNewer, UnknownFileAction.Overwrite, 5, 5, null, null, null, ConflictAction.Transfer, "unknown-explicit-overwrite")]
    [InlineData(ConflictPolicy.SizeDiffersOrNewer, UnknownFileAction.Ask, 5, 6, -9, null, null, ConflictAction.Transfer, "size-differs-or-newer")]
    [InlineData(ConflictPolicy.SizeDiffersOrNewer, UnknownFileAction.Ask, 5, 5, -9, null, null, ConflictAction.Skip, "same-size-not-newer")]
    [InlineData(ConflictPolicy.SizeDiffersOrNewer, UnknownFileAction.Skip, -1, 5, -9, null, null, ConflictAction.Skip, "unknown-explicit-skip")]
    [InlineData(ConflictPolicy.SkipSameSizeAndTime, UnknownFileAction.Ask, 5, 5, -9, null, null, ConflictAction.Transfer, "metadata-differs")]
    [InlineData(ConflictPolicy.SkipSameSizeAndTime, UnknownFileAction.Ask, 5, 5, 2, null, null, ConflictAction.Skip, "same-size-time")]
    [InlineData(ConflictPolicy.SkipSameSizeAndTime, UnknownFileAction.Skip, 5, 5, null, null, null, ConflictAction.Skip, "unknown-explicit-skip")]
    [InlineData(ConflictPolicy.SkipSameHash, UnknownFileAction.Ask, 5, 6, 9, 'a', 'A', ConflictAction.Skip, "same-content-hash")]
    [InlineData(ConflictPolicy.SkipSameHash, UnknownFileAction.Ask, 5, 5, 0, 'a', 'b', ConflictAction.Transfer, "content-hash-differs")]
    [InlineData(ConflictPolicy.SkipSameHash, UnknownFileAction.Overwrite, 5, 5, 0, 'a', null, ConflictAction.Transfer, "unknown-explicit-overwrite")]
    public void ConflictResolverDecidesSameNameFiles(ConflictPolicy conflict, UnknownFileAction unknown, long sourceSize, long targetSize,
        int? sourceNewerBySeconds, char? sourceHash, char? targetHash, ConflictAction action, string reason)
    {
        ContentFingerprint? Hash(char? digit) => digit is { } c ? new("SHA-256", new string(c, 64)) : null;
        var source = new EntryMetadata(EntryKind.File, sourceSize < 0 ? null : sourceSize, T.AddSeconds(sourceNewerBySeconds ?? 0), Hash: Hash(sourceHash));
        var target = new EntryMetadata(EntryKind.File, targetSize, T, TimestampReliable: sourceNewerBySeconds is not null, Hash: Hash(targetHash));
        var policy = TransferPolicySnapshot.Create(TransferDirection.Download, new() { Conflict = conflict, UnknownFileAction = unknown });

        var decision = ConflictResolver.Decide(source, new(TargetPresence.Present, target), policy);

        Assert.Equal((action, reason, reason == "same-content-hash"), (decision.Action, decision.Reason, decision.ContentVerified));
    }

    [Fact]
    public void ConflictResolverDecidesByPresenceAndKindFirst()
    {
        var policy = TransferPolicySnapshot.Create(TransferDirection.Upload, new() { Conflict = ConflictPolicy.Overwrite });
        var file = new EntryMetadata(EntryKind.File, 1, T);
        var folder = new EntryMetadata(EntryKind.Directory);
        string Decide(EntryMetadata source, TargetObservation target) => ConflictResolver.Decide(source, target, policy).Reason;
        Assert.Equal("target-missing", Decide(file, new(TargetPresence.Missing)));
        Assert.Equal("target-unknown", Decide(file, new(TargetPresence.Unknown)));
        Assert.Equal("target-unknown", Decide(file, new(TargetPresence.Present)));
        Assert.Equal("type-conflict", Decide(file, new(TargetPresence.Present, folder)));
        Assert.Equal(ConflictAction.MergeDirectory, ConflictResolver.Decide(folder, new(TargetPresence.Present, folder), policy).Action);
    }

    [Fact]
    public void PolicySnapshotLayersGlobalSiteAndBatchRules()
    {
        var global = new TransferPolicyLayer { Conflict = ConflictPolicy.Skip, Exclusions = [Rule(ExclusionKind.FileName, "*.log", "logs"), Rule(ExclusionKind.DirectoryName, ".git", "git")] };
        var site = new TransferPolicyLayer { CaseSensitive = true, TimeTolerance = TimeSpan.Zero, Exclusions = [Rule(ExclusionKind.FileName, "*.tmp", "logs")] };
        var batch = new TransferPolicyLayer { Conflict = ConflictPolicy.OnlyNewer, Exclusions = [Rule(ExclusionKind.RelativePath, "cache/**", "cache")] };

        var layered = TransferPolicySnapshot.Create(TransferDirection.Upload, global, site, batch);

        Assert.Equal((ConflictPolicy.OnlyNewer, UnknownFileAction.Ask, true, TimeSpan.Zero), (layered.Conflict, layered.UnknownFileAction, layered.CaseSensitive, layered.TimeTolerance));
        Assert.Equal(new[] { ("*.tmp", PolicySource.Site), (".git", PolicySource.Global), ("cache/**", PolicySource.Batch) }, layered.Exclusions.Select(rule => (rule.Rule.Pattern, rule.Source)));
        var replaced = TransferPolicySnapshot.Create(TransferDirection.Upload, global, site, batch with { ReplaceExclusions = true });
        Assert.Equal("cache", Assert.Single(replaced.Exclusions).Rule.Id);
        var defaults = TransferPolicySnapshot.Create(TransferDirection.Upload);
        Assert.Equal((ConflictPolicy.Ask, false, TimeSpan.FromSeconds(2)), (defaults.Conflict, defaults.CaseSensitive, defaults.TimeTolerance));
        Assert.True(TransferPolicySnapshot.Create(TransferDirection.Download).CaseSensitive);
    }

    public static TheoryData<TransferPolicyLayer> InvalidLayers => new()
    {
        new() { Conflict = (ConflictPolicy)99 },
        new() { UnknownFileAction = (UnknownFileAction)99 },
        new() { TimeTolerance = TimeSpan.FromSeconds(-1) },
        new() { Exclusions = [Rule(ExclusionKind.FileName, "*.log", "same"), Rule(ExclusionKind.FileName, "*.tmp", "same")] },
        new() { Exclusions = [Rule(ExclusionKind.FileName, "*.log", " ")] },
        new() { Exclusions = [Rule(ExclusionKind.FileName, "logs/*.log")] },
    };

    [Theory]
    [MemberData(nameof(InvalidLayers))]
    public void PolicySnapshotRefusesInvalidValues(TransferPolicyLayer layer) =>
        Assert.Throws<ArgumentException>(() => TransferPolicySnapshot.Create(TransferDirection.Upload, null, layer));

    [Theory]
    [InlineData(ExclusionKind.FileName, "*.log", "logs/app.log", "app.log", false, false, true)]
    [InlineData(ExclusionKind.FileName, "*.log", "app.log", "app.log", true, false, false)]
    [InlineData(ExclusionKind.FileName, "*.LOG", "app.log", "app.log", false, false, true)]
    [InlineData(ExclusionKind.FileName, "*.LOG", "app.log", "app.log", false, true, false)]
    [InlineData(ExclusionKind.DirectoryName, "node_modules", "a/node_modules", "node_modules", true, false, true)]
    [InlineData(ExclusionKind.DirectoryName, "node_modules", "a/node_modules", "node_modules", false, false, false)]
    [InlineData(ExclusionKind.RelativePath, "runtime/cache/**", "runtime/cache/a/b.bin", "b.bin", false, true, true)]
    [InlineData(ExclusionKind.RelativePath, "runtime/cache/**", "runtime/cachex/b.bin", "b.bin", false, true, false)]
    [InlineData(ExclusionKind.RelativeFile, "src/*.cs", "src/a.cs", "a.cs", false, true, true)]
    [InlineData(ExclusionKind.RelativeFile, "src/*.cs", "src/sub/a.cs", "a.cs", false, true, false)]
    [InlineData(ExclusionKind.RelativeFile, "src/*.cs", "src/a.cs", "a.cs", true, true, false)]
    [InlineData(ExclusionKind.RelativeDirectory, "**/bin", "bin", "bin", true, true, true)]
    [InlineData(ExclusionKind.RelativeDirectory, "**/bin", "a/b/bin", "bin", true, true, true)]
    [InlineData(ExclusionKind.RelativeDirectory, "**/bin", "a/b/bin", "bin", false, true, false)]
    public void ExclusionMatcherAppliesRuleKindsGlobsAndCase(ExclusionKind kind, string pattern, string relative, string name, bool directory, bool caseSensitive, bool excluded)
    {
        var policy = TransferPolicySnapshot.Create(TransferDirection.Upload, new() { CaseSensitive = caseSensitive, Exclusions = [Rule(kind, pattern)] });
        Assert.Equal(excluded, new ExclusionMatcher(policy).Match(relative, name, directory) is not null);
    }

    [Fact]
    public void ExclusionMatcherReturnsFirstEnabledRule()
    {
        var policy = Upload(Rule(ExclusionKind.FileName, "*", "off", enabled: false), Rule(ExclusionKind.FileName, "*.txt", "first"), Rule(ExclusionKind.RelativePath, "**", "second"));
        Assert.Equal("first", new ExclusionMatcher(policy).Match("a/b.txt", "b.txt", false)?.Rule.Id);
        Assert.Equal("second", new ExclusionMatcher(policy).Match("a/b", "b", true)?.Rule.Id);
    }

    [Theory]
    [InlineData(ExclusionKind.FileName, "")]
    [InlineData(ExclusionKind.FileName, "logs/*.log")]
    [InlineData(ExclusionKind.DirectoryName, "a\\b")]
    [InlineData(ExclusionKind.RelativePath, "/abs/**")]
    [InlineData(ExclusionKind.RelativeFile, "../x.txt")]
    [InlineData(ExclusionKind.RelativeDirectory, "a//b")]
    [InlineData(ExclusionKind.RelativePath, "C:/x")]
    [InlineData((ExclusionKind)9, "x")]
    [InlineData(ExclusionKind.FileName, "*.log", " ")]
    public void ExclusionMatcherValidateRefusesRulesThatCannotMatch(ExclusionKind kind, string pattern, string id = "id") =>
        Assert.Throws<ArgumentException>(() => ExclusionMatcher.Validate(new(id, kind, pattern, true, null)));

    [Theory]
    [InlineData("a\\b/c.txt", "", "a/b/c.txt")]
    [InlineData("a", "site/up", "site/up/a")]
    [InlineData("", "site", "site")]
    public void SafeRelativePathNormalizesAndCombines(string path, string prefix, string combined)
    {
        Assert.Equal(combined, SafeRelativePath.Combine(prefix, path));
        if (path.Length > 0) Assert.Equal(path.Replace('\\', '/'), SafeRelativePath.Normalize(path));
    }

    [Theory]
    [InlineData("")]
    [InlineData("../a")]
    [InlineData("a/../b")]
    [InlineData("./a")]
    [InlineData("/etc/passwd")]
    [InlineData("a//b")]
    [InlineData("C:/a")]
    public void SafeRelativePathRefusesTraversal(string path)
    {
        Assert.Throws<ArgumentException>(() => SafeRelativePath.Normalize(path));
        if (path.Length > 0) Assert.Throws<ArgumentException>(() => SafeRelativePath.Combine("site", path));
    }
}
