using System.Security.Cryptography;
using System.Text;

namespace Melsanex.X2.Core.Crypto;

/// <summary>Names and subkeys made from a backup key. Both are one-way: neither gives the key back.</summary>
public static class VaultCrypto
{
    /// <summary>
    /// A stable name for a backup key: 32 lowercase hex digits, so it is safe as a folder name on
    /// any file system and as a header value.
    /// </summary>
    public static string KeyId(ReadOnlySpan<byte> key) => Convert.ToHexString(Hkdf(key, 16, "x2 key id v1")).ToLowerInvariant();

    /// <summary>A 32-byte subkey: HKDF-SHA256 of the key with the label as info.</summary>
    public static byte[] Derive(ReadOnlySpan<byte> key, string label) => Hkdf(key, 32, label);

    private static byte[] Hkdf(ReadOnlySpan<byte> key, int length, string label)
    {
        var output = new byte[length];
        HKDF.DeriveKey(HashAlgorithmName.SHA256, key, output, [], Encoding.UTF8.GetBytes(label));
        return output;
    }
}
