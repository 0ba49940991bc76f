/*
 * Drives VaultEdits against a real FileSyncStore in a temporary folder and checks the results
 * through VaultIndex or the raw stored rows. The clock is a counter that starts at 1000 and adds
 * 10 on each read, so each edit that reads it gets a later time than the last. Edit methods return
 * false when nothing changes or the input is refused, deletes go to a trash that can be restored,
 * and a save that failed is written by the next flush.
 */
using System.Text;
using System.Text.Json.Nodes;
using Melsanex.X2.Core.Sync;

namespace Melsanex.X2.Core.Tests;

public class VaultEditsTests
{
    private long _now = 1000;
    /// <summary>
    /// _now is shared with the clock, so after an edit it holds the last time handed out, and a
    /// test can compare updatedAt with it.
    /// </summary>
    private TestVault New() => new(clock: () => _now += 10);

    [Fact]
    public void BookEditsShowInTheSnapshot()
    {
        using var v = New();
        var e = v.Edits;
        var work = e.CreateBook("  Work ", "star", 1);
        var play = e.CreateBook("Play", "star", 2);
        var inner = e.CreateBook("Inner", "star", 3, work);
        var deepest = e.CreateBook("Deepest", "star", 3, inner);
        // Home titles are books placed under the home book, and the first two take the first two
        // BookColors in creation order.
        var first = e.CreateHomeTitle("Mine");
        var second = e.CreateHomeTitle("Also mine");
        Assert.True(e.RenameBook(play, "Games"));
        Assert.False(e.RenameBook(play, "  "));
        Assert.True(e.UpdateBook(work, "Work", "bag", 9));
        // The same values a second time count as no change.
        Assert.False(e.UpdateBook(work, "Work", "bag", 9));
        // deepest lies two levels under work, so the move would make a loop of parents.
        Assert.False(e.MoveBook(work, deepest));                  // never into itself
        Assert.False(e.MoveBook(work, work));
        Assert.True(e.MoveBook(inner, play));
        Assert.True(e.SetBookLocked(play, true));
        Assert.True(e.SetBookHidden(work, true));
        Assert.True(e.SetBookBanner(play, "img_b.png"));
        Assert.True(e.SetBookBanner(play, null));

        var index = v.Index();
        var home = e.HomeBookId();
        // work is hidden, so only the call that includes hidden books lists it.
        Assert.Equal(["Games", "Home notes"], index.HomeBooks().Select(b => b.Name));
        Assert.Equal(["Work", "Games", "Home notes"], index.HomeBooks(true).Select(b => b.Name));
        Assert.Equal([first, second], index.ChildBooks(home).Select(b => b.Id));
        Assert.Equal(VaultEdits.BookColors[..2], index.ChildBooks(home).Select(b => b.Color!.Value));
        Assert.Equal(("bag", 9), (index.BookById(work)!.Icon, index.BookById(work)!.Color!.Value));
        Assert.Equal(["Games", "Inner", "Deepest"], index.PathTo(deepest).Select(b => b.Name));
        // deepest is not locked itself; the lock comes from play, which inner was moved under.
        Assert.True(index.IsLocked(deepest));
        Assert.Null(index.BookById(play)!.Banner);

        var note = e.CreateNote(inner, "In there", "<p>x</p>");
        // Deleting play also takes its child books and their notes out of the snapshot.
        e.DeleteBook(play);
        index = v.Index();
        Assert.Null(index.BookById(inner));
        Assert.Null(index.NoteById(note));
        Assert.Equal(["Home notes"], index.HomeBooks().Select(b => b.Name));
    }

    [Fact]
    public void NoteEditsAreStoredCanonicalAndShowInTheSnapshot()
    {
        using var v = New();
        var e = v.Edits;
        var a = e.CreateBook("A", "star", 1);
        var b = e.CreateBook("B", "star", 1);
        var one = e.CreateNote(a, " One ", "hello <strong>world</strong>");
        var two = e.CreateNote(a, "Two", "");
        var three = e.CreateNote(a, "Three", "");
        var row = v.Store.Get("note", one)!;
        // The title is trimmed, the HTML is rewritten with strong as b and wrapped in a paragraph,
        // and a plain-text copy is stored beside it.
        Assert.Equal(("One", "<p>hello <b>world</b></p>", "hello world"),
            (row["title"]!.GetValue<string>(), row["content"]!.GetValue<string>(), row["plain"]!.GetValue<string>()));
        // Input that matches the stored canonical form is no change, while the div is rewritten,
        // so that save does change the content.
        Assert.False(e.SaveNote(one, "One", "<p>hello <b>world</b></p>"));
        Assert.True(e.SaveNote(one, "One", "<div>hello</div>"));

        // Spaces, empty blocks and br count as blank, but an hr or any text does not.
        Assert.True(VaultEdits.IsBlank(" ", "<div><br></div><p> </p>"));
        Assert.False(VaultEdits.IsBlank("", "<hr>"));
        Assert.False(VaultEdits.IsBlank("", "<p>x</p>"));

        // An unknown id and a repeated id are accepted instead of failing the call.
        Assert.True(e.SetNoteOrder(a, [three, 424242, three]));
        Assert.True(e.MoveNote(two, b));
        Assert.False(e.MoveNote(two, b));
        Assert.True(e.SetPageColor(one, 0x123456));
        Assert.True(e.SetCover(one, "img_c.png"));
        var ribbon = e.CreateRibbon(" Red ", 7);
        // The repeated ribbon is stored once, so setting just that ribbon next is no change.
        Assert.True(e.SetNoteRibbons(one, [ribbon, ribbon]));
        Assert.False(e.SetNoteRibbons(one, [ribbon]));
        Assert.True(e.DeleteNote(three));
        Assert.False(e.DeleteNote(three));

        var index = v.Index();
        Assert.Equal([one], index.NotesIn(a).Select(n => n.Id));
        Assert.Equal([two], index.NotesIn(b).Select(n => n.Id));
        var n1 = index.NoteById(one)!;
        // The div from the second save comes back as a paragraph.
        Assert.Equal(("<p>hello</p>", 0x123456, "img_c.png"), (n1.Content, n1.PageColor!.Value, n1.Cover));
        Assert.Equal("Red", index.RibbonsOf(one).Single().Name);
        Assert.True(e.UpdateRibbon(ribbon, "Blue", 8));
        Assert.Equal(_now, SyncRecord.Number(v.Store.Get("ribbon", ribbon)!["updatedAt"]));   // so the later rename wins a sync
        e.DeleteRibbon(ribbon);
        index = v.Index();
        Assert.Empty(index.Ribbons);
        Assert.Empty(index.RibbonsOf(one));
    }

