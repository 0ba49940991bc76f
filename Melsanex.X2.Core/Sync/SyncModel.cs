using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Melsanex.X2.Core.Backup;
using Melsanex.X2.Core.Notes;

namespace Melsanex.X2.Core.Sync;

/// <summary>Four entities: books / notes / settings singleton (`"settings"`) / ribbon (`"ribbon"`). </summary>
public static class SyncKinds
{
    /// <summary>
    /// These strings also feed ItemId, so renaming one changes every opaque id for that kind.
    /// </summary>
    public const string Book = "book", Note = "note", Ribbon = "ribbon", Settings = "settings";
    /// <summary>Push order: books first, notes last.</summary>
    public static int Order(string kind) => kind switch
    {
        Book => 0,
        Ribbon => 1,
        Settings => 2,
        Note => 3,
        _ => 4
    };
}

/// <summary>
/// One unencrypted sync record: kind, id and its JSON data, with a stable content hash.
/// </summary>
public sealed class SyncRecord
{
    public SyncRecord(string kind, string id, JsonObject data) { Kind = kind; Id = id; Data = data; }
    public string Kind { get; }
    public string Id { get; }
    public JsonObject Data { get; }

    private string _hash;
    public string Hash => _hash ??= HashOf(Data);

    /// <summary>
    /// Falls back to createdAt, then 0, so records without timestamps sort as oldest.
    /// </summary>
    public long UpdatedAt => Number(Data["updatedAt"]) ?? Number(Data["createdAt"]) ?? 0;

    /// <summary>
    /// Accepts long, int, double (truncated) or a numeric string; anything else, including a
    /// missing node, yields null.
    /// </summary>
    public static long? Number(JsonNode n) => n is JsonValue v
        ? v.TryGetValue<long>(out var l) ? l : v.TryGetValue<int>(out var i) ? i : v.TryGetValue<double>(out var d) ? (long)d : v.TryGetValue<string>(out var t) && long.TryParse(t, out var p) ? p : (long?)null
        : null;

    /// <summary>body plaintext: {"v":1,"kind","data"}.</summary>
    public byte[] ToBody() => JsonSerializer.SerializeToUtf8Bytes(new JsonObject { ["v"] = 1, ["kind"] = Kind, ["data"] = Data.DeepClone() });

    /// <summary>Parse from the body; kind from the body, id from data. Unreadable bodies return null.</summary>
    public static SyncRecord FromBody(byte[] body)
    {
        try
        {
            // DeepClone below detaches the data from the parsed document so the record owns an
            // independent tree.
            if (JsonNode.Parse(body) is not JsonObject o) return null;
            var kind = o["kind"]?.GetValue<string>();
            if (kind == null || o["data"] is not JsonObject d) return null;
            // Settings is a singleton with a fixed id; other kinds need a numeric data.id, or the
            // body is dropped.
            var id = kind == SyncKinds.Settings ? "settings" : Number(d["id"])?.ToString();
            return id == null ? null : new SyncRecord(kind, id, (JsonObject)d.DeepClone());
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>
    /// The hash depends only on content: keys are ordered and null members skipped, so
    /// {"a":1,"b":null} hashes the same as {"a":1}.
    /// </summary>
    public static string HashOf(JsonNode node) { var sb = new StringBuilder(); Canon(node, sb); return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant(); }
    private static void Canon(JsonNode n, StringBuilder sb)
    {
        switch (n)
        {
            case null: sb.Append("null"); break;
            case JsonObject o:
                sb.Append('{');
                bool first = true;
                // Ordinal sort keeps key order independent of culture and of insertion order.
                foreach (var kv in o.Where(kv => kv.Value != null).OrderBy(kv => kv.Key, StringComparer.Ordinal))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // Keys are serialized as JSON strings so quotes or commas inside a key cannot
                    // make two objects canonicalize alike.
                    sb.Append(JsonSerializer.Serialize(kv.Key)).Append(':');
                    Canon(kv.Value, sb);
                }
                sb.Append('}');
                break;
            case JsonArray a:
                sb.Append('[');
                // Array order is kept, since it carries meaning; only object keys are sorted.
                for (int i = 0; i < a.Count; i++)
                { if (i > 0) sb.Append(','); Canon(a[i], sb); }
                sb.Append(']');
                break;
            default: sb.Append(n.ToJsonString()); break;
        }
    }

    /// <summary>File names this record references; only safe names are kept (<see cref="VaultSnapshot.IsSafeName"/>).</summary>
    public IEnumerable<string> Files()
    {
        var f = new List<string>();
        switch (Kind)
        {
            case SyncKinds.Note:
                if (StringField("cover") is { } c) f.Add(c);
                // HTML is only parsed when the content contains '<', skipping plain text.
                if (StringField("content") is { } content && content.Contains('<'))
                    foreach (var p in NoteHtml.Parse(content))
                    { if (p.Image is { } i) f.Add(i); if (p.File is { } a) f.Add(a.Name); }
                break;
            case SyncKinds.Book:
                if (StringField("banner") is { } b) f.Add(b);
                break;
            case SyncKinds.Settings:
                foreach (var k in new[] { "home_banner", "profile_photo", "pill_picture", "pill_full" })
                    if (StringField(k) is { } v) f.Add(v);
                break;
        }
        // Unsafe names are filtered out and duplicates removed, so a file referenced twice is
        // listed once.
        return f.Where(VaultSnapshot.IsSafeName).Distinct();
    }

    /// <summary>
    /// Non-string values (numbers, objects) count as absent rather than being converted.
    /// </summary>
    private string StringField(string k) => Data[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}

/// <summary>Server item (opaque until decrypted). A <c>Deleted</c> tombstone keeps the same id; ignore <c>Body</c>.</summary>
public sealed record RemoteItem(string Id, long Seq, bool Deleted, byte[] Body, long UpdatedAt);

/// <summary>An item to push. <c>Base</c> = seen seq (no such item = 0); <c>Deleted</c> with <c>Body=null</c>.</summary>
public sealed record PushItem(string Id, long Base, bool Deleted, byte[] Body);

/// <summary>Outcome per pushed item.</summary>
public sealed record PushResult(string Id, bool Ok, long Seq, bool Conflict, string Error);

/// <summary>Sync failure with an optional status and error code.</summary>
public sealed class SyncException(string message, int status = 0, string code = null) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}
