using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace RalteLio.Persistence;

/// <summary>Saved site passwords, one document "site-password-&lt;id&gt;" per site in the given folder, each protected with
/// DPAPI for the current Windows user (bound to the site Id), so only that user can read them.</summary>
public sealed class CredentialVault : IDisposable
{
    /// <summary>
    /// The throwing decoder turns invalid UTF-8 after Unprotect into DecoderFallbackException
    /// instead of replacement characters.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false, true);
    readonly StateStore _store;

    public CredentialVault(string directory) => _store = new StateStore(directory);

    /// <summary>The saved password, or null when none is saved. A damaged entry throws (CryptographicException,
    /// JsonException, InvalidDataException, FormatException or DecoderFallbackException).</summary>
    public async Task<string?> GetAsync(Guid siteId, CancellationToken cancellationToken = default)
        => await _store.LoadAsync<VaultEntry>(Name(siteId), cancellationToken) is { } entry
            ? Utf8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(entry.Protected), siteId.ToByteArray(), DataProtectionScope.CurrentUser))
            : null;

    /// <summary>
    /// The site Id is the DPAPI entropy, so the password decrypts only under that same Id; a site
    /// given a new Id cannot read it.
    /// </summary>
    public Task SetAsync(Guid siteId, string password, CancellationToken cancellationToken = default)
        => _store.SaveAsync(Name(siteId), new VaultEntry(1, Convert.ToBase64String(
            ProtectedData.Protect(Utf8.GetBytes(password), siteId.ToByteArray(), DataProtectionScope.CurrentUser))), cancellationToken);

    /// <summary>Forgets the site's password; nothing happens when none is saved.</summary>
    public Task DeleteAsync(Guid siteId, CancellationToken cancellationToken = default)
        => _store.DeleteAsync(Name(siteId), cancellationToken);

    public void Dispose() => _store.Dispose();

    /// <summary>
    /// The N format writes the Guid as 32 hex digits without hyphens.
    /// </summary>
    static string Name(Guid siteId) => $"site-password-{siteId:N}";
}

internal sealed record VaultEntry([property: JsonRequired] int Version, [property: JsonRequired] string Protected) : IStateDocument
{
    public void Validate()
    {
        // Version 1 is the only accepted layout, and an empty Protected is rejected before any
        // Base64 decoding.
        if (Version != 1 || string.IsNullOrEmpty(Protected)) throw new InvalidDataException("Unsupported saved password entry.");
    }
}
