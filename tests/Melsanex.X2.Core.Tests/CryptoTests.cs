/*
 * Exercises AesGcmHkdfStreaming, the segmented AES-GCM stream used for sealed data, together with
 * VaultCrypto key naming and how FileSyncStore stores data on disk. Seal and Open do a full round
 * trip under one shared random key and a default associated label. Each test changes one thing,
 * such as the bytes, the label, the offset or the key, and checks the result.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Melsanex.X2.Core.Crypto;
using Melsanex.X2.Core.Sync;

namespace Melsanex.X2.Core.Tests;

public class CryptoTests
{
    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// Associated data bound to each sealed stream. Opening with any other label must fail.
    /// </summary>
    private static readonly byte[] Aad = Encoding.UTF8.GetBytes("blob-1");

    private static byte[] Seal(byte[] plain, byte[]? aad = null)
    {
        var output = new MemoryStream();
        new AesGcmHkdfStreaming(Key).Encrypt(new MemoryStream(plain), output, aad ?? Aad);
        return output.ToArray();
    }

    private static byte[] Open(byte[] sealedBytes, byte[]? aad = null)
    {
        // Offset 0 means the sealed bytes start at the beginning of the source stream.
        using var s = new AesGcmHkdfStreaming(Key).OpenRead(new MemoryStream(sealedBytes), 0, aad ?? Aad, false);
        var copy = new MemoryStream();
        s.CopyTo(copy);
        return copy.ToArray();
    }

    [Fact]
    public void SealedStreamRoundTripsAndSeeks()
    {
        var plain = RandomNumberGenerator.GetBytes(200_000);   // four segments
        var sealedBytes = Seal(plain);
        Assert.Equal(plain, Open(sealedBytes));
        Assert.Empty(Open(Seal([])));

        // Read from a position inside the sealed stream, the way a ZIP is read through it.
        var withPrefix = new byte[10].Concat(sealedBytes).ToArray();
        // Offset 10 skips the prefix. Length reports the plaintext size, not the sealed size, so
        // seeking works in plaintext positions.
        using var s = new AesGcmHkdfStreaming(Key).OpenRead(new MemoryStream(withPrefix), 10, Aad, false);
        Assert.Equal(plain.Length, s.Length);
        s.Seek(150_000, SeekOrigin.Begin);
        var part = new byte[100];
        s.ReadExactly(part);
        Assert.Equal(plain[150_000..150_100], part);
    }

    [Fact]
    public void SealedStreamRefusesTamperedCutReorderedOrRelabelledData()
    {
        var plain = RandomNumberGenerator.GetBytes(140_000);   // three segments of 64 KiB sealed
        var sealedBytes = Seal(plain);

        var tampered = (byte[])sealedBytes.Clone();
        // Byte 100 lies inside the first sealed segment, just past the 40-byte header that the
        // other cases count from.
        tampered[100] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => Open(tampered));

        Assert.ThrowsAny<CryptographicException>(() => Open(sealedBytes[..(40 + 65536)]));      // cut at a segment
        // Dropping the last five bytes damages the final segment.
        Assert.ThrowsAny<CryptographicException>(() => Open(sealedBytes[..^5]));

        var reordered = (byte[])sealedBytes.Clone();
        // Swaps the first two sealed segments. Each one is still intact on its own, so the stream
        // must reject them for being out of place.
        Array.Copy(sealedBytes, 40, reordered, 40 + 65536, 65536);
        Array.Copy(sealedBytes, 40 + 65536, reordered, 40, 65536);
        Assert.ThrowsAny<CryptographicException>(() => Open(reordered));

        Assert.ThrowsAny<CryptographicException>(() => Open(sealedBytes, Encoding.UTF8.GetBytes("blob-2")));
    }

    [Fact]
    public void KeyNamesAndSubkeysAreStableAndIndependent()
    {
        Assert.Equal(VaultCrypto.KeyId(Key), VaultCrypto.KeyId((byte[])Key.Clone()));
        // A key id is 32 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{32}$", VaultCrypto.KeyId(Key));
        Assert.NotEqual(VaultCrypto.KeyId(Key), VaultCrypto.KeyId(RandomNumberGenerator.GetBytes(32)));
        Assert.Equal(32, VaultCrypto.Derive(Key, "a").Length);
        // The same key gives different 32-byte subkeys for different labels.
        Assert.NotEqual(VaultCrypto.Derive(Key, "a"), VaultCrypto.Derive(Key, "b"));
    }

    [Fact]
    public void LocalStoreReopenedWithItsKeyHoldsWhatWasPutIn()
    {
        var dir = Path.Combine(Path.GetTempPath(), "x2-store-" + Guid.NewGuid().ToString("N"));
        try
        {
            var keys = new SyncKeys(Key);
            // A second FileSyncStore on the same folder reads back what the first saved. Flush
            // comes first so that the record is on disk before the reopen.
            var store = new FileSyncStore(dir, Key, keys);
            store.Put("book", 1, new JsonObject { ["id"] = 1, ["name"] = "Secret recipes" });
            store.SaveFile("img_a.png", new MemoryStream(Encoding.UTF8.GetBytes("picture bytes")));
            store.Flush();

            var again = new FileSyncStore(dir, Key, keys);
            Assert.Equal("Secret recipes", again.Get("book", 1)!["name"]!.GetValue<string>());
            using (var f = again.OpenFile("img_a.png")!)
                Assert.Equal("picture bytes", new StreamReader(f).ReadToEnd());
            Assert.Null(again.OpenFile("img_b.png"));

            // Nothing on disk is plain, and another key can't read it.
            foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                var text = Encoding.UTF8.GetString(File.ReadAllBytes(file));
                Assert.DoesNotContain("Secret", text);
                Assert.DoesNotContain("picture", text);
            }
            var other = RandomNumberGenerator.GetBytes(32);
            // Opening the folder under another key already fails in the constructor.
            Assert.ThrowsAny<CryptographicException>(() => new FileSyncStore(dir, other, new SyncKeys(other)));
        }
        finally { Directory.Delete(dir, true); }
    }
}
