/*
 * Encrypts strings with AES-256-GCM under a 32-byte key that is read from, or on first use
 * generated into, a base64 key file in the given directory. Protect emits base64 of nonce, tag and
 * ciphertext in that order, and Unprotect splits the same layout back apart. Unprotect turns any
 * malformed, truncated or tampered input into null instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;

namespace Fenrania.Core.Account;

/// <summary>
/// Symmetric at-rest protection for non-Windows builds. It is AES-256-GCM with a per-install
/// random key stored in a permission-restricted file, so tokens are not stored in plaintext
/// where DPAPI is unavailable.
/// </summary>
public sealed class PortableSecretProtector : IDataProtector
{
    private const int KeySizeBytes = 32;
    private const int NonceSizeBytes = 12;
    private const int TagSizeBytes = 16;
    private const string KeyFileName = "secret.key";

    private readonly string _keyDir;
    private readonly Lazy<byte[]> _key;

    public PortableSecretProtector(string keyDir)
    {
        _keyDir = keyDir;
        // Key file IO is deferred until the first Protect or Unprotect, and the default
        // thread-safe Lazy runs LoadOrCreateKey only once.
        _key = new Lazy<byte[]>(() => LoadOrCreateKey(_keyDir));
    }

    public string Protect(string plaintext)
    {
        byte[] key = _key.Value;
        byte[] plain = Encoding.UTF8.GetBytes(plaintext);
        // A fresh random nonce per call keeps the same plaintext from producing the same output
        // twice under one key.
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[TagSizeBytes];

        using (var aes = new AesGcm(key, TagSizeBytes))
        {
            aes.Encrypt(nonce, plain, cipher, tag);
        }

        // For a 5-byte plaintext the payload is 12 + 16 + 5 = 33 bytes, which encodes to 44 base64
        // characters.
        byte[] payload = new byte[nonce.Length + tag.Length + cipher.Length];
        Buffer.BlockCopy(nonce, 0, payload, 0, nonce.Length);
        Buffer.BlockCopy(tag, 0, payload, nonce.Length, tag.Length);
        Buffer.BlockCopy(cipher, 0, payload, nonce.Length + tag.Length, cipher.Length);
        return Convert.ToBase64String(payload);
    }

    public string? Unprotect(string protectedText)
    {
        try
        {
            byte[] payload = Convert.FromBase64String(protectedText);
            // Anything under 28 bytes cannot hold a nonce and tag; exactly 28 bytes is valid and
            // decrypts to an empty string.
            if (payload.Length < NonceSizeBytes + TagSizeBytes)
                return null;

            var nonce = payload.AsSpan(0, NonceSizeBytes);
            var tag = payload.AsSpan(NonceSizeBytes, TagSizeBytes);
            var cipher = payload.AsSpan(NonceSizeBytes + TagSizeBytes);
            var plain = new byte[cipher.Length];
            using var aes = new AesGcm(_key.Value, TagSizeBytes);
            // Throws when the tag does not verify (wrong key or altered bytes), which the catch
            // below turns into null.
            aes.Decrypt(nonce, cipher, tag, plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return null;
        }
    }

    private static byte[] LoadOrCreateKey(string keyDir)
    {
        string path = Path.Combine(keyDir, KeyFileName);
        try
        {
            if (File.Exists(path))
            {
                byte[] stored = Convert.FromBase64String(File.ReadAllText(path).Trim());
                // A stored key of the wrong length falls through to generating a new one, after
                // which earlier ciphertext no longer decrypts.
                if (stored.Length == KeySizeBytes)
                    return stored;
            }
        }
        catch
        {
            // Treat a damaged local key file as first-run below. Existing data may become unreadable,
            // but startup never fails because local secret material could not be read.
        }

        Directory.CreateDirectory(keyDir);
        byte[] key = RandomNumberGenerator.GetBytes(KeySizeBytes);
        // The key goes to a unique temp file, is restricted, then moved into place, so the key
        // path never holds a partly written key.
        string tmp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(tmp, Convert.ToBase64String(key));
        TryRestrictPermissions(tmp);
        File.Move(tmp, path, overwrite: true);
        TryRestrictPermissions(path);
        return key;
    }

    private static void TryRestrictPermissions(string path)
    {
        // SetUnixFileMode is unsupported on Windows, so restriction is skipped there.
        if (OperatingSystem.IsWindows())
            return;

        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch
        {
            // Best effort.
        }
    }
}
