using System.Text;

namespace Melsanex.X2.Core.Crypto;

/// <summary>One sealed file under one key: what FileSyncStore keeps vault.bin in.</summary>
public sealed class SealedMedia(byte[] key)
{
    private static readonly byte[] Label = Encoding.UTF8.GetBytes("x2 sealed media v1");
    private readonly AesGcmHkdfStreaming _aead = new(key);

    /// <summary>A writable stream; what is written is sealed into raw, whole once it is disposed. Raw stays open.</summary>
    public Stream Seal(Stream raw) => _aead.OpenWrite(raw, Label, leaveOpen: true);

    /// <summary>Reads back what Seal wrote, from raw's current position.</summary>
    public Stream Open(Stream raw, bool leaveOpen) => _aead.OpenRead(raw, raw.Position, Label, leaveOpen);
}
