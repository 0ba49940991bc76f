/*
 * Checks sharing and importing between vaults. Source builds a vault with a home title, a locked
 * book with a sub-book, a picture, a ribbon, a deleted note and an unrelated book. Pack writes one
 * kind of pack ('note', 'book' or 'all') to a file with SharePack.Write and reads it back as a
 * VaultSnapshot. VaultImport.Import copies a snapshot into another vault: it gives new ids, merges
 * the home book and ribbons whose names match, rewrites links between notes imported together, and
 * puts shared items under a chosen book or the home book.
 */
using System.Text;
using Melsanex.X2.Core.Backup;
using Melsanex.X2.Core.Sync;

namespace Melsanex.X2.Core.Tests;

public class ShareImportTests
{
    /// <summary>A vault with a home title, a book with a sub-book, a ribbon, a picture and a deleted note.</summary>
    private static (TestVault V, long Trip, long Sub, long Plan, string Picture) Source()
    {
        // The caller owns the returned vault and must dispose it.
        var v = new TestVault();
        var e = v.Edits;
        e.CreateHomeTitle("Mine");
        var trip = e.CreateBook("Trip", "star", 1);
        var sub = e.CreateBook("Packing", "star", 2, trip);
        e.SetBookLocked(trip, true);
        var picture = e.AddPicture(new MemoryStream(Encoding.UTF8.GetBytes("png!")), true);
        var plan = e.CreateNote(trip, "Plan", $"<p>Go</p><img src=\"{picture}\">");
        // One link points at Plan and one at the fixed id 5, to check a link that isn't to an
        // imported note.
        e.CreateNote(sub, "List", $"<p>socks, as in <a data-note=\"{plan}\">Plan</a>, not <a data-note=\"5\">Gone</a></p>");
        e.DeleteNote(e.CreateNote(sub, "Old", ""));
        e.SetNoteRibbons(plan, [e.CreateRibbon("Urgent", 3)]);
        e.CreateBook("Other", "star", 4);
        return (v, trip, sub, plan, picture);
    }

    private static VaultSnapshot Pack(TestVault v, string kind, long id, string file)
    {
        // The write stream is closed before reading, so the whole pack is on disk when it is read.
        using (var fs = File.Create(file)) SharePack.Write(v.Index(), kind, id, v.Bytes, fs);
        return VaultSnapshot.Read(File.OpenRead(file));
    }

    [Fact]
    public void SharedFilesAndBackupsHoldWhatWasPicked()
    {
        var (v, trip, sub, plan, picture) = Source();
        using var _ = v;
        var file = Path.Combine(v.Dir, "out.x2share");

        using (var note = Pack(v, "note", plan, file))
        {
            Assert.True(SharePack.IsShare(file));
            Assert.Equal(new SharePack.Info("note", "Plan"), note.Share);
            // A note's pack brings its book as a top-level book, plus the picture and ribbon that
            // the note uses.
            Assert.Equal(["Trip"], note.Books.Select(b => b.Name));
            Assert.Null(note.Books[0].ParentId);
            Assert.Equal(["Plan"], note.Notes.Select(n => n.Title));
            Assert.Equal([picture], note.MediaNames);
            Assert.Equal("Urgent", note.Ribbons.Single().Name);
        }
        using (var book = Pack(v, "book", sub, file))
        {
            Assert.Equal(new SharePack.Info("book", "Packing"), book.Share);
            Assert.Equal(["Packing"], book.Books.Select(b => b.Name));
            Assert.Equal(["List"], book.Notes.Select(n => n.Title));   // the deleted note stays out
            // List has no picture, so no media comes with the book.
            Assert.Empty(book.MediaNames);
        }
        using (var all = Pack(v, "all", 0, file))
        {
            // An 'all' pack is a full backup, not a share, so it carries no Share info.
            Assert.False(SharePack.IsShare(file));
            Assert.Null(all.Share);
            Assert.Equal(["Home notes", "Mine", "Other", "Packing", "Trip"], all.Books.Select(b => b.Name).Order());
            Assert.Equal(trip, all.Books.Single(b => b.Name == "Packing").ParentId);
        }
        Assert.False(SharePack.IsShare(Path.Combine(v.Dir, "missing")));
        // An id that names no book is refused.
        Assert.Throws<ArgumentException>(() => SharePack.Write(v.Index(), "book", 42, v.Bytes, new MemoryStream()));
    }

