using System.Text.Json;

namespace RalteLio.Persistence;

/// <summary>The site import/export file: saved sites without passwords.</summary>
public sealed record SiteArchive
{
    public int SchemaVersion { get; init; } = 1;
    public IReadOnlyList<SiteProfile> Sites { get; init; } = [];

    /// <summary>Reads an exported file; throws JsonException or InvalidDataException for anything else.</summary>
    public static SiteArchive Parse(string json)
    {
        // A JSON literal null deserializes to null and is reported as JsonException, like other
        // malformed input.
        var archive = JsonSerializer.Deserialize<SiteArchive>(json, StateStore.Json) ?? throw new JsonException("Empty site archive.");
        if (archive.SchemaVersion != 1) throw new InvalidDataException("Unsupported site archive.");
        // Applies the settings rules to the imported sites: unique nonempty Ids and non-null
        // endpoint fields.
        new AppSettings { Sites = archive.Sites }.Validate();
        return archive;
    }

    public string Serialize() => JsonSerializer.Serialize(this, StateStore.Json);

    /// <summary>Adds the archive's sites to <paramref name="current"/>. A site whose Id or endpoint (protocol, host, port,
    /// user) is already there is skipped, never overwritten.</summary>
    public (AppSettings Settings, int Imported, int Skipped) Merge(AppSettings current)
    {
        var sites = current.Sites.ToList();
        int imported = 0, skipped = 0;
        foreach (var site in Sites)
        {
            // Sites added earlier in this loop are compared as well, so repeats within the archive
            // are skipped too. Host compares case-insensitively, UserName exactly.
            if (sites.Any(existing => existing.Id == site.Id || (existing.Protocol == site.Protocol && existing.Port == site.Port
                && string.Equals(existing.Host, site.Host, StringComparison.OrdinalIgnoreCase) && existing.UserName == site.UserName)))
            {
                skipped++;
                continue;
            }
            sites.Add(site);
            imported++;
        }
        return (current with { Sites = sites.ToArray() }, imported, skipped);
    }
}