    [Fact]
    public void SettingsAreSharedOnlyAndFilesKeptUnderSafeNames()
    {
        using var v = New();
        var e = v.Edits;
        Assert.True(e.SetSetting("profile_name", "Ana"));
        Assert.False(e.SetSetting("profile_name", "Ana"));
        // theme is refused, so the call returns false.
        Assert.False(e.SetSetting("theme", "dark"));            // this PC's own, never shared
        Assert.Equal("Ana", v.Store.Snapshot().Settings["profile_name"]!.GetValue<string>());
        Assert.True(e.SetSetting("profile_name", null));
        // Setting null removes the key instead of storing a null value.
        Assert.Null(v.Store.Settings()["profile_name"]);

        var picture = e.AddPicture(new MemoryStream([1, 2, 3]), false);
        Assert.Matches("^img_[0-9a-f]{32}\\.jpg$", picture);
        Assert.Equal([1, 2, 3], v.Bytes(picture));
        // The extension follows a known type in the given name, lowercased, behind a prefix and 32
        // hex digits.
        Assert.Matches("^pdf_[0-9a-f]{32}\\.pdf$", e.AddFile(new MemoryStream([4]), "Report.PDF", 1).Name);
        // A path-like name never picks the stored name: it becomes a generated file_ name with
        // .bin, and the text given is kept only as the title.
        var odd = e.AddFile(new MemoryStream(Encoding.UTF8.GetBytes("z")), "../../evil.sh/..", 1);
        Assert.Matches("^file_[0-9a-f]{32}\\.bin$", odd.Name);
        Assert.Equal("../../evil.sh/..", odd.Title);
        Assert.Equal("z", Encoding.UTF8.GetString(v.Bytes(odd.Name)!));
    }

    [Fact]
    public void TrashListsWhatLeftTogetherAsOneRowAndBringsItBack()
    {
        using var v = New();
        var e = v.Edits;
        var book = e.CreateBook("Box", "star", 1);
        var sub = e.CreateBook("Sub", "star", 1, book);
        var inSub = e.CreateNote(sub, "In sub", "");
        var loose = e.CreateNote(book, "Loose", "");
        var alone = e.CreateNote(book, "Alone", "");
        e.DeleteNote(alone);                                      // on its own, earlier
        e.DeleteBook(book);

        var rows = e.Trash();
        // The book row counts the three items that left with it, sub, inSub and loose, and the
        // later deletion is listed first.
        Assert.Equal([("book", book, 3), ("note", alone, 0)], rows.Select(r => (r.Kind, r.Id, r.Inside)));
        // For the note, Where names the book it was in.
        Assert.Equal("Box", rows[1].Where);

        // The book comes back with what left with it; the note deleted before stays in the trash.
        Assert.True(e.Restore("book", book));
        // Nothing is left in the trash to restore, so the second call returns false.
        Assert.False(e.Restore("book", book));
        var index = v.Index();
        Assert.NotNull(index.NoteById(inSub));
        Assert.NotNull(index.NoteById(loose));
        Assert.Null(index.NoteById(alone));

        // A note brings back the books it was in.
        e.DeleteBook(book);
        // Restoring one note brings back the books on its path, but not loose, which was deleted
        // with them.
        Assert.True(e.Restore("note", inSub));
        index = v.Index();
        Assert.Equal(["Box", "Sub"], index.PathTo(sub).Select(b => b.Name));
        Assert.Null(index.NoteById(loose));

        e.DeleteForever("note", alone);
        Assert.Null(v.Store.Get("note", alone));
        // EmptyTrash purges only what is still trashed; inSub was restored and stays.
        e.EmptyTrash();
        Assert.Empty(e.Trash());
        Assert.Null(v.Store.Get("note", loose));
        Assert.NotNull(v.Store.Get("note", inSub));
        e.DeleteBook(book);
        // Removing the trashed book for good also removes everything trashed with it, so no book
        // or note rows remain.
        e.DeleteForever("book", book);
        Assert.Empty(v.Store.Records().Where(r => r.Kind is "book" or "note"));
    }

    [Fact]
    public void ASaveThatFailedIsWrittenByTheNextFlush()
    {
        using var v = New();
        var book = v.Edits.CreateBook("Trip", "star", 1);
        // A directory at the temporary file's path makes Save throw, and the new book stays
        // pending in memory.
        var blocker = Directory.CreateDirectory(Path.Combine(v.Dir, "vault.bin.tmp"));
        Assert.Throws<UnauthorizedAccessException>(v.Store.Save);
        blocker.Delete();
        v.Store.Flush();
        // A new store on the same folder and key shows that the flush reached the disk.
        Assert.NotNull(new FileSyncStore(v.Dir, v.Key, new SyncKeys(v.Key)).Get("book", book));
    }
}