    [Fact]
    public void ImportingABackupGivesNewIdsAndMergesHomeAndRibbons()
    {
        var (src, trip, _, _, picture) = Source();
        using var _s = src;
        using var to = new TestVault();
        // This differs from the source's 'Urgent' only in case, so import is expected to reuse it.
        to.Edits.CreateRibbon("urgent", 9);
        var home = to.Edits.HomeBookId();
        to.Edits.CreateHomeTitle("Here already");

        using var snap = VaultSnapshot.Read(new MemoryStream(src.PlainBackup()));
        var result = VaultImport.Import(to.Store, to.Edits, snap);
        Assert.Equal((4, 2), (result.Books, result.Notes));       // the home book merges; the deleted note stays out

        var index = to.Index();
        // The source's home title 'Mine' joins the target's existing home book, next to 'Here
        // already'.
        Assert.Equal(["Here already", "Mine"], index.ChildBooks(home).Select(b => b.Name).Order());
        var newTrip = index.HomeBooks().Single(b => b.Name == "Trip");
        Assert.NotEqual(trip, newTrip.Id);
        Assert.Equal(result.FirstBook, index.HomeBooks().First(b => b.Name is "Trip" or "Other").Id);
        // A full backup keeps the book's locked flag.
        Assert.True(newTrip.Locked);
        var plan = index.NotesIn(newTrip.Id).Single();
        // The imported link points at the target's existing 'urgent' ribbon, and no second ribbon
        // is made.
        Assert.Equal("urgent", index.RibbonsOf(plan.Id).Single().Name);
        Assert.Single(index.Ribbons);
        Assert.Equal("png!", Encoding.UTF8.GetString(to.Bytes(picture)!));
        var list = index.NotesIn(index.ChildBooks(newTrip.Id).Single().Id).Single();
        Assert.Equal("List", list.Title);
        // A link to a note that came in the same file follows it to its new id; one to a note that didn't stays.
        Assert.Contains($"<a data-note=\"{plan.Id}\">Plan</a>", list.Content);
        Assert.Contains("<a data-note=\"5\">Gone</a>", list.Content);
    }

    [Fact]
    public void ImportingASharedBookOrNotePutsItWhereAsked()
    {
        var (src, _, sub, plan, _) = Source();
        using var _s = src;
        using var to = new TestVault();
        var target = to.Edits.CreateBook("Inbox", "star", 1);
        var file = Path.Combine(src.Dir, "share.x2share");

        using (var book = Pack(src, "book", sub, file))
            VaultImport.Import(to.Store, to.Edits, book, into: target);
        using (var note = Pack(src, "note", plan, file))
            VaultImport.Import(to.Store, to.Edits, note);

        var index = to.Index();
        var packing = index.ChildBooks(target).Single();
        Assert.Equal(("Packing", false), (packing.Name, packing.Locked));
        Assert.Equal(["List"], index.NotesIn(packing.Id).Select(n => n.Title));
        Assert.Equal(["Plan"], index.NotesIn(to.Edits.HomeBookId()).Select(n => n.Title));
        Assert.DoesNotContain(index.HomeBooks(), b => b.Name == "Trip");

        // A target that is gone puts the book at the top level.
        to.Edits.DeleteBook(target);
        // into names a book that is gone, and the returned FirstBook must be the new top-level
        // Packing.
        using (var again = Pack(src, "book", sub, file))
            Assert.Equal(VaultImport.Import(to.Store, to.Edits, again, into: target).FirstBook,
                to.Index().HomeBooks().Single(b => b.Name == "Packing").Id);
    }
}
