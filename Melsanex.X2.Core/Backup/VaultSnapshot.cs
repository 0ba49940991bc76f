using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Melsanex.X2.Core.Sync;

namespace Melsanex.X2.Core.Backup;

/*
 * An X2 backup: the vault — every book, note, ribbon and the settings — bundled with its media and
 * studio sketches into one ZIP.
 *
 *   The JSON is the source of truth, so a backup names no database at all: the archive carries
 *   rows, not files.
 *
 *   Media and sketches keep their ORIGINAL file names. A note's content and cover name the files
 *   they reference, so storing a file under a fresh id would sever every one of those references.
 *   A backup is an archive, not a live store, so it preserves identity.
 */
/// <summary>
/// A decrypted backup: live in a ZIP on disk, so a 5 GB vault does not become a 5 GB byte[] in
/// memory before a row is written. Construct with <see cref="Read"/>; dispose it to release the
/// archive.
/// </summary>
public sealed class VaultSnapshot : IDisposable
{
    public const string Format = "x2-backup";
    public const int SupportedVersion = 1;
    public const string JsonName = "x2-backup.json";

    // A file name is a database key and must never carry a path. The name comes out of a backup,
    // which is untrusted once it is read back.
    private static readonly Regex SafeName = new("^[A-Za-z0-9._-]+$", RegexOptions.Compiled);
    /// <summary>
    /// Sketches are stricter than media: digits followed by ".x2sketch", such as "12.x2sketch".
    /// </summary>
    private static readonly Regex SketchName = new(@"^[0-9]+\.x2sketch$", RegexOptions.Compiled);

    /// <summary>Whether a name is safe to store or follow as a media reference.</summary>
    public static bool IsSafeName(string name) => SafeName.IsMatch(name) && !name.StartsWith('.');

    private readonly Func<string, Stream?> _openMedia;
    private readonly Func<string, Stream?> _openSketch;
    private readonly IDisposable? _owner;

    /// <summary>Opens the media file with that name, or null if the archive doesn't carry it.</summary>
    public Stream? OpenMedia(string name) => IsSafeName(name) ? _openMedia(name) : null;

    /// <summary>Opens the sketch with that name, or null if the archive doesn't carry it.</summary>
    public Stream? OpenSketch(string name) => SketchName.IsMatch(name) ? _openSketch(name) : null;

    /// <summary>
    /// Snapshots built by FromJson have no owner, so disposing them does nothing. Their media
    /// delegate belongs to the caller.
    /// </summary>
    public void Dispose() => _owner?.Dispose();

    public long CreatedAt { get; }
    /// <summary>The app version that wrote the archive. Informational — nothing is gated on it.</summary>
    public string AppVersion { get; }
    public IReadOnlyList<Book> Books { get; }
    public IReadOnlyList<Note> Notes { get; }
    public IReadOnlyList<Ribbon> Ribbons { get; }
    public IReadOnlyList<NoteRibbon> NoteRibbons { get; }
    /// <summary>
    /// The store's own settings buckets, verbatim, or an empty object if the backup carries none.
    /// </summary>
    public JsonObject Settings { get; }
    /// <summary>
    /// The shareBack block, or null if the backup carries none. Read by the same code sync uses,
    /// so both paths read peers and keys the same way.
    /// </summary>
    public SharePack.Info? Share { get; }
    /// <summary>Media file names the archive carries, validated safe.</summary>
    public IReadOnlyList<string> MediaNames { get; }
    /// <summary>Studio sketch file names the archive carries, validated safe.</summary>
    public IReadOnlyList<string> SketchNames { get; }

    /// <summary>
    /// Opens a backup body: validates the envelope is a real X2 archive and reads its JSON. The
    /// body stays open inside the snapshot for the streamed media entries; dispose the snapshot to
    /// release it.
    /// </summary>
    public static VaultSnapshot Read(Stream zipBody)
    {
        ZipArchive zip;
        try { zip = new ZipArchive(zipBody, ZipArchiveMode.Read); }
        catch (InvalidDataException) { throw new BackupException("This isn't an X2 backup, or it is damaged."); }

        // If the constructor throws, the archive is disposed here. No snapshot exists yet to
        // release it.
        try { return new VaultSnapshot(zip); }
        catch { zip.Dispose(); throw; }
    }

    /// <summary>
    /// The open delegates capture the archive, so media and sketches are read lazily from the ZIP.
    /// They only work until the snapshot is disposed, because the archive is also passed as the
    /// owner.
    /// </summary>
    private VaultSnapshot(ZipArchive zip) : this(ReadJson(zip), n => (zip.GetEntry("media/" + n) ?? zip.GetEntry("media\\" + n))?.Open(),
        n => (zip.GetEntry("studio/" + n) ?? zip.GetEntry("studio\\" + n))?.Open(), Names(zip, "media/"), Names(zip, "studio/"), zip) { }

