using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Melsanex.X2.Core.Backup;
using Melsanex.X2.Core.Crypto;

namespace Melsanex.X2.Core.Sync;

/// The PC's local mirror of the vault: one sealed file holding the records, plus a sealed
/// copy of every media file. Sealed under a key derived from the backup key, so a copied
/// folder leaks nothing.
public sealed class FileSyncStore : ISyncStore
{
    private readonly string _dir;
    private readonly SyncKeys _keys;
    private readonly SealedMedia _seal;
    private readonly object _gate = new();
    private Timer? _saveTimer;
    private bool _pending;

    private Dictionary<string, JsonObject> _items = new();
    private SyncState _state = new();

    public FileSyncStore(string dir, ReadOnlySpan<byte> backupKey, SyncKeys keys)
    {
        _dir = dir;
        _keys = keys;
        var key = VaultCrypto.Derive(backupKey, "x2 pc local v1");
        _seal = new SealedMedia(key);
        // The derived key is only needed to build the seal; clearing the local buffer keeps it
        // from lingering in memory after construction.
        CryptographicOperations.ZeroMemory(key);
        Directory.CreateDirectory(Path.Combine(_dir, "files"));
        Load();
    }

    private string DataFile => Path.Combine(_dir, "vault.bin");

    private string FilePath(string name) => Path.Combine(_dir, "files", _keys.BlobId(name) + ".bin");

    /// True for an empty local mirror.
    public bool IsEmpty { get { lock (_gate) return _items.Count == 0; } }

    private static string Key(string kind, string id) => kind + ":" + id;

    // MARK: persistence

    private void Load()
    {
        if (!File.Exists(DataFile)) return;
        using var raw = File.OpenRead(DataFile);
        using var plain = _seal.Open(raw, true);
        var doc = JsonNode.Parse(plain) as JsonObject ?? new JsonObject();
        var items = doc["items"] as JsonObject ?? new JsonObject();
        // Entries whose value is not a JSON object are dropped on load; each kept value is cloned
        // so it is detached from the parsed document.
        _items = items.Where(kv => kv.Value is JsonObject)
            .ToDictionary(kv => kv.Key, kv => (JsonObject)kv.Value!.DeepClone());
        _state = doc["state"] is JsonObject s
            ? JsonSerializer.Deserialize<SyncState>(s) ?? new SyncState() : new SyncState();
    }

    private void SaveSoon()
    {
        lock (_gate)
        {
            _pending = true;
            // The timer is created once and re-armed on each change, so a burst of edits within
            // 500 ms collapses into a single save; exceptions are swallowed because nothing waits
            // on the timer thread, and a failed save stays pending for the next save or Flush.
            _saveTimer ??= new Timer(_ => { try { Flush(); } catch { } });
            _saveTimer.Change(500, Timeout.Infinite);
        }
    }

    /// <summary>
    /// The pending check is done under the lock but Save runs after releasing it; Save takes the
    /// lock itself and clears the flag once written, so a second Flush finds nothing to do.
    /// </summary>
    public void Flush() { lock (_gate) { if (!_pending) return; } Save(); }

    public void Save()
    {
        lock (_gate)
        {
            var items = new JsonObject();
            foreach (var (k, v) in _items) items[k] = v.DeepClone();
            var doc = new JsonObject { ["v"] = 1, ["items"] = items,
                ["state"] = JsonSerializer.SerializeToNode(_state) };
            var tmp = DataFile + ".tmp";
            using (var raw = File.Create(tmp))
            using (var w = _seal.Seal(raw)) JsonSerializer.Serialize(w, doc);
            // Writing to a temp file and then moving it over the data file means a crash mid-write
            // leaves the previous vault.bin intact rather than a truncated one.
            File.Move(tmp, DataFile, overwrite: true);
            _pending = false;
        }
    }

    // MARK: records

    public IReadOnlyList<SyncRecord> Records()
    {
        lock (_gate) return _items.Select(kv =>
        {
            // Keys are built as kind:id, so the first colon splits kind from id even when the id
            // itself contains colons.
            var i = kv.Key.IndexOf(':');
            return new SyncRecord(kv.Key[..i], kv.Key[(i + 1)..], (JsonObject)kv.Value.DeepClone());
        }).ToList();
    }

    public SyncRecord? Current(string kind, string id)
    {
        lock (_gate)
            return _items.TryGetValue(Key(kind, id), out var d)
                ? new SyncRecord(kind, id, (JsonObject)d.DeepClone()) : null;
    }

    // MARK: merge levers

    /// A note whose book is not held is not applied. Returns whether it was applied.
    public bool Apply(SyncRecord r)
    {
        lock (_gate)
        {
            // A note naming a book that is not held is refused so the mirror never keeps a note
            // without its notebook; a note without a numeric bookId is applied.
            if (r.Kind == "note" && SyncRecord.Number(r.Data["bookId"]) is { } bookId
                && !_items.ContainsKey(Key("book", bookId.ToString()))) return false;
            _items[Key(r.Kind, r.Id)] = (JsonObject)r.Data.DeepClone();
            return true;
        }
    }

