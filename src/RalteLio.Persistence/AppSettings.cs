/*
 * Holds the saved settings document as an immutable record, changed through `with`: sites, starred
 * and recent site Ids, the global upload and download rule layers, and transfer preferences.
 * Validate rejects any schema version other than 1, null collections, and sites with a null entry,
 * an empty or repeated Id, or a null endpoint field.
 */
using System.Text.Json.Serialization;
using RalteLio.Core;

namespace RalteLio.Persistence;

/// <summary>The document "settings": saved sites, global rules and preferences.</summary>
public sealed record AppSettings : IStateDocument
{
    /// <summary>
    /// A file without SchemaVersion fails to deserialize instead of taking the default 1.
    /// </summary>
    [JsonRequired]
    public int SchemaVersion { get; init; } = 1;
    /// <summary>"zh-CN", "en-US" or "ja-JP".</summary>
    public string Language { get; init; } = "zh-CN";
    public IReadOnlyList<SiteProfile> Sites { get; init; } = [];
    public Guid? LastSiteId { get; init; }
    public IReadOnlyList<Guid> StarredSiteIds { get; init; } = [];
    public IReadOnlyList<Guid> RecentSiteIds { get; init; } = [];
    public TransferPolicyLayer? GlobalUploadRules { get; init; }
    public TransferPolicyLayer? GlobalDownloadRules { get; init; }
    public bool PreviewBeforeTransfer { get; init; } = true;
    public bool AutoClearCompleted { get; init; }
    public bool VerifyContent { get; init; }

    public void Validate()
    {
        // JSON null can still set these properties despite their initializers.
        if (SchemaVersion != 1 || Language is null || Sites is null || StarredSiteIds is null || RecentSiteIds is null)
            throw new InvalidDataException("Unsupported settings schema.");
        var ids = new HashSet<Guid>();
        // ids.Add returns false for an Id already seen, so the second of two sites sharing an Id
        // fails the check.
        if (Sites.Any(site => site is null || site.Id == Guid.Empty || !ids.Add(site.Id) || site.Name is null || site.Host is null
            || site.UserName is null || site.LocalDirectory is null || site.RemoteDirectory is null))
            throw new InvalidDataException("Every saved site needs a unique, nonempty ID and its endpoint fields.");
    }
}
