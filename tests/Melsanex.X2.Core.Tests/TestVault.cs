/*
 * Builds throwaway vaults for tests: each TestVault makes its own temporary folder and a random
 * 32-byte key unless one is given, opens a FileSyncStore on them, wraps it in VaultEdits, and
 * deletes the folder on Dispose. Index reads the store's current snapshot, and PlainBackup passes
 * that index and the Bytes reader to SharePack. The static Seal and Zip build backup files byte by
 * byte, so tests can give crafted input to the backup readers without using a store.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Melsanex.X2.Core.Backup;
using Melsanex.X2.Core.Crypto;
using Melsanex.X2.Core.Sync;
using Melsanex.X2.Core.Vault;

namespace Melsanex.X2.Core.Tests;

/// <summary>Vaults in temporary folders, and backups made of them, for the tests.</summary>
internal sealed class TestVault : IDisposable
{
    /// <summary>
    /// A new GUID for each instance keeps tests running side by side out of each other's folders.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "x2-test-" + Guid.NewGuid().ToString("N"));
    public readonly byte[] Key;
    public readonly FileSyncStore Store;
    public readonly VaultEdits Edits;

    public TestVault(byte[]? key = null, Func<long>? clock = null)
    {
        // One key both opens the store and seeds its SyncKeys, so a second FileSyncStore on Dir
        // with Key reads what this one saved.
        Key = key ?? RandomNumberGenerator.GetBytes(32);
        Store = new FileSyncStore(Dir, Key, new SyncKeys(Key));
        Edits = new VaultEdits(Store, clock);
    }

    public VaultIndex Index() => new(Store.Snapshot());

    /// <summary>A plain backup of the whole vault, as the program saves one.</summary>
    public byte[] PlainBackup()
    {
        var output = new MemoryStream();
        SharePack.Write(Index(), "all", 0, Bytes, output);
        return output.ToArray();
    }

    public byte[]? Bytes(string name)
    {
        using var s = Store.OpenFile(name);
        if (s is null) return null;
        var copy = new MemoryStream();
        s.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>
    /// Every exception is swallowed, so a folder that is already gone or still in use never fails
    /// the test that owns it.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }

    /// <summary>A sealed backup of a ZIP body, laid out as SealedBackup reads one.</summary>
    public static byte[] Seal(byte[] zip, byte[] backupKey, string password, string recovery, int version = 1)
    {
        const int iter = 1000;
        string Wrap(byte[] key, byte[] plain)
        {
            // The layout is a 12-byte random nonce, then ciphertext as long as the input, then a
            // 16-byte tag; a 32-byte key comes to 60 bytes before Base64.
            var w = new byte[12 + plain.Length + 16];
            RandomNumberGenerator.Fill(w.AsSpan(0, 12));
            using var gcm = new AesGcm(key, 16);
            gcm.Encrypt(w.AsSpan(0, 12), plain, w.AsSpan(12, plain.Length), w.AsSpan(12 + plain.Length));
            return Convert.ToBase64String(w);
        }
        var fileKey = RandomNumberGenerator.GetBytes(32);
        var pwSalt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        var recSalt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        var header = new BackupHeader(version, VaultCrypto.KeyId(backupKey), iter,
            pwSalt, Wrap(SealedBackup.Stretch(password, pwSalt, iter), backupKey),
            recSalt, Wrap(SealedBackup.Stretch(recovery, recSalt, iter), backupKey),
            Wrap(backupKey, fileKey));
        var json = Encoding.UTF8.GetBytes(header.ToJson());
        var output = new MemoryStream();
        // The output is the magic bytes, a 4-byte little-endian header length, the UTF-8 JSON
        // header and then the streamed body; for example, a 300-byte header gives the length bytes
        // 2C 01 00 00.
        output.Write(SealedBackup.Magic);
        var length = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(length, (uint)json.Length);
        output.Write(length);
        output.Write(json);
        new AesGcmHkdfStreaming(fileKey).Encrypt(new MemoryStream(zip), output, SealedBackup.BodyLabel);
        return output.ToArray();
    }

    /// <summary>A ZIP holding the given backup JSON and media entries.</summary>
    public static byte[] Zip(string json, params string[] media)
    {
        var output = new MemoryStream();
        // leaveOpen is true so output stays readable, and the archive is disposed before ToArray
        // so that its directory is written.
        using (var zip = new System.IO.Compression.ZipArchive(output, System.IO.Compression.ZipArchiveMode.Create, true))
        {
            using (var w = new StreamWriter(zip.CreateEntry(VaultSnapshot.JsonName).Open())) w.Write(json);
            foreach (var m in media) using (var w = new StreamWriter(zip.CreateEntry(m).Open())) w.Write("bytes of " + m);
        }
        return output.ToArray();
    }
}
