using System.IO;
using RalteLio.Desktop;

namespace RalteLio.Persistence;

/// <summary>The document "bookmarks": favourite directories, local ones (no endpoint) and remote ones of one saved endpoint.</summary>
internal sealed record BookmarkDocument : IStateDocument
{
    public IReadOnlyList<DirectoryBookmark> Items { get; init; } = [];

    public void Validate()
    {
        if (Items is null || Items.Any(item => item is null || string.IsNullOrWhiteSpace(item.Path) || item.Name?.Length > 100))
            throw new InvalidDataException("Invalid bookmarks document.");
    }
}

/// <summary>A favourite directory: <see cref="Endpoint"/> null is a local path, otherwise a remote path on that endpoint.</summary>
internal sealed record DirectoryBookmark(string Path, EndpointKey? Endpoint)
{
    /// <summary>The user's label; null shows the directory's own name.</summary>
    public string? Name { get; init; }
    public string DisplayName => Name ?? (System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(Path)) is { Length: > 0 } folder ? folder : Path);
}
