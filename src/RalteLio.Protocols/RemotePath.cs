/*
 * Checks and splits '/'-separated remote paths; Validate normalizes each path before FTP use, and
 * Split gives StatCoreAsync the parent to list.
 */
namespace RalteLio.Protocols;

internal static class RemotePath
{
    public static string Validate(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (path.IndexOfAny(['\0', '\r', '\n', '\\']) >= 0)
        {
            throw new ArgumentException(
                "Remote paths must use '/' and contain no NUL or line breaks.",
                nameof(path));
        }

        // A shell-style trailing slash is common in folder paths, but the root must remain root.
        var trimmed = path.TrimEnd('/');
        // e.g. "/data/" becomes "/data", while "///" becomes "/".
        return trimmed.Length == 0 ? "/" : trimmed;
    }

    public static (string Parent, string Name) Split(string path)
    {
        var index = path.LastIndexOf('/');
        // e.g. "/a" gives ("/", "a") and "x" gives (".", "x").
        return index < 0
            ? (".", path)
            : (index == 0 ? "/" : path[..index], path[(index + 1)..]);
    }
}
