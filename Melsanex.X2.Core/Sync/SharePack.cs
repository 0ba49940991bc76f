using System.IO.Compression;
using System.Text.Json.Nodes;
using Melsanex.X2.Core.Backup;
using Melsanex.X2.Core.Notes;
using Melsanex.X2.Core.Vault;

namespace Melsanex.X2.Core.Sync;

/// <summary>A shared file (.x2share): the envelope a book or a note is handed over in. A zip holding x2-backup.json and media/.</summary>
public static class SharePack
{
    public const string Extension = ".x2share";

    public sealed record Info(string Kind, string Name);   // Kind: book|note  /  Name: the name the receiver is shown

    /// <summary>The share in a backup's JSON, or null when there is none (a whole backup).</summary>
    public static Info? Read(JsonObject backupJson)
    {
        // A share is recognised only by a "share" object whose kind is exactly "book" or "note".
        // Write stores null there for "all", so such a file reads back as a full backup.
        if (backupJson["share"] is JsonObject share
            && share["kind"] is JsonValue kind && kind.TryGetValue(out string? kindStr)
            && (kindStr == "book" || kindStr == "note"))
        {
            // A missing or non-string name becomes an empty string rather than failing the read.
            return new Info(kindStr, share["name"] is JsonValue nameVal && nameVal.TryGetValue(out string? n) ? n : "");
        }
        return null; // a JSON null (no share) or an unknown kind: taken as a whole backup
    }