    private static JsonObject ReadJson(ZipArchive zip)
    {
        // A ZIP without the JSON entry is refused, even if it carries media.
        var entry = zip.GetEntry(JsonName) ?? throw new BackupException("This isn't an X2 backup.");
        using var body = entry.Open();
        // Valid JSON whose root is not an object, such as an array, is refused the same way as a
        // missing entry.
        try { return JsonNode.Parse(body) as JsonObject ?? throw new BackupException("This isn't an X2 backup."); }
        catch (JsonException) { throw new BackupException("This isn't an X2 backup, or it is damaged."); }
    }

    /// <summary>
    /// Backslashes are turned into forward slashes first, so entries written with either separator
    /// are found. The folder prefix is then cut off, so "media/a.png" yields "a.png". The folder's
    /// own entry yields "", and a nested "media/sub/x" yields "sub/x". Both fail the name checks
    /// later and are dropped there.
    /// </summary>
    private static IEnumerable<string> Names(ZipArchive zip, string folder) => zip.Entries
        .Select(e => e.FullName.Replace('\\', '/'))
        .Where(n => n.StartsWith(folder, StringComparison.Ordinal))
        .Select(n => n[folder.Length..]);

    /// <summary>Build from an in-memory JSON document and named media (tests, and small archives).</summary>
    public static VaultSnapshot FromJson(JsonObject json, Func<string, Stream?> openMedia, IEnumerable<string> mediaNames)
        => new(json, openMedia, _ => null, mediaNames, Array.Empty<string>(), null);