    public void Remove(string kind, string id)
    {
        lock (_gate)
        {
            _items.Remove(Key(kind, id));
            // Removing a book also drops every note whose bookId matches, keeping the same
            // no-orphan rule that Apply enforces.
            if (kind == "book")
                foreach (var k in _items.Where(kv => kv.Key.StartsWith("note:")
                    && SyncRecord.Number(kv.Value["bookId"])?.ToString() == id).Select(kv => kv.Key).ToList())
                    _items.Remove(k);
        }
    }

    public void KeepConflictCopy(SyncRecord note)
    {
        lock (_gate)
        {
            var copyId = NewId();
            var data = (JsonObject)note.Data.DeepClone();
            data["id"] = copyId;
            // A missing, non-string or blank title becomes "Untitled" so the copy always gets a
            // readable title.
            var title = data["title"] is JsonValue tv && tv.TryGetValue<string>(out var t) && t.Trim().Length > 0 ? t : "Untitled";
            data["title"] = title + " (conflict copy)";
            _items[Key("note", copyId.ToString())] = data;
        }
    }

    // MARK: media

    public Stream? OpenFile(string name)
    {
        var p = FilePath(name);
        if (!File.Exists(p)) return null;
        var raw = File.OpenRead(p);
        return _keys.OpenFile(_keys.BlobId(name), raw, leaveOpen: false);
    }

    public bool HasFile(string name) => File.Exists(FilePath(name));

    public void SaveFile(string name, Stream plain)
    {
        var path = FilePath(name);
        var tmp = path + ".tmp";
        using (var raw = File.Create(tmp)) _keys.SealFile(_keys.BlobId(name), plain, raw);
        File.Move(tmp, path, overwrite: true);
    }

    // MARK: state + ids + inbox

    public SyncState LoadState()
    {
        // A round trip through JSON hands the caller a separate copy, so edits to it do not reach
        // the held state until SaveState.
        lock (_gate) return JsonSerializer.Deserialize<SyncState>(JsonSerializer.Serialize(_state))!;
    }

    public void SaveState(SyncState state) { lock (_gate) _state = state; Save(); }

    /// <summary>
    /// Ids start at 2^40 and step in units of 512 plus a random low part, so every generated id is
    /// at least 1099511627776 and stays far below long.MaxValue (at most about 2^40 + 2^40).
    /// </summary>
    public static long NewId() =>
        1099511627776L + RandomNumberGenerator.GetInt32(int.MaxValue) * 512L + RandomNumberGenerator.GetInt32(512);

    public void Put(string kind, long id, JsonObject data)
    {
        lock (_gate) _items[Key(kind, id.ToString())] = (JsonObject)data.DeepClone();
        SaveSoon();
    }

    public void PutAll(IEnumerable<(string Kind, long Id, JsonObject Data)> things)
    {
        lock (_gate) foreach (var (kind, id, data) in things) _items[Key(kind, id.ToString())] = (JsonObject)data.DeepClone();
        SaveSoon();
    }

    public JsonObject Settings() { lock (_gate) return _items.TryGetValue(Key("settings", "settings"), out var d) ? (JsonObject)d.DeepClone() : new JsonObject(); }
    public void PutSettings(JsonObject data) { lock (_gate) _items[Key("settings", "settings")] = (JsonObject)data.DeepClone(); SaveSoon(); }
    public JsonObject? Get(string kind, long id) { lock (_gate) return _items.TryGetValue(Key(kind, id.ToString()), out var d) ? (JsonObject)d.DeepClone() : null; }

    /// Everything the mirror holds as a vault envelope - what a PC backup is made of.
    public VaultSnapshot Snapshot()
    {
        var books = new JsonArray(); var notes = new JsonArray(); var ribbons = new JsonArray(); var noteRibbons = new JsonArray();
        var settings = new JsonObject();
        lock (_gate) foreach (var (key, d) in _items)
        {
            var kind = key[..key.IndexOf(':')];
            switch (kind)
            {
                case "book": books.Add(d.DeepClone()); break;
                case "note":
                    notes.Add(d.DeepClone());
                    if (d["ribbons"] is JsonArray rs && SyncRecord.Number(d["id"]) is { } nid)
                        foreach (var r in rs) if (SyncRecord.Number(r) is { } rid) noteRibbons.Add(new JsonArray { nid, rid });
                    break;
                case "ribbon": ribbons.Add(d.DeepClone()); break;
                case "settings": settings = (JsonObject)d.DeepClone(); break;
            }
        }
        var envelope = new JsonObject
        {
            ["format"] = VaultSnapshot.Format, ["version"] = VaultSnapshot.SupportedVersion, ["app"] = "sync",
            ["createdAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["books"] = books, ["notes"] = notes, ["ribbons"] = ribbons, ["noteRibbons"] = noteRibbons,
            ["settings"] = settings,
        };
        // Only files a held note references - the envelope carries no orphaned media.
        var referenced = Records().SelectMany(r => r.Files()).Where(HasFile).ToList();
        // Round-tripping the envelope through text gives the snapshot a fresh tree with no parent
        // links to these nodes.
        return VaultSnapshot.FromJson((JsonObject)JsonNode.Parse(envelope.ToJsonString())!, OpenFile, referenced);
    }
}
