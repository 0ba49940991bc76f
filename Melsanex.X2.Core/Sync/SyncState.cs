using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Melsanex.X2.Core.Sync;

/// <summary>
/// How far the last sync got, kept as a small JSON file.
///
/// <see cref="Waiting.Body"/> is a <c>byte[]</c>, which <see cref="System.Text.Json"/> writes as a base64 string.
/// </summary>
public sealed class SyncState
{
    /// <summary>The last sequence number pulled (later pulls take only higher ones).</summary>
    [JsonPropertyName("cursor")]
    public long Cursor { get; set; }

    /// <summary>Each known item → its sequence number and hash.</summary>
    [JsonPropertyName("known")]
    public Dictionary<string, Known> KnownItems { get; set; } = new();

    /// <summary>The files already uploaded (so the server need not be asked every time).</summary>
    [JsonPropertyName("uploaded")]
    public HashSet<string> Uploaded { get; set; } = new();

    /// <summary>Pulled items that couldn't be applied yet, tried again on the next run.</summary>
    [JsonPropertyName("waiting")]
    public List<Waiting> WaitingItems { get; set; } = new();

    /// <summary>One known item: its sequence number, kind, record id and hash.</summary>
    public sealed class Known
    {
        /// <summary>
        /// Sequence number this record had at the last sync.
        /// </summary>
        [JsonPropertyName("seq")]
        public long Seq { get; set; }

        [JsonPropertyName("kind")]
        public string Kind { get; set; } = "";

        [JsonPropertyName("rid")]
        public string RecordId { get; set; } = "";

        /// <summary>
        /// Null when no checksum has been recorded.
        /// </summary>
        [JsonPropertyName("hash")]
        public string? Hash { get; set; }
    }

    /// <summary>One pulled item waiting to be applied.</summary>
    public sealed class Waiting
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        /// <summary>
        /// The item's sequence number on the server, as it was pulled.
        /// </summary>
        [JsonPropertyName("seq")]
        public long Seq { get; set; }

        /// <summary>The sealed body's bytes; a base64 string when serialised.</summary>
        [JsonPropertyName("body")]
        public byte[]? Body { get; set; }
    }
}
