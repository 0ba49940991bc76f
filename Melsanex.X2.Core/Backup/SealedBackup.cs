using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Melsanex.X2.Core.Crypto;

namespace Melsanex.X2.Core.Backup;

/// <summary>The backup is sealed and no key for it was given, or the one given doesn't open it.</summary>
public sealed class NeedsPasswordException() : BackupException("This backup needs its password or recovery key.");

/// <summary>Neither the backup password nor the recovery key opens the backup.</summary>
public sealed class WrongPasswordException() : BackupException("That password or recovery key doesn't open this backup.");

/// <summary>
/// A backup file, plain or sealed.
///
///   plain  = the ZIP itself (it starts "PK")
///   sealed = "X2BK" || header length (4 bytes, little-endian) || header JSON (<see cref="BackupHeader"/>)
///            || the ZIP sealed with <see cref="AesGcmHkdfStreaming"/> under the file key
///
/// Each wrap is base64 of nonce (12) || AES-GCM ciphertext || tag (16). The file key is wrapped under
/// the backup key (fileWrap); the backup key under PBKDF2-SHA256(password, pwSalt, iter) (pwWrap)
/// and under PBKDF2-SHA256(recovery letters, recSalt, iter) (recWrap).
/// </summary>
public sealed class SealedBackup : IDisposable
{
    public static readonly byte[] Magic = "X2BK"u8.ToArray();
    public static readonly byte[] BodyLabel = "x2 backup v1"u8.ToArray();
    private const int MaxHeader = 64 * 1024;

    private readonly Stream _file;
    private readonly BackupHeader? _header;
    private readonly long _bodyAt;

    private SealedBackup(Stream file, BackupHeader? header, long bodyAt)
    {
        _file = file;
        _header = header;
        _bodyAt = bodyAt;
    }

    public bool IsPlain => _header is null;

    /// <summary>Reads what kind of file this is. The stream is the backup's from here on, and is closed on failure.</summary>
    public static SealedBackup Open(Stream file)
    {
        try
        {
            var start = new byte[8];
            var n = file.ReadAtLeast(start, 8, throwOnEndOfStream: false);
            if (n >= 4 && start[0] == 'P' && start[1] == 'K' && start[2] < 9 && start[3] < 9)
            {
                file.Position = 0;
                return new SealedBackup(file, null, 0);
            }
            if (n < 8 || !start.AsSpan(0, 4).SequenceEqual(Magic)) throw new BackupException("This isn't an X2 backup.");
            var length = BinaryPrimitives.ReadUInt32LittleEndian(start.AsSpan(4));
            if (length > MaxHeader) throw new BackupException("This backup file is damaged.");
            var json = new byte[length];
            if (file.ReadAtLeast(json, json.Length, throwOnEndOfStream: false) < json.Length)
                throw new BackupException("This backup file is damaged.");
            var header = BackupHeader.Parse(json);
            if (header.Version > VaultSnapshot.SupportedVersion) throw new BackupException("This backup is from a newer X2. Update X2 first.");
            return new SealedBackup(file, header, 8 + length);
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    /// <summary>Whether this backup key opens the file. A plain file needs none.</summary>
    public bool Matches(byte[] key) => _header is null || Unwrap(key, _header.FileWrap) is not null;

    /// <summary>The backup key from the password, or else from the 24-letter recovery key.</summary>
    public byte[] Unlock(string secret)
    {
        if (_header is null) throw new InvalidOperationException("A plain backup has no password.");
        var letters = new string(secret.Where(c => c is not (' ' or '-') && !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        return TryWrap(secret, _header.PasswordSalt, _header.PasswordWrap)
            ?? TryWrap(letters, _header.RecoverySalt, _header.RecoveryWrap)
            ?? throw new WrongPasswordException();

        byte[]? TryWrap(string s, string? salt, string? wrap)
        {
            if (s.Length == 0 || salt is null || wrap is null) return null;
            var stretched = Stretch(s, salt, _header.Iterations);
            try { return Unwrap(stretched, wrap); }
            finally { CryptographicOperations.ZeroMemory(stretched); }
        }
    }

    /// <summary>The ZIP body, seekable and read as needed. The stream leaves the file open; <see cref="Dispose"/> closes it.</summary>
    public Stream OpenBody(byte[] key)
    {
        if (_header is null) { _file.Position = 0; return _file; }
        var fileKey = Unwrap(key, _header.FileWrap) ?? throw new WrongPasswordException();
        try { return new AesGcmHkdfStreaming(fileKey).OpenRead(_file, _bodyAt, BodyLabel, leaveOpen: true); }
        catch (CryptographicException) { throw new BackupException("This backup file is damaged."); }
        finally { CryptographicOperations.ZeroMemory(fileKey); }
    }

    public void Dispose() => _file.Dispose();

    /// <summary>A key stretched from a password or recovery key.</summary>
    public static byte[] Stretch(string secret, string salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(secret), Convert.FromBase64String(salt), iterations, HashAlgorithmName.SHA256, 32);

    /// <summary>What a wrap holds, or null when this key didn't make it.</summary>
    public static byte[]? Unwrap(byte[] key, string wrap)
    {
        try
        {
            var w = Convert.FromBase64String(wrap);
            if (w.Length < 28 || key.Length != 32) return null;
            var plain = new byte[w.Length - 28];
            using var gcm = new AesGcm(key, 16);
            gcm.Decrypt(w.AsSpan(0, 12), w.AsSpan(12, plain.Length), w.AsSpan(12 + plain.Length), plain);
            return plain;
        }
        catch (Exception e) when (e is CryptographicException or FormatException) { return null; }
    }
}
