using System.Text;
using Melsanex.X2.Core.Backup;
using Melsanex.X2.Core.Notes;

namespace Melsanex.X2.Core.Vault;

/// <summary>
/// Lookup indexes over a frozen vault snapshot, plus a global search.
///
/// Built once per load/sync.  Every screen asks this for its children instead
/// of walking the snapshot itself, and locks are inherited the way the user
/// expects – a book inside a locked book is locked too.
/// </summary>
public sealed class VaultIndex
{
    private const long Home = long.MinValue; // synthetic parent id for the top level
    private const char SecretMark = '\u2063';

    public VaultSnapshot Snapshot { get; }

    private readonly Dictionary<long, Book> _books;
    private readonly Dictionary<long, List<Book>> _children;
    private readonly Dictionary<long, List<Note>> _notesByBook;
    private readonly Dictionary<long, Note> _notes;
    private readonly Dictionary<long, List<Ribbon>> _ribbonsByNote;
    public IReadOnlyList<Ribbon> Ribbons { get; }

    public VaultIndex(VaultSnapshot snapshot)
    {
        Snapshot = snapshot;
        var books = snapshot.Books.Where(b => !b.DeletedAt.HasValue).ToList();
        _books = books.ToDictionary(b => b.Id);

        // a book whose parent is gone goes to the top rather than vanishing
        _children = books
            .GroupBy(b => b.ParentId is { } p && _books.ContainsKey(p) ? p : Home)
            .ToDictionary(g => g.Key, g => g.OrderBy(b => b.SortOrder).ThenBy(b => b.Id).ToList());

        // Notes in deleted or missing books are dropped, so they never show up in listings or in
        // search.
        var notes = snapshot.Notes.Where(n => !n.DeletedAt.HasValue && _books.ContainsKey(n.BookId)).ToList();
        _notes = notes.ToDictionary(n => n.Id);
        _notesByBook = notes
            .GroupBy(n => n.BookId)
            .ToDictionary(g => g.Key, g => g.OrderBy(n => n.SortOrder).ThenByDescending(n => n.UpdatedAt).ToList());

        var ribbons = snapshot.Ribbons.ToDictionary(r => r.Id);
        Ribbons = snapshot.Ribbons.OrderBy(r => r.SortOrder).ToList();
        // Links that point at an unknown ribbon are skipped.
        _ribbonsByNote = snapshot.NoteRibbons
            .Where(l => ribbons.ContainsKey(l.RibbonId))
            .GroupBy(l => l.NoteId)
            .ToDictionary(g => g.Key, g => g.Select(l => ribbons[l.RibbonId]).OrderBy(r => r.SortOrder).ToList());
    }

    public IReadOnlyList<Book> ChildBooks(long? parent, bool showHidden = false)
        => _children.TryGetValue(parent ?? Home, out var kids)
            ? kids.Where(b => showHidden || !b.Hidden).ToList()
            : new List<Book>();

    public IReadOnlyList<Book> HomeBooks(bool showHidden = false) => ChildBooks(null, showHidden);
    public IReadOnlyList<Note> NotesIn(long bookId)
        => _notesByBook.TryGetValue(bookId, out var n) ? n : new List<Note>();

    /// <summary>
    /// Hidden child books are counted as well.
    /// </summary>
    public int CountIn(long bookId) => NotesIn(bookId).Count + ChildBooks(bookId, showHidden: true).Count;
    public Book? BookById(long id) => _books.GetValueOrDefault(id);
    public Note? NoteById(long id) => _notes.GetValueOrDefault(id);
    public IReadOnlyList<Ribbon> RibbonsOf(long noteId)
        => _ribbonsByNote.TryGetValue(noteId, out var r) ? r : new List<Ribbon>();

    public IReadOnlyList<Note> NotesWithRibbon(long ribbonId)
        => _notes.Values.Where(n => RibbonsOf(n.Id).Any(r => r.Id == ribbonId))
            .OrderByDescending(n => n.UpdatedAt).ToList();

    /// <summary>Root-first chain of books ending at <paramref name="bookId"/>.</summary>
    public IReadOnlyList<Book> PathTo(long bookId)
    {
        var path = new List<Book>();
        var seen = new HashSet<long>();
        // The seen set ends the walk if parents form a cycle. A missing or deleted parent also
        // ends the walk, so the path starts at the nearest live ancestor.
        for (var b = BookById(bookId); b is not null && seen.Add(b.Id); b = b.ParentId is { } p ? BookById(p) : null)
            path.Add(b);
        path.Reverse();
        return path;
    }

    /// <summary>True when the book or any ancestor is locked.</summary>
    public bool IsLocked(long bookId) => PathTo(bookId).Any(b => b.Locked);

    // ---- search -------------------------------------------------------

    private readonly Dictionary<long, string> _plainCache = new();

    /// <summary>
    /// The cache is filled lazily per note and is never invalidated. It relies on the snapshot
    /// being frozen for the index's lifetime.
    /// </summary>
    private string PlainOf(Note n)
        => _plainCache.TryGetValue(n.Id, out var hit) ? hit
            : _plainCache[n.Id] = NoteHtml.WithoutMarks(
                string.IsNullOrEmpty(n.Plain) ? NoteWriter.Plain(n.Content) : n.Plain);