    public static bool IsShare(string file)
    {
        try
        {
            // Any failure here, such as a missing file, a file that isn't a zip or bad JSON, lands
            // in the catch and counts as "not a share".
            using var fs = File.OpenRead(file);
            using var zip = new ZipArchive(fs, ZipArchiveMode.Read);
            var e = zip.GetEntry(VaultSnapshot.JsonName);
            if (e == null) return false;
            using var s = e.Open();
            return JsonNode.Parse(s) is JsonObject o && Read(o) != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Packs only the content (books and notes) into a zip: kind=book a book with the books under it, kind=all every
    /// top-level book, kind=note the one note. The ribbons the notes carry go in too.
    /// <paramref name="openFile"/> = media file name → bytes.
    /// </summary>
    public static int Write(
        VaultIndex index, string kind, long id,
        Func<string, byte[]?> openFile, Stream output)
    {
        List<Backup.Book> books = [];
        List<Backup.Note> notes = [];
        string shareName;

        if (kind == "note")
        {
            var n = index.NoteById(id) ?? throw new ArgumentException("That note isn't here.");
            var parentBook = index.BookById(n.BookId)
                ?? throw new ArgumentException("That note isn't here.");
            // The note's own book goes in as a root with no parent, so it is the note's only
            // container on the receiving side.
            books.Add(parentBook with { ParentId = null });  // at home on the receiving side
            notes.Add(n);
            shareName = n.Title.Trim().Length > 0 ? n.Title.Trim() : "Untitled";
        }
        else
        {
            // "all" is no book of its own: its subtrees are the top-level books.
            var roots = kind == "all"
                ? index.HomeBooks(true)
                : [index.BookById(id) ?? throw new ArgumentException("That book isn't here.")];
            shareName = kind == "all" ? "X2" : roots[0].Name;

            // Breadth-first walk from the roots. Each book is re-parented to the book it was
            // reached from, and roots lose their parent, so the subtree stands alone wherever it
            // is received.
            var queue = new Queue<(Backup.Book b, long? parentId)>(roots.Select(r => (r, (long?)null)));
            while (queue.Count > 0)
            {
                var (b, p) = queue.Dequeue();
                books.Add(b with { ParentId = p });
                notes.AddRange(index.NotesIn(b.Id));
                foreach (var cb in index.ChildBooks(b.Id, true))
                    queue.Enqueue((cb, b.Id));
            }
        }

        // The ribbons the chosen notes carry
        var ribbons = new Dictionary<long, Backup.Ribbon>();
        var noteRibbons = new JsonArray();
        foreach (var n in notes)
            foreach (var r in index.RibbonsOf(n.Id))
            {
                // Keyed by id, so a ribbon used by several notes is written once, while every
                // note–ribbon pair still goes into the link list.
                ribbons[r.Id] = r;
                noteRibbons.Add(new JsonArray { n.Id, r.Id });
            }

        // The media file names the chosen books and notes refer to: only that media goes in
        var fileNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var b in books)
            if (b.Banner is { } banner) fileNames.Add(banner);
        foreach (var n in notes)
        {
            if (n.Cover is { } cover) fileNames.Add(cover);
            foreach (var p in NoteHtml.Parse(n.Content))
            {
                if (p.Image is { } img) fileNames.Add(img);
                if (p.File?.Name is { } att) fileNames.Add(att);
            }
        }

        var root = new JsonObject
        {
            ["format"] = VaultSnapshot.Format,
            ["version"] = VaultSnapshot.SupportedVersion,
            ["app"] = "x2-share",
            ["createdAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["share"] = kind == "all" ? null : new JsonObject { ["kind"] = kind, ["name"] = shareName },
            ["books"] = new JsonArray(books.Select(b => BookJson(b, kind == "all")).ToArray()),
            ["notes"] = new JsonArray(notes.Select(n => NoteJson(n)).ToArray()),
            ["ribbons"] = new JsonArray(ribbons.Values.Select(r => new JsonObject
            {
                ["id"] = r.Id, ["name"] = r.Name, ["color"] = r.Color,
                ["sortOrder"] = r.SortOrder, ["createdAt"] = r.CreatedAt,
            }).ToArray()),
            ["noteRibbons"] = noteRibbons,
            ["settings"] = new JsonObject(),  // no settings go in, so the receiver's settings are left alone
        };

        // leaveOpen keeps the caller's stream usable after the zip is finished. The zip's central
        // directory is only written when this block disposes, so the stream is complete only after
        // the closing brace.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            using (var meta = zip.CreateEntry(VaultSnapshot.JsonName).Open())
                meta.Write(System.Text.Encoding.UTF8.GetBytes(root.ToJsonString()));
            foreach (var name in fileNames)
            {
                // Names that fail IsSafeName, and files openFile cannot supply (null), are skipped
                // silently, so the share may lack some referenced media.
                if (!VaultSnapshot.IsSafeName(name)) continue;
                var bytes = openFile(name);
                if (bytes == null) continue;
                // Stored, not compressed: pictures and sound are compressed already, so Deflate would only cost time.
                using var entry = zip.CreateEntry("media/" + name, CompressionLevel.NoCompression).Open();
                entry.Write(bytes);
            }
        }
        // The count covers every note packed, which for "all" is the notes of all top-level
        // subtrees.
        return notes.Count;
    }

    /// <summary>A whole backup keeps its locks and hidden books; a share hands them over open.</summary>
    private static JsonObject BookJson(Backup.Book b, bool whole)
    {
        var o = new JsonObject
        {
            ["id"] = b.Id, ["name"] = b.Name, ["icon"] = b.Icon,
            ["locked"] = whole && b.Locked, ["hidden"] = whole && b.Hidden, ["sortOrder"] = b.SortOrder,
            ["createdAt"] = b.CreatedAt, ["updatedAt"] = b.UpdatedAt,
        };
        if (b.ParentId is { } p) o["parentId"] = p;
        if (b.Banner is { } banner) o["banner"] = banner;
        if (b.Color is { } color) o["color"] = color;
        return o;
    }

    private static JsonObject NoteJson(Backup.Note n)
    {
        var o = new JsonObject
        {
            ["id"] = n.Id, ["bookId"] = n.BookId, ["title"] = n.Title, ["content"] = n.Content,
            ["plain"] = n.Plain, ["createdAt"] = n.CreatedAt, ["updatedAt"] = n.UpdatedAt,
            ["sortOrder"] = n.SortOrder,
        };
        if (n.Cover is { } c) o["cover"] = c;
        if (n.PageColor is { } pageColor) o["pageColor"] = pageColor;
        return o;
    }
}
