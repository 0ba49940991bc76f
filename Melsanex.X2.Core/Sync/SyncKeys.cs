using System.Security.Cryptography;
using System.Text;
using Melsanex.X2.Core.Crypto;
using Melsanex.X2.Core.Notes;

namespace Melsanex.X2.Core.Sync;

/// <summary>
/// The backup key split into subkeys, one per purpose. <see cref="Token"/> and <see
/// cref="Vault"/> go to the server; the other keys stay here (end-to-end).
/// </summary>
public sealed class SyncKeys
{
    private readonly byte[] _idKey, _bodyKey;
    private readonly AesGcmHkdfStreaming _files;

    public string Vault { get; }
    public string Token { get; }

    public SyncKeys(ReadOnlySpan<byte> backupKey)
    {
        // A wrong length is rejected before any subkey is derived, so no partial key set can
        // exist.
        if (backupKey.Length != 32) throw new ArgumentException("The backup key must be 32 bytes.");
        Vault = VaultCrypto.KeyId(backupKey);
        Token = B64Url(VaultCrypto.Derive(backupKey, "x2 sync auth v1"));
        // Each subkey uses its own label, so knowing one (such as the token sent to the server)
        // reveals none of the others.
        _idKey = VaultCrypto.Derive(backupKey, "x2 sync ids v1");
        _bodyKey = VaultCrypto.Derive(backupKey, "x2 sync body v1");
        var fileKey = VaultCrypto.Derive(backupKey, "x2 sync files v1");
        _files = new AesGcmHkdfStreaming(fileKey);
        // The raw file key is wiped once the streaming cipher holds it; the other subkeys stay in
        // fields for the object's lifetime.
        CryptographicOperations.ZeroMemory(fileKey);
    }

    /// <summary>Opaque item id = first 32 base64url chars of HMAC(idKey, "kind:id"). One-way; the server never sees the real id.</summary>
    public string ItemId(string kind, string id) =>
        B64Url(HMACSHA256.HashData(_idKey, Encoding.UTF8.GetBytes(kind + ":" + id))).Substring(0, 32);

    public string BlobId(string fileName) => ItemId("file", fileName);

    /// <summary>Body seal: nonce12(random) || AesGcm-256(record JSON) || tag16; AAD = UTF8(item id), so a body copied to another id will not open.</summary>
    public byte[] SealBody(string itemId, byte[] plain)
    {
        // Sealed size is always plain length + 28, e.g. a 100-byte body seals to 128 bytes.
        var output = new byte[12 + plain.Length + 16];
        RandomNumberGenerator.Fill(output.AsSpan(0, 12));
        // Nonces are random per call, so sealing the same body twice gives different bytes.
        using var gcm = new AesGcm(_bodyKey, 16);
        gcm.Encrypt(output.AsSpan(0, 12), plain, output.AsSpan(12, plain.Length), output.AsSpan(12 + plain.Length, 16), Encoding.UTF8.GetBytes(itemId));
        return output;
    }

    /// <summary>Failure or too short → null (undecryptable; ignore it without rejecting others).</summary>
    public byte[] OpenBody(string itemId, byte[] sealedBody)
    {
        // 28 = 12-byte nonce + 16-byte tag; anything shorter cannot hold even an empty body.
        if (sealedBody.Length < 28) return null;
        var plain = new byte[sealedBody.Length - 28];
        try
        {
            using var gcm = new AesGcm(_bodyKey, 16);
            gcm.Decrypt(sealedBody.AsSpan(0, 12), sealedBody.AsSpan(12, plain.Length), sealedBody.AsSpan(12 + plain.Length, 16), plain, Encoding.UTF8.GetBytes(itemId));
            return plain;
        }
        catch (CryptographicException) { return null; }
    }

    /// <summary>Files are encrypted with the file key; AAD = UTF8(blob id), so a blob swapped to another id will not open.</summary>
    public void SealFile(string blobId, Stream plain, Stream output) => _files.Encrypt(plain, output, Encoding.UTF8.GetBytes(blobId));
    /// <summary>
    /// Decryption starts at the stream's current position, so the caller must not rewind past the
    /// blob's start.
    /// </summary>
    public Stream OpenFile(string blobId, Stream sealedBlob, bool leaveOpen = false) => _files.OpenRead(sealedBlob, sealedBlob.Position, Encoding.UTF8.GetBytes(blobId), leaveOpen);

    /// <summary>base64url without '='.</summary>
    internal static string B64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