    private VaultSnapshot(JsonObject json, Func<string, Stream?> openMedia, Func<string, Stream?> openSketch,
        IEnumerable<string> mediaNames, IEnumerable<string> sketchNames, IDisposable? owner)
    {
        _openMedia = openMedia;
        _openSketch = openSketch;
        _owner = owner;

        // The format is checked before any row is read, so a foreign JSON file is refused outright
        // rather than read as an empty vault.
        if (Str(json, "format") != Format) throw new BackupException("This isn't an X2 backup.");
        // An archive newer than this build is refused rather than half-read: quietly dropping the
        // fields this build doesn't know about would lose them the next time they are backed up.
        int? version = Int(json, "version");
        // A missing version is not refused. Only a version above SupportedVersion stops the read.
        if (version is > SupportedVersion) throw new BackupException("This backup is from a newer X2. Update X2 first.");

        // Taken once, so every missing timestamp in this archive gets the same value.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        CreatedAt = Long(json, "createdAt") ?? 0;
        AppVersion = Str(json, "app") ?? "";
        Share = SharePack.Read(json);

        var books = new List<Book>();
        if (json["books"] is JsonArray bArr)
            for (var i = 0; i < bArr.Count; i++)
            {
                // Skipped entries still advance i, so a fallback SortOrder is the entry's position
                // in the raw array, gaps included.
                if (bArr[i] is not JsonObject b) continue;
                var id = Long(b, "id");
                if (id is null) continue;
                books.Add(new Book(
                    Id: id.Value,
                    Name: Str(b, "name") ?? "Book",
                    Icon: Str(b, "icon") ?? "star",
                    ParentId: Long(b, "parentId"),
                    Locked: Bool(b, "locked") == true,
                    Hidden: Bool(b, "hidden") == true,
                    // A book written before reordering has no order; it keeps the place it was in.
                    SortOrder: Int(b, "sortOrder") ?? i,
                    CreatedAt: Long(b, "createdAt") ?? now,
                    UpdatedAt: Long(b, "updatedAt") ?? now,
                    Banner: Safe(Str(b, "banner")),
                    Color: Int(b, "color"),
                    // Older backups carry no such key — null, so they restore as they always did.
                    DeletedAt: Long(b, "deletedAt")));
            }
        Books = books;

        // Only books that were actually parsed count. A note that points at a book skipped for
        // lacking an id is dropped too.
        var bookIds = books.Select(b => b.Id).ToHashSet();
        var noteList = new List<Note>();
        var noteOrderStored = true;  // does the archive actually say what order the notes were in?
        if (json["notes"] is JsonArray nArr)
        {
            // A backup written before the manual order has no sortOrder on ANY note — so one that
            // carries it on the first note is one that means it. Keyed on the first rather than
            // per-note: vintages don't mix, and checking a single key keeps this loop linear.
            if (nArr.Count > 0 && nArr[0] is JsonObject firstNote && !firstNote.ContainsKey("sortOrder"))
                noteOrderStored = false;
            foreach (var node in nArr)
            {
                // Non-object entries in the notes array are skipped without failing the whole
                // backup.
                if (node is not JsonObject n) continue;
                var id = Long(n, "id");
                var bookId = Long(n, "bookId");
                // A note whose book the archive doesn't carry is dropped, not re-parented: no book
                // list left to re-file it under.
                if (id is null || bookId is null || !bookIds.Contains(bookId.Value)) continue;
                noteList.Add(new Note(
                    Id: id.Value,
                    BookId: bookId.Value,
                    Title: Str(n, "title") ?? "",
                    Content: Str(n, "content") ?? "",
                    Plain: Str(n, "plain") ?? "",
                    CreatedAt: Long(n, "createdAt") ?? now,
                    UpdatedAt: Long(n, "updatedAt") ?? now,
                    Cover: Safe(Str(n, "cover")),
                    PageColor: Int(n, "pageColor"),
                    SortOrder: Int(n, "sortOrder") ?? 0,
                    DeletedAt: Long(n, "deletedAt")));
            }
        }
        // Only archives without stored note order are rebuilt. Inside each book, notes are ranked
        // newest UpdatedAt first, and a higher Id wins a tie. The rank becomes SortOrder: in a
        // book with notes updated at 300, 500 and 500 (ids 7 and 9), id 9 gets 0, id 7 gets 1 and
        // the note at 300 gets 2. Notes from different books never share a ranking.
        if (!noteOrderStored)
            noteList = noteList
                .GroupBy(n => n.BookId)
                .SelectMany(g => g.OrderByDescending(n => n.UpdatedAt).ThenByDescending(n => n.Id)
                    .Select((n, i) => n with { SortOrder = i }))
                .ToList();
        Notes = noteList;

        var ribbons = new List<Ribbon>();
        if (json["ribbons"] is JsonArray rArr)
            for (var i = 0; i < rArr.Count; i++)
            {
                if (rArr[i] is not JsonObject r) continue;
                var id = Long(r, "id");
                if (id is null) continue;
                ribbons.Add(new Ribbon(
                    Id: id.Value,
                    Name: Str(r, "name") ?? "Ribbon",
                    Color: Int(r, "color") ?? unchecked((int)0xFF7C4DFF),
                    SortOrder: Int(r, "sortOrder") ?? i,
                    CreatedAt: Long(r, "createdAt") ?? now));
            }
        Ribbons = ribbons;

        // Built from the notes that survived filtering. A link to a note dropped for a missing
        // book is therefore dropped as well.
        var noteIds = noteList.Select(n => n.Id).ToHashSet();
        var ribbonIds = ribbons.Select(r => r.Id).ToHashSet();
        var links = new List<NoteRibbon>();
        if (json["noteRibbons"] is JsonArray lArr)
            foreach (var node in lArr)
            {
                // [noteId, ribbonId]. A link whose either side the archive doesn't carry is dropped
                // quietly: there is no note or ribbon left for it to mean anything about.
                if (node is not JsonArray pair || pair.Count < 2) continue;
                if (pair[0] is not JsonValue vn || pair[1] is not JsonValue vr) continue;
                // Ids must be JSON numbers that fit a long. A link written with string ids or
                // fractional values is skipped.
                if (!vn.TryGetValue(out long noteId) || !vr.TryGetValue(out long ribbonId)) continue;
                if (noteIds.Contains(noteId) && ribbonIds.Contains(ribbonId))
                    links.Add(new NoteRibbon(noteId, ribbonId));
            }
        NoteRibbons = links;

        // The object is kept as parsed, with no copy and no checks on its buckets.
        Settings = json["settings"] as JsonObject ?? new JsonObject();
        // Unsafe names are dropped and duplicates collapse to one, so each listed name can be
        // opened exactly once.
        MediaNames = mediaNames.Where(IsSafeName).Distinct().ToList();
        SketchNames = sketchNames.Where(n => SketchName.IsMatch(n)).Distinct().ToList();
    }

    // A name that fails validation is treated as absent rather than rejected: one bad file name in
    // a backup should not throw away the other 5,000 notes.
    private static string? Safe(string? name) => name is not null && IsSafeName(name) ? name : null;

    /// <summary>
    /// A key whose value is not a string, such as a number or an object, reads as absent and takes
    /// its default.
    /// </summary>
    private static string? Str(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<string>(out string? s) ? s : null;
    private static long? Long(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<long>(out long x) ? x : null;
    private static int? Int(JsonObject o, string k) => Long(o, k) is long x ? (int)x : null;
    private static bool? Bool(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<bool>(out bool x) ? x : null;
}
