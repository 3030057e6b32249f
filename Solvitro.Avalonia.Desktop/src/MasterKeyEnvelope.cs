/*
 * Seals strings under a random 256-bit master key with AES-GCM and opens them again. A blob is one
 * version byte, a 12-byte nonce, a 16-byte tag and the ciphertext, all Base64-encoded. Parse
 * filters stored text down to blobs of this format, Open decrypts them, and the master key itself
 * moves to and from storage as Base64.
 */
using System.Security.Cryptography;
using System.Text;

namespace Solvitro.Avalonia.Desktop.Platform;

internal static class MasterKeyEnvelope
{
    public const int KeyBytes = 32;
    public const byte FormatVersion = 1;

    public const int NonceBytes = 12;
    public const int TagBytes = 16;
    /// <summary>
    /// 29 bytes of header come before the ciphertext.
    /// </summary>
    public const int HeaderBytes = 1 + NonceBytes + TagBytes;

    public static byte[] NewMasterKey() => RandomNumberGenerator.GetBytes(KeyBytes);

    public static string Seal(byte[] master, string plaintext)
    {
        // Each Seal draws a fresh random nonce, so the same plaintext gives a different blob each
        // time.
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var data = Encoding.UTF8.GetBytes(plaintext);
        var ciphertext = new byte[data.Length];
        var tag = new byte[TagBytes];
        using (var gcm = new AesGcm(master, TagBytes))
        {
            gcm.Encrypt(nonce, data, ciphertext, tag);
        }

        // AES-GCM keeps the ciphertext the same length as its input, so "abc" makes a 32-byte
        // blob, which is 44 Base64 characters.
        var blob = new byte[HeaderBytes + ciphertext.Length];
        blob[0] = FormatVersion;
        nonce.CopyTo(blob, 1);
        tag.CopyTo(blob, 1 + NonceBytes);
        ciphertext.CopyTo(blob, HeaderBytes);
        return Convert.ToBase64String(blob);
    }

    /// <summary>Null means this blob is not one ours: legacy plaintext, corruption, or a future format.</summary>
    public static byte[]? Parse(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
        {
            return null;
        }
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(stored);
        }
        catch (FormatException)
        {
            return null;
        }
        // Checks only the length and the version byte. Whether the key and the tag match is
        // decided by Open.
        return bytes.Length >= HeaderBytes && bytes[0] == FormatVersion ? bytes : null;
    }

    public static string? Open(byte[] master, byte[] blob)
    {
        try
        {
            // Any exception, including a blob shorter than the header, a master key of the wrong
            // length, or a tag mismatch, ends in the catch and yields null.
            var nonce = blob.AsSpan(1, NonceBytes);
            var tag = blob.AsSpan(1 + NonceBytes, TagBytes);
            var ciphertext = blob.AsSpan(HeaderBytes);
            var data = new byte[ciphertext.Length];
            using var gcm = new AesGcm(master, TagBytes);
            gcm.Decrypt(nonce, ciphertext, tag, data);
            return Encoding.UTF8.GetString(data);
        }
        catch
        {
            return null;
        }
    }

    public static string EncodeMasterKey(byte[] key) => Convert.ToBase64String(key);

    public static byte[]? DecodeMasterKey(string? encoded)
    {
        if (string.IsNullOrWhiteSpace(encoded))
        {
            return null;
        }
        try
        {
            var key = Convert.FromBase64String(encoded.Trim());
            // A key of any length other than 32 bytes is treated as unusable.
            return key.Length == KeyBytes ? key : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
