// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into RalteLio.Persistence only on
// non-Windows builds, where DPAPI does not exist. It offers the two calls CredentialVault makes and really protects the
// data for the current user: AES-256-GCM under a random per-user key kept in the user's profile
// (<ApplicationData>/RalteLio/protected-data.key, mode 600); optionalEntropy is bound in as associated data.
// Blob layout: nonce (12 bytes) | tag (16 bytes) | ciphertext. Tampering or another user's key throws CryptographicException.
#pragma warning disable CA1416 // Unix file modes: this file is compiled only into non-Windows builds.
namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser }

internal static class ProtectedData
{
    const int NonceSize = 12, TagSize = 16;
    static byte[]? _key;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var blob = new byte[NonceSize + TagSize + userData.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, NonceSize));
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(blob.AsSpan(0, NonceSize), userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), optionalEntropy);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The protected data is incomplete.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    static byte[] Key() => _key ??= LoadOrCreateKey();

    static byte[] LoadOrCreateKey()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "RalteLio");
        Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string path = Path.Combine(folder, "protected-data.key");
        if (!File.Exists(path))
        {
            // Written aside and moved in without overwriting, so two processes creating the key at once agree on one key.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                    stream.Write(RandomNumberGenerator.GetBytes(32));
                File.Move(temp, path, false);
            }
            catch (IOException) when (File.Exists(path)) { }
            finally { File.Delete(temp); }
        }
        var key = File.ReadAllBytes(path);
        return key.Length == 32 ? key : throw new CryptographicException("The per-user protection key is damaged.");
    }
}
