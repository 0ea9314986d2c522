using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalteLio.Core;

/// <summary>The newest release the update feed offers; <c>Installer</c> may be relative to the feed document.</summary>
public sealed record UpdateRelease(string Version, string Notes, Uri Installer, string Sha256);

/// <summary>
/// Reads the update feed (a JSON <see cref="UpdateRelease"/> document, camelCase) and downloads its installer.
/// The feed address is the <c>RALTELIO_UPDATE_FEED</c> setting (environment variable), else <see cref="DefaultFeed"/>.
/// </summary>
public sealed class SoftwareUpdate : IDisposable
{
    private const string FeedSetting = "RALTELIO_UPDATE_FEED", DefaultFeed = "https://ftpapp.example/updates/release.json";
    /// <summary>
    /// Web defaults give camelCase, case-insensitive names. The two Respect flags make a null or
    /// absent non-nullable constructor parameter a deserialization error instead of a null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true };
    /// <summary>
    /// Read once per instance; an empty variable counts as unset. A malformed address makes the
    /// constructor throw.
    /// </summary>
    private readonly Uri _feed = new(Environment.GetEnvironmentVariable(FeedSetting) is { Length: > 0 } feed ? feed : DefaultFeed);
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<UpdateRelease> CheckAsync(CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(_feed, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
        var release = await JsonSerializer.DeserializeAsync<UpdateRelease>(body, Json, cancellationToken) ?? throw new JsonException("The update feed is empty.");
        if (!TryParse(release.Version, out _, out _))
            throw new JsonException($"The update feed names an unreadable version '{release.Version}'.");
        // A relative Installer resolves against the feed address; an absolute one is kept.
        return release with { Installer = new Uri(_feed, release.Installer) };
    }

    /// <summary>Orders dotted numeric versions ("1.2" = "1.2.0"); a pre-release suffix ("-beta") sorts before its release.</summary>
    public static int CompareVersions(string left, string right)
    {
        if (!TryParse(left, out var a, out var aSuffix) || !TryParse(right, out var b, out var bSuffix))
            throw new FormatException($"Unreadable version '{left}' or '{right}'.");
        // Missing components count as 0, so "1.2" equals "1.2.0".
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int compared = (i < a.Length ? a[i] : 0).CompareTo(i < b.Length ? b[i] : 0);
            if (compared != 0)
                return compared;
        }
        // With equal numbers, a version without a suffix sorts after one with a suffix. Two
        // suffixes compare ordinally, character by character.
        return aSuffix.Length == 0 || bSuffix.Length == 0 ? bSuffix.Length.CompareTo(aSuffix.Length) : string.CompareOrdinal(aSuffix, bSuffix);
    }

    /// <summary>
    /// Splits at the first '-' only. NumberStyles.None rejects signs, spaces and empty parts, so
    /// "1..2" fails, as does a part beyond int.MaxValue.
    /// </summary>
    private static bool TryParse(string version, out int[] numbers, out string suffix)
    {
        var parts = version.Split('-', 2);
        suffix = parts.Length > 1 ? parts[1] : "";
        numbers = parts[0].Split('.').Select(part => int.TryParse(part, System.Globalization.NumberStyles.None, null, out int value) ? value : -1).ToArray();
        return numbers.All(value => value >= 0);
    }

    /// <summary>Downloads the installer into <paramref name="directory"/>; returns its path once its SHA-256 matches, deletes it otherwise.</summary>
    public async Task<string> DownloadAsync(UpdateRelease release, string directory, IProgress<int> progress, CancellationToken cancellationToken)
    {
        var name = Path.GetFileName(release.Installer.LocalPath);
        // The file name is the last segment of the installer address. An address ending in '/'
        // falls back to a name built from the version.
        var path = Path.Combine(Directory.CreateDirectory(directory).FullName, name.Length > 0 ? name : $"RalteLio-{release.Version}-setup.exe");
        try
        {
            using var response = await _http.GetAsync(release.Installer, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            long? length = response.Content.Headers.ContentLength;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                long done = 0;
                // The hash gets exactly the bytes written, in the same order.
                for (int read; (read = await source.ReadAsync(buffer, cancellationToken)) > 0;)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    hash.AppendData(buffer, 0, read);
                    done += read;
                    // Percent is done * 100 / length, e.g. 40960 of 81920 bytes reports 50.
                    // Nothing is reported when the length header is absent or zero.
                    if (length > 0)
                        progress.Report((int)(done * 100 / length.Value));
                }
            }
            // The file streams are already closed here, so the delete below can remove the file.
            // Hex is compared ignoring case after trimming the feed value.
            if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new IOException($"The downloaded installer's SHA-256 does not match release {release.Version}.");
            progress.Report(100);
            return path;
        }
        catch
        {
            // Any failure, including cancellation and a hash mismatch, removes the partial file.
            // File.Delete does nothing if the file was never created.
            File.Delete(path);
            throw;
        }
    }

    public void Dispose() => _http.Dispose();
}
