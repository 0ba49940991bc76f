using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Melsanex.X2.Core.Sync;

/// <summary>
/// 跟上一次同步對到哪的狀態,存成一份小 JSON 檔。
///
/// <see cref="Waiting.Body"/> 是 <c>byte[]</c>,<see cref="System.Text.Json"/> 直接轉成 base64 字串。
/// </summary>
public sealed class SyncState
{
    /// <summary>上次拉到幾號(之後只拿號碼比這個大的)。</summary>
    [JsonPropertyName("cursor")]
    public long Cursor { get; set; }

    /// <summary>每筆「已知的東西」 → 號碼與校驗。</summary>
    [JsonPropertyName("known")]
    public Dictionary<string, Known> KnownItems { get; set; } = new();

    /// <summary>已經傳過的檔案有哪些(不必每次都再問一遍)。</summary>
    [JsonPropertyName("uploaded")]
    public HashSet<string> Uploaded { get; set; } = new();

    /// <summary>送出去還在等確認的那一批。</summary>
    [JsonPropertyName("waiting")]
    public List<Waiting> WaitingItems { get; set; } = new();

    /// <summary>一筆「已知的東西」:號碼、種類、記錄 id 與校驗。</summary>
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

    /// <summary>送出去還在等確認的一筆。</summary>
    public sealed class Waiting
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        /// <summary>
        /// Sequence number attached to the batch when it was sent.
        /// </summary>
        [JsonPropertyName("seq")]
        public long Seq { get; set; }

        /// <summary>整包內容的 bytes;序列化時是 base64 字串。</summary>
        [JsonPropertyName("body")]
        public byte[]? Body { get; set; }
    }
}
