using System.Security.Cryptography;

namespace RalteLio.Protocols;

/// <summary>
/// Strict, explicit-only helpers. TLS pins are certificate SHA-256.
/// SSH pins are OpenSSH's SHA256-base64 host-key fingerprint; they are not HMAC-hashed known_hosts entries.
/// </summary>
internal static class IdentityFingerprint
{
    public static byte[] ParseTls(string value)
    {
        // Colons are dropped, so "AB:CD:…" and plain hex both parse. Trim removes only outer
        // whitespace, so inner spaces fail the digit check.
        var hexadecimal = value.Replace(":", string.Empty, StringComparison.Ordinal).Trim();
        // 64 hex digits make 32 bytes, the size of a SHA-256 digest.
        if (hexadecimal.Length != 64 || !hexadecimal.All(Uri.IsHexDigit))
        { throw new ArgumentException("TLS SHA-256 fingerprint must contain exactly 64 hex digits."); }
        return Convert.FromHexString(hexadecimal);
    }

    public static byte[] ParseSsh(string? value)
    {
        if (value is null || !value.StartsWith("SHA256:", StringComparison.Ordinal))
        { throw new ArgumentException("SFTP requires an explicit expected host key in OpenSSH SHA256:base64 format."); }
        var encoded = value["SHA256:".Length..];
        // OpenSSH writes SHA-256 fingerprints without "=" padding. Parse the fixed 43-character
        // body as one padded base64 value and then canonicalize it, so that non-canonical
        // encodings are rejected.
        if (encoded.Length != 43) { throw new ArgumentException("SSH SHA-256 fingerprint must be 43 unpadded base64 characters."); }
        byte[] bytes;
        // 43 characters carry 258 bits. Adding one "=" makes a 44-character padded value that
        // decodes to 32 bytes.
        try { bytes = Convert.FromBase64String(encoded + "="); }
        catch (FormatException) { throw new ArgumentException("Invalid SSH SHA-256 fingerprint format."); }
        // The round trip rejects a last character with nonzero spare bits, which would otherwise
        // decode to the same 32 bytes.
        if (bytes.Length != 32 || Convert.ToBase64String(bytes).TrimEnd('=') != encoded)
        { throw new ArgumentException("Invalid SSH SHA-256 fingerprint format."); }
        return bytes;
    }

    /// <summary>
    /// Input is the raw certificate or host key. It is hashed here and compared in fixed time, and
    /// a length mismatch returns false.
    /// </summary>
    public static bool Matches(byte[] expected, byte[] input) =>
        CryptographicOperations.FixedTimeEquals(expected, SHA256.HashData(input));
}
