using System.Collections;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Melsanex.X2.Core.Notes;
using static Melsanex.X2.Core.Sync.SyncRecord;

namespace Melsanex.X2.Core.Sync;

/// <summary>
/// Edits to notebooks, notes, ribbons and shared settings, applied straight to the file store so
/// every client does them the same way: deleting a book also takes what is inside it
/// (<see cref="DeleteBook"/>), and the trash can bring things back (<see cref="Restore"/>).
/// </summary>
/// <remarks>The clock can be passed in; without one the system time is used.</remarks>
public sealed class VaultEdits
{
    private readonly FileSyncStore store;
    private readonly Func<long> clock;

    public const string HomeIcon = "x2-home";

    public VaultEdits(FileSyncStore store, Func<long>? clock = null)
    {
        this.store = store;
        // Time is kept in Unix milliseconds. Ordering by DeletedAt and matching stamps both depend
        // on this one clock.
        this.clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    private long Now() => clock();

    private static long? L(JsonObject d, string k) => Number(d[k]);
    /// <summary>
    /// A missing or non-string value reads as the empty string, which never equals a trimmed
    /// non-empty name.
    /// </summary>
    private static string S(JsonObject d, string k) => d[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    private IEnumerable<JsonObject> All(string kind) =>
        store.Records().Where(r => r.Kind == kind).Select(r => r.Data);

    /// <summary>The swatches a notebook is painted in, by position, on every client the same.</summary>
    public static readonly int[] BookColors =
    [
        unchecked((int)0xFF8E63FF), unchecked((int)0xFFF2A25C), unchecked((int)0xFF2BB3A0),
        unchecked((int)0xFFE8689F), unchecked((int)0xFF5A6BE8), unchecked((int)0xFFB9A2F5),
    ];

    // -------------------------------------------------------------------- books

    public long CreateBook(string name, string icon, int color, long? parentId = null)
    {
        var id = FileSyncStore.NewId();
        var at = Now();
        // The new book goes after its siblings: the highest sortOrder plus one. With siblings at 0
        // and 3 it gets 4. With no siblings, DefaultIfEmpty(-1) gives 0.
        var order = All("book").Where(b => L(b, "parentId") == parentId)
                               .Select(b => (int)(L(b, "sortOrder") ?? 0)).DefaultIfEmpty(-1).Max() + 1;
        var data = new JsonObject
        {
            ["id"] = id, ["name"] = name.Trim(), ["icon"] = icon, ["locked"] = false, ["hidden"] = false,
            ["sortOrder"] = order, ["createdAt"] = at, ["updatedAt"] = at, ["color"] = color,
        };
        // A top-level book has no parentId key at all rather than a null. The parentId checks
        // elsewhere treat a missing key as top level.
        if (parentId is { } p) data["parentId"] = p;
        store.Put("book", id, data);
        return id;
    }

    public bool UpdateBook(long id, string name, string icon, int color)
    {
        var d = store.Get("book", id);
        if (d == null) return false;
        // When nothing differs, nothing is written and updatedAt stays as it was, so other clients
        // see no change.
        if (S(d, "name") == name.Trim() && S(d, "icon") == icon && L(d, "color") == color) return false;
        d["name"] = name.Trim(); d["icon"] = icon; d["color"] = color; d["updatedAt"] = Now();
        store.Put("book", id, d);
        return true;
    }

    /// <summary>The top-level notebook that holds titles of one's own. Every client finds the same
    /// one, or creates it when there is none that is visible and not in the trash.</summary>
    public long HomeBookId()
    {
        foreach (var b in All("book"))
            if (L(b, "parentId") == null && S(b, "icon") == HomeIcon && L(b, "deletedAt") == null
                && !(b["hidden"] is JsonValue v && v.TryGetValue<bool>(out var hidden) && hidden)
                && L(b, "id") is { } homeId)
                return homeId;
        // None yet, or the one you had is in the trash: a visible, unlocked place of its own.
        return CreateBook("Home notes", HomeIcon, BookColors[0]);
    }

    /// <summary>A title of your own, placed in the home notebook with the next swatch in turn.</summary>
    public long CreateHomeTitle(string name)
    {
        var home = HomeBookId();
        // Only live children count. The colour cycles through the swatches: the seventh title
        // wraps back to index 0.
        var placed = All("book").Count(b => L(b, "parentId") == home && L(b, "deletedAt") == null);
        return CreateBook(name, "star", BookColors[placed % BookColors.Length], home);
    }

    public bool RenameBook(long id, string name)
    {
        var d = store.Get("book", id);
        // A name that is blank after trimming is refused.
        if (d == null || name.Trim().Length == 0 || S(d, "name") == name.Trim()) return false;
        d["name"] = name.Trim(); d["updatedAt"] = Now();
        store.Put("book", id, d);
        return true;
    }

    /// <summary>Move a notebook into another, or to the top level (null). A notebook cannot be put
    /// inside itself or one of its children, which would make a loop nothing could ever show.</summary>
    public bool MoveBook(long id, long? parentId)
    {
        var d = store.Get("book", id);
        if (d == null) return false;
        // The loop check comes first, so a move under one's own descendant is refused even when
        // the parent would be unchanged.
        if (parentId is { } p && (p == id || Descendants(id).Contains(p))) return false;
        if (L(d, "parentId") == parentId) return false;
        // The moved notebook goes to the end of its new siblings, using the same max-plus-one rule
        // as CreateBook.
        var order = All("book").Where(b => L(b, "parentId") == parentId)
                               .Select(b => (int)(L(b, "sortOrder") ?? 0)).DefaultIfEmpty(-1).Max() + 1;
        // Moving to the top level removes the key instead of storing null.
        if (parentId is { } pp) d["parentId"] = pp; else d.Remove("parentId");
        d["sortOrder"] = order; d["updatedAt"] = Now();
        store.Put("book", id, d);
        return true;
    }

    /// <summary>Sets the name of a notebook's banner file. Null takes it back off.</summary>
    public bool SetBookBanner(long id, string? banner)
    {
        var d = store.Get("book", id);
        if (d == null) return false;
        var old = d["banner"] is JsonValue jv && jv.TryGetValue<string>(out var o) ? o : null;
        if (old == banner) return false;
        if (banner == null) d.Remove("banner"); else d["banner"] = banner;
        d["updatedAt"] = Now();
        store.Put("book", id, d);
        return true;
    }

    public bool SetNoteOrder(long bookId, IReadOnlyList<long> ids)
    {
        var notes = All("note").Where(n => L(n, "bookId") == bookId)
                               .OrderBy(n => L(n, "sortOrder") ?? 0).ThenBy(n => L(n, "createdAt") ?? 0)
                               .ThenBy(n => L(n, "id")).ToList();
        var byId = notes.ToDictionary(n => L(n, "id")!.Value);
        // Unknown ids are dropped, and repeated ids keep their first place. Notes left out of the
        // list follow in their current order. For example, with current order A, B, C, the list
        // [C, X, C] gives C=0, A=1, B=2.
        var order = ids.Where(byId.ContainsKey).Distinct().ToList();
        order.AddRange(notes.Select(n => L(n, "id")!.Value).Where(x => !order.Contains(x)));
        var changed = new List<(string, long, JsonObject)>();
        for (var i = 0; i < order.Count; i++)
        {
            var d = byId[order[i]];
            // Only notes whose position really changes are written, in one batch.
            if (L(d, "sortOrder") != i) { d["sortOrder"] = i; changed.Add(("note", order[i], d)); }
        }
        if (changed.Count == 0) return false;
        store.PutAll(changed);
        return true;
    }

    /// <summary>Every notebook inside this one at any depth: taking a box takes what is in it.</summary>
    public List<long> Descendants(long id)
    {
        var all = All("book").ToList();
        var found = new List<long>();
        var queue = new Queue<long>([id]);
        while (queue.Count > 0)
        {
            var here = queue.Dequeue();
            foreach (var b in all)
            {
                // The check against the starting id and against ids already found keeps the walk
                // finite even if stored parent links form a loop. Without them the queue would
                // never empty.
                if (L(b, "parentId") != here || L(b, "id") is not { } cid || found.Contains(cid) || cid == id) continue;
                found.Add(cid);
                queue.Enqueue(cid);
            }
        }
        return found;
    }

    /// <summary>Marks a notebook and everything inside it as deleted; clients drop it on the way in.</summary>
    public void DeleteBook(long id)
    {
        var at = Now();
        var ids = new HashSet<long>([id, .. Descendants(id)]);
        var changed = new List<(string, long, JsonObject)>();
        foreach (var b in All("book"))
            if (L(b, "id") is { } bid && ids.Contains(bid) && L(b, "deletedAt") == null)
            {
                // Every notebook and note taken here gets the very same stamp. Restore and Trash
                // find what left together by comparing these stamps for equality, so a separate
                // Now() per item would split one deletion into many.
                b["deletedAt"] = at;
                changed.Add(("book", bid, b));
            }
        foreach (var n in All("note"))
            if (L(n, "bookId") is { } bid && ids.Contains(bid) && L(n, "deletedAt") == null && L(n, "id") is { } nid)
            {
                n["deletedAt"] = at;
                changed.Add(("note", nid, n));
            }
        if (changed.Count > 0) store.PutAll(changed);
    }

    /// <summary>Locking and hiding differ only in the key they set, so only the key is chosen here.</summary>
    public bool SetBookLocked(long id, bool locked) => SetBookFlag(id, "locked", locked);
    public bool SetBookHidden(long id, bool hidden) => SetBookFlag(id, "hidden", hidden);

    private bool SetBookFlag(long id, string key, bool value)
    {
        var d = store.Get("book", id);
        if (d == null) return false;
        // A flag that is missing, or not a boolean, counts as different, so it is always written.
        if (d[key] is JsonValue v && v.TryGetValue<bool>(out var old) && old == value) return false;
        d[key] = value; d["updatedAt"] = Now();
        store.Put("book", id, d);
        return true;
    }

    // -------------------------------------------------------------- settings

    /// <summary>The settings that are shared by all clients.</summary>
    public static readonly IReadOnlySet<string> SharedSettings = new HashSet<string>
    { "profile_name", "profile_photo", "home_banner", "pill_picture", "pill_full",
      "home_show_greeting", "home_show_date", "quick_shown" };

    /// <summary>Sets a setting every client shares; null takes it back to the default. A key that
    /// is not shared is refused rather than overwriting someone else's device.</summary>
    public bool SetSetting(string key, JsonNode? value)
    {
        // Keys outside the shared list are refused before anything is read or written.
        if (!SharedSettings.Contains(key)) return false;
        var s = store.Settings();
        // A missing key reads as null, so clearing a setting that is not there is a no-op.
        if (JsonNode.DeepEquals(s[key], value)) return false;
        // A JsonNode can belong to only one parent. The clone lets the caller keep and reuse its
        // own node.
        if (value == null) s.Remove(key); else s[key] = value.DeepClone();
        store.PutSettings(s);
        return true;
    }

    // ---------------------------------------------------------------- ribbons

    /// <summary>The bookmark ribbons that can be put on pages.</summary>
    public long CreateRibbon(string name, int color)
    {
        var id = FileSyncStore.NewId();
        var order = All("ribbon").Select(r => (int)(L(r, "sortOrder") ?? 0)).DefaultIfEmpty(-1).Max() + 1;
        store.Put("ribbon", id, new JsonObject
        {
            ["id"] = id, ["name"] = name.Trim(), ["color"] = color,
            ["sortOrder"] = order, ["createdAt"] = Now(),
        });
        return id;
    }

    public bool UpdateRibbon(long id, string name, int color)
    {
        var d = store.Get("ribbon", id);
        if (d == null) return false;
        if (S(d, "name") == name.Trim() && L(d, "color") == color) return false;
        d["name"] = name.Trim(); d["color"] = color; d["updatedAt"] = Now();
        store.Put("ribbon", id, d);
        return true;
    }

    /// <summary>Removes a ribbon and takes its mark off every page that carried it.</summary>
    public void DeleteRibbon(long id)
    {
        var changed = new List<(string, long, JsonObject)>();
        foreach (var n in All("note"))
        {
            // Entries that are not numbers are skipped when the list is read. Only notes that
            // actually held this ribbon are rewritten.
            var ids = (n["ribbons"] as JsonArray ?? []).OfType<JsonNode>()
                      .Select(Number).OfType<long>().ToList();
            if (!ids.Remove(id)) continue;
            // A note without an id cannot be written back, so it is skipped.
            if (L(n, "id") is not { } nid) continue;
            n["ribbons"] = new JsonArray(ids.Select(x => (JsonNode)x).ToArray());
            n["updatedAt"] = Now();
            changed.Add(("note", nid, n));
        }
        if (changed.Count > 0) store.PutAll(changed);
        // The ribbon record is removed only after the pages that referred to it have been updated.
        store.Remove("ribbon", id.ToString());
        store.Save();
    }

    public bool SetNoteRibbons(long noteId, IEnumerable<long> ribbonIds)
    {
        var r = store.Get("note", noteId);
        if (r == null) return false;
        // Duplicates are dropped, so a ribbon appears on a page at most once.
        var wanted = ribbonIds.Distinct().ToList();
        var current = (r["ribbons"] as JsonArray ?? [])
                      .OfType<JsonNode>().Select(Number).OfType<long>().ToList();
        // This comparison ignores order. The same ribbons in a new order count as no change.
        if (current.Count == wanted.Count && current.All(wanted.Contains)) return false;
        r["ribbons"] = new JsonArray(wanted.Select(x => (JsonNode)x).ToArray());
        r["updatedAt"] = Now();
        store.Put("note", noteId, r);
        return true;
    }

    // ------------------------------------------------------------------ notes

    /// <summary>Sets the colour of a page. Null removes it so the page picks its own look back again.</summary>
    public bool SetPageColor(long noteId, int? color) =>
        SetNoteValue(noteId, "pageColor", color is { } c ? JsonValue.Create(c) : null);

    /// <summary>Sets the name of a page's cover. Null removes it.</summary>
    public bool SetCover(long noteId, string? cover) =>
        SetNoteValue(noteId, "cover", cover == null ? null : JsonValue.Create(cover));

    private bool SetNoteValue(long noteId, string key, JsonNode? value)
    {
        var r = store.Get("note", noteId);
        if (r == null) return false;
        if (JsonNode.DeepEquals(r[key], value)) return false;
        // A null value removes the key, so a cleared page colour or cover leaves no entry behind.
        if (value == null) r.Remove(key); else r[key] = value;
        r["updatedAt"] = Now();
        store.Put("note", noteId, r);
        return true;
    }

    /// <summary>Moves a note to the end of another notebook.</summary>
    public bool MoveNote(long noteId, long bookId)
    {
        var r = store.Get("note", noteId);
        if (r == null || L(r, "bookId") == bookId) return false;
        r["bookId"] = bookId;
        // The note goes after the notes already in the target book. An empty book gives 0.
        r["sortOrder"] = All("note").Where(n => L(n, "bookId") == bookId)
                                     .Select(n => (int)(L(n, "sortOrder") ?? 0)).DefaultIfEmpty(-1).Max() + 1;
        r["updatedAt"] = Now();
        store.Put("note", noteId, r);
        return true;
    }

    /// <summary>A note's content is stored in its canonical form, with its plain text beside it.</summary>
    public long CreateNote(long bookId, string title, string html)
    {
        var id = FileSyncStore.NewId();
        var at = Now();
        var order = All("note").Where(n => L(n, "bookId") == bookId)
                               .Select(n => (int)(L(n, "sortOrder") ?? 0)).DefaultIfEmpty(-1).Max() + 1;
        // The canonical form is stored, and the plain text is derived from it, so the two always
        // agree.
        var content = NoteWriter.Canonical(html);
        store.Put("note", id, new JsonObject
        {
            ["id"] = id, ["bookId"] = bookId, ["title"] = title.Trim(), ["content"] = content,
            ["plain"] = NoteWriter.Plain(content),
            ["createdAt"] = at, ["updatedAt"] = at, ["sortOrder"] = order, ["ribbons"] = new JsonArray(),
        });
        return id;
    }

    public bool SaveNote(long id, string title, string html)
    {
        var d = store.Get("note", id);
        if (d == null) return false;
        var content = NoteWriter.Canonical(html);
        title = title.Trim();
        // The comparison uses the canonical form. Markup that canonicalises the same way does not
        // count as an edit.
        if (S(d, "title") == title && S(d, "content") == content) return false;
        d["title"] = title; d["content"] = content; d["plain"] = NoteWriter.Plain(content); d["updatedAt"] = Now();
        store.Put("note", id, d);
        return true;
    }

    /// <summary>Nothing was ever written in it: no title, and no paragraph with text or an object.</summary>
    public static bool IsBlank(string title, string html) =>
        title.Trim().Length == 0
        && NoteHtml.Parse(html).All(p => !p.IsObject && p.Text.Trim().Length == 0);

    /// <summary>Marks a note as deleted. Clients drop it on the way in.</summary>
    public bool DeleteNote(long id)
    {
        var d = store.Get("note", id);
        // A note already in the trash is left alone. Re-stamping it would break the match with the
        // notebook it was deleted with.
        if (d == null || L(d, "deletedAt") != null) return false;
        d["deletedAt"] = Now(); store.Put("note", id, d);
        return true;
    }

    // --------------------------------------------------------------------- trash

    /// <summary>One row of the trash: a notebook with how much went with it, or a note with the
    /// name of the notebook it was in.</summary>
    public sealed record Deleted(string Kind, long Id, string Title, string? Icon, long DeletedAt, int Inside, string? Where);

    /// <summary>What is deleted, most recent first. A note inside a lost notebook is kept out of
    /// the list: restoring the notebook brings it back with the page, and counting it twice would
    /// say there are two items where there is one.</summary>
    public List<Deleted> Trash()
    {
        var books = All("book").ToList();
        var notes = All("note").ToList();
        var byId = books.Where(b => L(b, "id") != null).ToDictionary(b => L(b, "id")!.Value);
        var rows = new List<Deleted>();

        foreach (var b in books)
        {
            if (L(b, "deletedAt") is not { } at || L(b, "id") is not { } id) continue;
            // A notebook that left at the same moment as its parent is listed under the parent,
            // and counted in the parent's Inside. A child deleted earlier has a different stamp
            // and gets its own row.
            if (L(b, "parentId") is { } p && byId.TryGetValue(p, out var parent)
                && L(parent, "deletedAt") == at) continue;   // the parent is the one to restore
            var inner = Descendants(id);
            // Inside counts every nested notebook at any depth, plus the notes that carry this
            // deletion's stamp. For example, two sub-notebooks and three notes deleted with the
            // book give 5.
            var count = inner.Count + notes.Count(n => L(n, "bookId") is { } bid
                && (bid == id || inner.Contains(bid)) && L(n, "deletedAt") == at);
            rows.Add(new Deleted("book", id, S(b, "name"), S(b, "icon"), at, count, null));
        }
        foreach (var n in notes)
        {
            if (L(n, "deletedAt") is not { } at || L(n, "id") is not { } id) continue;
            var bid = L(n, "bookId") ?? 0;
            // A note that went with its notebook is hidden here for the same reason. A note with
            // no bookId is looked up as 0, which matches no notebook, so it is always listed.
            if (byId.TryGetValue(bid, out var parent)
                && L(parent, "deletedAt") == at) continue;
            rows.Add(new Deleted("note", id, S(n, "title"), null, at, 0,
                byId.TryGetValue(bid, out var owner) ? S(owner, "name") : null));
        }
        return rows.OrderByDescending(x => x.DeletedAt).ToList();
    }

    /// <summary>Brings one thing back: a notebook brings what is inside it that left at the same
    /// moment (<see cref="DeleteBook"/> stamps a time on all of it), and a note brings the
    /// notebooks it was in, because with those gone it would be nowhere. Returns false if
    /// there was nothing in the trash to take out.</summary>
    public bool Restore(string kind, long id)
    {
        var changed = new List<(string, long, JsonObject)>();
        if (kind == "note")
        {
            var n = store.Get("note", id);
            if (n == null || L(n, "deletedAt") == null) return false;
            n.Remove("deletedAt");
            changed.Add(("note", id, n));
            // Brought back into a notebook that is away: that one too, or it reappears nowhere.
            var parent = store.Get("book", L(n, "bookId") ?? 0);
            // This walks up through every enclosing notebook to the top level. Each one that is
            // still marked deleted is restored, so the note has a visible path again.
            while (parent != null && L(parent, "id") is { } pid)
            {
                if (L(parent, "deletedAt") != null) { parent.Remove("deletedAt"); changed.Add(("book", pid, parent)); }
                parent = L(parent, "parentId") is { } p ? store.Get("book", p) : null;
            }
        }
        else
        {
            var b = store.Get("book", id);
            // Only what carries exactly this notebook's stamp comes back. Notes or sub-notebooks
            // deleted on their own before stay in the trash.
            if (b == null || L(b, "deletedAt") is not { } at) return false;
            var ids = new HashSet<long>([id, .. Descendants(id)]);
            foreach (var x in All("book"))
                if (L(x, "id") is { } bid && ids.Contains(bid) && L(x, "deletedAt") == at)
                {
                    x.Remove("deletedAt");
                    changed.Add(("book", bid, x));
                }
            foreach (var x in All("note"))
                if (L(x, "bookId") is { } bid && ids.Contains(bid) && L(x, "deletedAt") == at
                    && L(x, "id") is { } nid)
                {
                    x.Remove("deletedAt");
                    changed.Add(("note", nid, x));
                }
        }
        if (changed.Count == 0) return false;
        store.PutAll(changed);
        return true;
    }

    /// <summary>Removes a notebook and the notebooks inside it, or a note, for good.</summary>
    public void DeleteForever(string kind, long id)
    {
        if (kind == "book")
        {
            foreach (var child in Descendants(id))
                store.Remove("book", child.ToString());
            store.Remove("book", id.ToString());
        }
        else
            store.Remove("note", id.ToString());
        store.Save();
    }

    public void EmptyTrash()
    {
        // Trash already leaves out the children of deleted notebooks. DeleteForever on a notebook
        // removes those children itself, so nothing is removed twice.
        foreach (var d in Trash()) DeleteForever(d.Kind, d.Id);
    }

    private static string RandomHex()
    {
        // 16 random bytes give a 32-character lowercase hex name, so a new file does not clash
        // with an existing one.
        var b = new byte[16];
        RandomNumberGenerator.Fill(b);
        return Convert.ToHexString(b).ToLowerInvariant();
    }

    /// <summary>Stores a picture under a new random name and returns that name.</summary>
    public string AddPicture(Stream plain, bool png)
    {
        var name = "img_" + RandomHex() + (png ? ".png" : ".jpg");
        store.SaveFile(name, plain);
        return name;
    }

    /// <summary>Stores a picked file under a new random name and returns what refers to it. The
    /// extension is taken from the title and kept only when short and made of letters or digits,
    /// so a name with a full stop or a slash in it cannot reach out beyond the vault folder. The
    /// title and the size stay as they were told.</summary>
    public Attached AddFile(Stream plain, string title, long size)
    {
        var ext = Path.GetExtension(title).TrimStart('.').ToLowerInvariant();
        // The extension is kept only if it is 1 to 8 ASCII letters or digits. "Report.PDF" gives
        // "pdf", "a.tar.gz" gives "gz", and "notes" with no extension falls back to "bin".
        if (ext.Length == 0 || ext.Length > 8 || !ext.All(char.IsAsciiLetterOrDigit)) ext = "";
        var random = RandomHex();
        // PDFs get their own prefix. Every other kind is stored as "file_" plus the random part.
        var name = ext == "pdf" ? "pdf_" + random + ".pdf"
            : "file_" + random + "." + (ext.Length > 0 ? ext : "bin");
        store.SaveFile(name, plain);
        return new Attached(name, title, size);
    }
}
