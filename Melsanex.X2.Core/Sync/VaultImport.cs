using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Melsanex.X2.Core.Backup;
using Melsanex.X2.Core.Notes;

namespace Melsanex.X2.Core.Sync;

/// <summary>Merges a backup's books, notes, ribbons and media files into the sync store.</summary>
public static class VaultImport
{
    /// <summary>How many books and notes came in, and the first new book placed at the top level.</summary>
    public sealed record Result(int Books, int Notes, long? FirstBook);

    /// <summary>The note id in a link to a note, <c>&lt;a data-note="…"&gt;</c>.</summary>
    private static readonly Regex NoteLink = new(@"(<a\b[^>]*?(?<![\w-])data-note\s*=\s*[""']?)(\d+)", RegexOptions.IgnoreCase);

    /// <summary>
    /// Books are restored before notes so each note's old book id can be mapped to its new one;
    /// notes whose book was deleted or absent are already dropped.
    /// </summary>
    public static Result Import(FileSyncStore store, VaultEdits edits, VaultSnapshot from, Func<long>? clock = null, long? into = null)
    {
        // A target book that is missing or deleted gives way to the top level
        if (into is long target)
        {
            var existing = store.Get("book", target);
            // A target that exists but carries a deletedAt number counts as gone, so the import
            // falls back to the top level.
            if (existing == null || SyncRecord.Number(existing["deletedAt"]).HasValue)
                into = null;
        }

        var share = from.Share;
        long now = clock?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        var books = from.Books.Where(b => !b.DeletedAt.HasValue).ToList();
        var liveIds = books.Select(b => b.Id).ToHashSet();
        // Only notes whose book survived the filter are kept, so the later bookIds lookup always
        // finds the key.
        var notes = from.Notes.Where(n => !n.DeletedAt.HasValue && liveIds.Contains(n.BookId)).ToList();

        // A ribbon named like one already here (ignoring case) is that one; the others are created
        var existingRibbons = store.Records()
            .Where(r => r.Kind == "ribbon")
            .Select(r => r.Data)
            .Select(d => (Id: SyncRecord.Number(d["id"]),
                          Name: d["name"] is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : ""))
            .Where(x => x.Id.HasValue)
            .ToList();

        var ribbonMap = new Dictionary<long, long>();
        foreach (var ribbon in from.Ribbons)
        {
            // With no name match the tuple is default, its Id is null, and a new ribbon is created
            // instead; it is listed too, so a later ribbon of the same name in the backup joins it.
            var match = existingRibbons.FirstOrDefault(x => string.Equals(x.Name, ribbon.Name.Trim(), StringComparison.OrdinalIgnoreCase));
            ribbonMap[ribbon.Id] = match.Id ?? edits.CreateRibbon(ribbon.Name, ribbon.Color);
            if (match.Id == null) existingRibbons.Add((ribbonMap[ribbon.Id], ribbon.Name.Trim()));
        }

        foreach (var name in from.MediaNames)
        {
            // Files already in the store are not overwritten, so an existing media file keeps its
            // current bytes.
            if (store.HasFile(name))
                continue;
            using var media = from.OpenMedia(name);
            if (media == null)
                continue;
            using var buffer = new MemoryStream();
            media.CopyTo(buffer);
            // The copy leaves the buffer at its end; rewinding lets SaveFile read it from the
            // start.
            buffer.Position = 0;
            store.SaveFile(name, buffer);
        }

        var puts = new List<(string, long, JsonObject)>();
        var bookIds = new Dictionary<long, long>();
        long? firstBook = null;
        int bookCount = 0;
        long? noteTarget = null;

        if (share?.Kind == "note")
        {
            // A shared note: it all goes into the target book or the home book
            noteTarget = into ?? edits.HomeBookId();
        }
        else
        {
            // Top-level books go after the last existing sibling: with sort orders 0, 3 and 5 the
            // next is 6, and with no siblings it is 0.
            int nextSort = store.Records()
                .Where(r => r.Kind == "book" && SyncRecord.Number(r.Data["parentId"]) == into)
                .Select(r => (int)SyncRecord.Number(r.Data["sortOrder"]).GetValueOrDefault())
                .DefaultIfEmpty(-1)
                .Max() + 1;

            // The backup's home books merge into this vault's home book
            var homes = books
                .Where(b => !b.ParentId.HasValue && b.Icon == VaultEdits.HomeIcon && !b.Hidden)
                .Select(b => b.Id)
                .ToHashSet();
            // Every backup home book maps to the one local home book, so their children land there
            // and no duplicate home is written.
            long? home = homes.Count > 0 ? edits.HomeBookId() : null;

            // All ids are assigned before any record is built, so a child listed before its parent
            // still finds the mapped parent id.
            foreach (var book in books)
                bookIds[book.Id] = homes.Contains(book.Id) ? home!.Value : FileSyncStore.NewId();

            foreach (var book in books)
            {
                if (homes.Contains(book.Id))
                    continue;

                // A parent that was deleted or missing yields null here, and the book is then
                // placed under the target or the top level.
                long? parent = book.ParentId is long oldParent && bookIds.TryGetValue(oldParent, out var mapped) ? mapped : null;
                long? parentId = parent ?? into;

                var data = new JsonObject
                {
                    ["id"] = bookIds[book.Id],
                    ["name"] = book.Name,
                    ["icon"] = book.Icon,
                    ["locked"] = share == null && book.Locked,
                    ["hidden"] = share == null && book.Hidden,
                    ["sortOrder"] = parent.HasValue ? book.SortOrder : nextSort++,
                    ["createdAt"] = now,
                    ["updatedAt"] = now,
                };
                if (parentId is long pid)
                    data["parentId"] = pid;
                if (book.Banner is string banner && store.HasFile(banner))
                    data["banner"] = banner;
                if (book.Color is int color)
                    data["color"] = color;

                puts.Add(("book", bookIds[book.Id], data));
                bookCount++;
                if (!parent.HasValue)
                    firstBook ??= bookIds[book.Id];
            }
        }

        // For a shared note the numbering continues after the target book's highest note;
        // otherwise this value is unused.
        int noteSort = noteTarget is long targetBook
            ? store.Records()
                .Where(r => r.Kind == "note" && SyncRecord.Number(r.Data["bookId"]) == targetBook)
                .Select(r => (int)SyncRecord.Number(r.Data["sortOrder"]).GetValueOrDefault())
                .DefaultIfEmpty(-1)
                .Max() + 1
            : 0;

        // Every note's new id is drawn first, so links between notes of this file follow them.
        var noteIds = new Dictionary<long, long>();
        foreach (var note in notes) noteIds.TryAdd(note.Id, FileSyncStore.NewId());

        foreach (var note in notes)
        {
            long bookId = noteTarget ?? bookIds[note.BookId];
            long id = noteIds[note.Id];

            var data = new JsonObject
            {
                ["id"] = id,
                ["bookId"] = bookId,
                ["title"] = note.Title,
                ["content"] = NoteLink.Replace(note.Content, m => long.TryParse(m.Groups[2].Value, out var old)
                    && noteIds.TryGetValue(old, out var linked) ? m.Groups[1].Value + linked : m.Value),
                ["plain"] = note.Plain.Length > 0 ? note.Plain : NoteWriter.Plain(note.Content),
                ["createdAt"] = note.CreatedAt,
                ["updatedAt"] = now,
                ["sortOrder"] = noteTarget.HasValue ? noteSort++ : note.SortOrder,
                ["ribbons"] = new JsonArray(from.NoteRibbons
                    .Where(l => l.NoteId == note.Id && ribbonMap.ContainsKey(l.RibbonId))
                    .Select(l => ribbonMap[l.RibbonId])
                    .Distinct()
                    .Select(x => (JsonNode)x)
                    .ToArray()),
            };
            if (note.Cover is string cover && store.HasFile(cover))
                data["cover"] = cover;
            if (note.PageColor is int pageColor)
                data["pageColor"] = pageColor;

            puts.Add(("note", id, data));
        }

        // Records are written in one batch only after every book and note is built, so a failure
        // midway stores none of them.
        store.PutAll(puts);
        store.Save();
        return new Result(bookCount, notes.Count, firstBook);
    }
}
