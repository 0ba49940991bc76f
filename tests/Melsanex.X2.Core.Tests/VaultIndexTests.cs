/*
 * Builds a VaultIndex from hand-written backup JSON, with a file reader that always returns null,
 * and checks browsing and search. Index splices the four arrays into one x2-backup object, and
 * Note builds a note row whose plain text comes from NoteWriter.Plain. The data include a missing
 * parent, a deleted book, a loop of parents and a link to a missing ribbon. The search tests check
 * the matching and ordering of hits and check that passwords and locked books are masked.
 */
using System.Text.Json.Nodes;
using Melsanex.X2.Core.Backup;
using Melsanex.X2.Core.Notes;
using Melsanex.X2.Core.Vault;

namespace Melsanex.X2.Core.Tests;

public class VaultIndexTests
{
    private static VaultIndex Index(string books, string notes, string ribbons = "[]", string links = "[]") =>
        new(VaultSnapshot.FromJson((JsonObject)JsonNode.Parse(
            $"{{\"format\":\"x2-backup\",\"books\":{books},\"notes\":{notes},\"ribbons\":{ribbons},\"noteRibbons\":{links}}}")!,
            _ => null, []));

    private static string Note(long id, long book, string title, string html, int order = 0, long at = 100) =>
        new JsonObject { ["id"] = id, ["bookId"] = book, ["title"] = title, ["content"] = html, ["plain"] = NoteWriter.Plain(html),
            ["sortOrder"] = order, ["updatedAt"] = at }.ToJsonString();

    [Fact]
    public void BrowsingShowsBooksNotesAndRibbonsInOrder()
    {
        // Book 5 names a parent 99 that does not exist, book 6 is deleted, and books 7 and 8 are
        // each other's parent.
        var index = Index("""
            [{"id":1,"name":"Work","sortOrder":1,"locked":true},{"id":2,"name":"Home","sortOrder":0},
             {"id":3,"name":"Secret","parentId":2,"hidden":true},{"id":4,"name":"Deep","parentId":1,"sortOrder":0},
             {"id":5,"name":"Orphan","parentId":99,"sortOrder":5},{"id":6,"name":"Gone","deletedAt":5},
             {"id":7,"name":"Loop A","parentId":8},{"id":8,"name":"Loop B","parentId":7}]
            """,
            $"[{Note(10, 4, "second", "", 1)},{Note(11, 4, "first", "", 0)},{Note(12, 6, "in gone", "")},{Note(13, 1, "top", "", 0, 900)}]",
            """[{"id":20,"name":"Later","sortOrder":1},{"id":21,"name":"Soon","sortOrder":0}]""",
            "[[10,20],[10,21],[13,21],[10,99]]");

        // Books sort by sortOrder (0, 1, 5), orphan 5 counts as a home book, and the deleted book
        // and the loop books are left out.
        Assert.Equal(["Home", "Work", "Orphan"], index.HomeBooks().Select(b => b.Name));
        // Secret is hidden, so book 2 shows no children unless showHidden is set.
        Assert.Empty(index.ChildBooks(2));
        Assert.Equal(["Secret"], index.ChildBooks(2, showHidden: true).Select(b => b.Name));
        Assert.Equal(["first", "second"], index.NotesIn(4).Select(n => n.Title));
        // Note 12 is in deleted book 6, so it is left out.
        Assert.Null(index.NoteById(12));
        // Ribbons sort by their sortOrder, and the link to missing ribbon 99 is skipped.
        Assert.Equal(["Soon", "Later"], index.RibbonsOf(10).Select(r => r.Name));
        // Note 13 was updated at 900 and note 10 at 100, so 13 comes first.
        Assert.Equal([13L, 10L], index.NotesWithRibbon(21).Select(n => n.Id));
        Assert.Equal(["Work", "Deep"], index.PathTo(4).Select(b => b.Name));
        // Deep is not locked itself but lies under locked Work.
        Assert.True(index.IsLocked(4));
        Assert.False(index.IsLocked(2));
        // Book 1 holds note 13 and child Deep, and book 2 holds only Secret.
        Assert.Equal((2, 1), (index.CountIn(1), index.CountIn(2)));   // hidden books count too
        // A loop of parents ends the walk instead of running for ever.
        Assert.Equal(2, index.PathTo(7).Count);
        Assert.False(index.IsLocked(8));
    }

    [Fact]
    public void SearchFindsTitlesTextAndBooksOncePerNoteAndNeverShowsAPassword()
    {
        var index = Index("""[{"id":1,"name":"Travel plans"}]""",
            "[" + string.Join(",",
                Note(10, 1, "Lisbon", "<p>Lisbon again</p>", at: 500),
                Note(11, 1, "Wifi", "<p>line one</p><p>router <kbd>lisbon-pass</kbd> then the lisbon map</p>", at: 400),
                Note(12, 1, "Packing", "<p>socks</p>", at: 300),
                Note(13, 1, "Code", "<p>the key is <kbd>zebra</kbd></p>", at: 200)) + "]");

        // The query is trimmed and matched without regard to case, each note gives one hit, and
        // the note updated at 500 comes before the one at 400.
        var hits = index.Search("  lisbon ");
        Assert.Equal([10L, 11L], hits.Select(h => h.Note.Id));
        // Note 10 also matches in its text, but the title match is the one shown.
        Assert.Equal(("Title", "Lisbon", 0), (hits[0].Where, hits[0].Snippet, hits[0].MatchStart));

        // The first hit in the text is inside the password: the note says so and shows nothing of it.
        Assert.Equal(("Hidden password", "••••••", -1), (hits[1].Where, hits[1].Snippet, hits[1].MatchStart));
        Assert.DoesNotContain(index.Search("zebra"), h => h.Snippet.Contains("zebra"));

        var after = index.Search("map").Single();
        Assert.Equal("Note", after.Where);
        // The kbd password is masked in the snippet, and the match range points into the masked
        // text.
        Assert.Equal("router •••••• then the lisbon map", after.Snippet);
        Assert.Equal("map", after.Snippet.Substring(after.MatchStart, after.MatchLength));

        var book = index.Search("travel");
        // All four notes match only through their book's name.
        Assert.Equal(4, book.Count);
        Assert.All(book, h => Assert.Equal("In Travel plans", h.Where));
        Assert.Empty(index.Search("   "));
    }

    [Fact]
    public void SearchShowsNothingOfALockedBookOrAHiddenPasswordInATitle()
    {
        var index = Index("""[{"id":1,"name":"Diary","locked":true},{"id":2,"name":"Inner","parentId":1},{"id":3,"name":"Trip"}]""",
            "[" + Note(10, 2, "Day", "<p>met Lisbon friends</p>") + "," + Note(11, 3, "Bank \u2063pin 4321\u2063", "") + "]");

        // Note 10 is in Inner under locked Diary, so its hit shows only the mask.
        Assert.Equal(("Locked", "••••••", -1), index.Search("lisbon").Select(h => (h.Where, h.Snippet, h.MatchStart)).Single());
        // Passing Diary's id as unlocked shows the real snippet.
        Assert.Equal("met Lisbon friends", index.Search("lisbon", unlocked: new HashSet<long> { 1 }).Single().Snippet);
        // The pin between the two U+2063 characters counts as a hidden password, so the title is
        // shown with it masked.
        Assert.Equal(("Bank ••••••", -1), index.Search("4321").Select(h => (h.Snippet, h.MatchStart)).Single());
    }
}