    /// <summary>
    /// Case-insensitive substring search across titles, note content and the
    /// names of the books a note sits in. A note inside a locked book, or a book
    /// nested in one, shows nothing of its text unless every such book is in
    /// <paramref name="unlocked"/>.
    /// </summary>
    public IReadOnlyList<SearchHit> Search(string query, int limit = 200, IReadOnlySet<long>? unlocked = null)
    {
        var q = query.Trim();
        if (q.Length == 0) return Array.Empty<SearchHit>();

        var hits = new List<SearchHit>();
        foreach (var n in _notes.Values.OrderByDescending(n => n.UpdatedAt))
        {
            var path = PathTo(n.BookId);

            // A title hit wins, so each note gives at most one hit. The title is searched and shown
            // with its hidden passwords masked, the same as the text.
            var title = NoteHtml.WithoutMarks(n.Title).IndexOf(q, StringComparison.CurrentCultureIgnoreCase);
            if (title >= 0)
            {
                var (shown, at) = Masked(n.Title, title);
                hits.Add(new SearchHit(n, path, "Title", shown, IsInSecret(n.Title, title, q.Length) ? -1 : at, q.Length));
                if (hits.Count >= limit) break;
                continue;
            }

            // The secret check and the masking need the stored plain with its markers still in.
            // PlainOf strips them, so its offsets count only text characters.
            var storedPlain = string.IsNullOrEmpty(n.Plain) ? NoteWriter.Plain(n.Content) : n.Plain;
            var body = PlainOf(n).IndexOf(q, StringComparison.CurrentCultureIgnoreCase);
            if (body >= 0)
            {
                // A hit inside a locked book, or inside a password span, is reported without a
                // snippet or position.
                if (path.Any(b => b.Locked && unlocked?.Contains(b.Id) != true))
                    hits.Add(new SearchHit(n, path, "Locked", "••••••", -1, 0));
                else if (IsInSecret(storedPlain, body, q.Length))
                {
                    // never reveal what's under the key, even by accident
                    hits.Add(new SearchHit(n, path, "Hidden password", "••••••", -1, 0));
                }
                else
                {
                    var (text, offset) = Masked(storedPlain, body);
                    var (snippet, snippetAt) = Snippet(text, offset, q.Length);
                    hits.Add(new SearchHit(n, path, "Note", snippet, snippetAt, q.Length));
                }
                if (hits.Count >= limit) break;
                continue;
            }

            // The book-name check runs only when neither the title nor the text matched, and it
            // reports the first matching book counted from the root.
            var book = path.FirstOrDefault(b => b.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase));
            if (book is not null) hits.Add(new SearchHit(n, path, $"In {book.Name}", NoteHtml.HideSecrets(n.Title), -1, 0));
            if (hits.Count >= limit) break;
        }
        return hits;
    }

    private static (string Text, int MatchStart) Snippet(string text, int at, int len)
    {
        // The snippet stays on the matched line. LastIndexOf from at-1 finds the newline before
        // the hit, and when there is none the result is -1, so start becomes 0.
        var start = text.LastIndexOf('\n', Math.Max(0, at - 1)) + 1;
        var end = text.IndexOf('\n', at + len);
        if (end < 0) end = text.Length;

        // Keeps at most 60 characters before the hit and 80 after it, clipped to the line. With a
        // hit at 100 of length 5 on a long line, this keeps text[40..185].
        var a = Math.Max(start, at - 60);
        var b = Math.Min(end, at + len + 80);
        var raw = text[a..b].Trim();
        var prefix = a > start ? "…" : "";
        var suffix = b < end ? "…" : "";

        // Trim can shift the hit, so it is found again in the trimmed text. When it is not found,
        // -1 is returned and the highlight is dropped.
        var m = raw.IndexOf(text.Substring(at, len), StringComparison.Ordinal);
        return (prefix + raw + suffix, m < 0 ? -1 : m + prefix.Length);
    }

    /// <summary>True when a hit's character range sits inside a hidden-password span in the stored plain.</summary>
    private static bool IsInSecret(string storedPlain, int at, int len)
    {
        var inSecret = false;
        var visible = 0;
        foreach (var ch in storedPlain)
        {
            if (ch == SecretMark) { inSecret = !inSecret; continue; }
            if (visible >= at && visible < at + len && inSecret) return true;
            visible++;
            // Characters past the end of the hit cannot change the answer, so the walk stops
            // there.
            if (visible >= at + len) break;
        }
        return false;
    }

    /// <summary>
    /// The stored plain text, but with every password span replaced by the same
    /// mask the editor draws – and the match offset recomputed in that masked text.
    /// </summary>
    private static (string Text, int MatchStart) Masked(string stored, int at)
    {
        var sb = new StringBuilder(stored.Length);
        var inSecret = false;
        var visible = 0;  // position counted over text characters, markers excluded
        var matchStart = -1;

        foreach (var ch in stored)
        {
            // Only an opening marker draws the mask. The closing marker adds nothing, so six dots
            // stand for the whole span whatever its length.
            if (ch == SecretMark) { inSecret = !inSecret; if (inSecret) sb.Append("••••••"); continue; }

            // The hit offset counts text characters with markers excluded, while the snippet needs
            // it in masked-text terms. The masked position is taken here, before this character is
            // appended.
            if (visible == at) matchStart = sb.Length;
            if (!inSecret) sb.Append(ch);
            visible++;
        }

        // A hit starting at or after the last text character maps to the end of the masked text.
        if (matchStart < 0) matchStart = sb.Length;
        return (sb.ToString(), matchStart);
    }
}
