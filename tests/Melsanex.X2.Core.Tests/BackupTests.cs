/*
 * Builds a small vault, exports it as a plain backup, optionally seals it with a password and
 * recovery code, and checks that both forms open to the same books, notes and picture. Vault
 * supplies the plain bytes and the vault key, Open wraps them in SealedBackup, and Describe reads
 * the body through VaultSnapshot into one string that can be compared. Other tests feed hand-made
 * archives to check which files are refused and how a snapshot fills in or drops incomplete data.
 */
using System.Security.Cryptography;
using System.Text;
using Melsanex.X2.Core.Backup;

namespace Melsanex.X2.Core.Tests;

public class BackupTests
{
    private const string Password = "correct horse";
    private const string Recovery = "ABCDEFGHJKLMNPQRSTUVWXYZ";

    /// <summary>
    /// Returns the plain backup with the key it would be sealed under. The TestVault is disposed on
    /// return, so only these bytes outlive it. The vault holds two books (one nested), two notes
    /// and one picture.
    /// </summary>
    private static (byte[] Plain, byte[] Key) Vault()
    {
        using var v = new TestVault();
        var trip = v.Edits.CreateBook("Trip", "star", 1);
        var inner = v.Edits.CreateBook("Packing", "star", 2, trip);
        var picture = v.Edits.AddPicture(new MemoryStream(Encoding.UTF8.GetBytes("png!")), true);
        v.Edits.CreateNote(trip, "Plan", $"<p>Fly on Monday</p><img src=\"{picture}\">");
        v.Edits.CreateNote(inner, "List", "<p>socks</p>");
        return (v.PlainBackup(), v.Key);
    }

    private static SealedBackup Open(byte[] file) => SealedBackup.Open(new MemoryStream(file));

    /// <summary>
    /// Joins sorted book names, sorted note titles and the text of the one media file with '|' and
    /// ','. Single throws unless there is exactly one media file, so a lost or extra picture fails
    /// the comparison.
    /// </summary>
    private static string Describe(SealedBackup backup, byte[] key)
    {
        using var snap = VaultSnapshot.Read(backup.OpenBody(key));
        using var media = snap.OpenMedia(snap.MediaNames.Single())!;
        return string.Join(",", snap.Books.Select(b => b.Name).Order()) + "|" + string.Join(",", snap.Notes.Select(n => n.Title).Order())
            + "|" + new StreamReader(media).ReadToEnd();
    }

    [Fact]
    public void PlainAndSealedBackupsOpenToTheSameBooksAndNotes()
    {
        var (plain, key) = Vault();
        using var p = Open(plain);
        Assert.True(p.IsPlain);
        // A plain backup's body opens with an empty key.
        var expected = Describe(p, []);
        Assert.Equal("Packing,Trip|List,Plan|png!", expected);

        var sealedFile = TestVault.Seal(plain, key, Password, Recovery);
        using var s = Open(sealedFile);
        Assert.False(s.IsPlain);
        Assert.Equal(key, s.Unlock(Password));
        // The recovery code is expected to be accepted in lower case, with dashes and spaces
        // between groups.
        Assert.Equal(key, s.Unlock("abcd-efgh jklm-npqr stuv-wxyz"));
        Assert.True(s.Matches(key));
        Assert.Equal(expected, Describe(s, key));
    }

    [Fact]
    public void WrongSecretsKeysAndFilesAreRefused()
    {
        var (plain, key) = Vault();
        using var s = Open(TestVault.Seal(plain, key, Password, Recovery));
        Assert.Throws<WrongPasswordException>(() => s.Unlock("wrong"));
        var other = RandomNumberGenerator.GetBytes(32);
        Assert.False(s.Matches(other));
        Assert.Throws<WrongPasswordException>(() => s.OpenBody(other));

        Assert.Equal("This isn't an X2 backup.", Assert.Throws<BackupException>(() => Open(Encoding.UTF8.GetBytes("just some text"))).Message);
        Assert.Throws<BackupException>(() => Open([]));
        // A version above 1 is refused in the sealed header and in a plain archive's manifest. A
        // foreign format name is refused only when the snapshot reads it.
        Assert.Contains("newer X2", Assert.Throws<BackupException>(() => Open(TestVault.Seal(plain, key, Password, Recovery, version: 2))).Message);
        using var newer = Open(TestVault.Zip("{\"format\":\"x2-backup\",\"version\":2}"));
        Assert.Contains("newer X2", Assert.Throws<BackupException>(() => VaultSnapshot.Read(newer.OpenBody([]))).Message);
        using var foreign = Open(TestVault.Zip("{\"format\":\"other\"}"));
        Assert.Throws<BackupException>(() => VaultSnapshot.Read(foreign.OpenBody([])));
    }

    [Fact]
    public void SnapshotSkipsDefaultsAndRebuildsWhatOldArchivesLack()
    {
        var json = """
        {"format":"x2-backup","version":1,"share":{"kind":"book","name":"Trip"},
         "books":[{"name":"no id"},{"id":1},{"id":2,"name":"Two","sortOrder":0,"banner":"../evil.png"}],
         "notes":[{"id":10,"bookId":1,"title":"old","updatedAt":300},{"id":7,"bookId":1,"title":"a","updatedAt":500},
                  {"id":9,"bookId":1,"title":"b","updatedAt":500},{"id":11,"bookId":99,"title":"lost"},
                  {"id":12,"bookId":2,"title":"c","cover":"ok.png"}],
         "ribbons":[{"id":5}],
         "noteRibbons":[[7,5],["9",5],[11,5],[12,6]]}
        """;
        using var file = Open(TestVault.Zip(json, "media/ok.png", "media/../evil.png", "media/sub/x.png", "media/", "media\\back.png"));
        using var snap = VaultSnapshot.Read(file.OpenBody([]));

        // A book with no id is dropped. One with only an id gets the default name and icon and
        // sort order 1.
        Assert.Equal(new Book(1, "Book", "star", null, false, false, 1, snap.Books[0].CreatedAt, snap.Books[0].UpdatedAt, null!, null, null), snap.Books[0]);
        // A banner path that climbs out of the media folder is cleared.
        Assert.Null(snap.Books[1].Banner);
        // Note 11 points at book 99, which doesn't exist, so it is dropped. In book 1 the order is
        // rebuilt by updatedAt descending, and a tie goes to the higher id: 9 (500), then 7 (500),
        // then 10 (300), giving 0, 1 and 2.
        Assert.Equal(["b:0", "a:1", "old:2", "c:0"], snap.Notes.Select(n => n.Title + ":" + n.SortOrder));
        Assert.Equal("ok.png", snap.Notes.Single(n => n.Id == 12).Cover);
        Assert.Equal("Ribbon", snap.Ribbons.Single().Name);
        // Only the link whose note and ribbon both survive is kept. '9' is a string, note 11 was
        // dropped and ribbon 6 doesn't exist.
        Assert.Equal([new NoteRibbon(7, 5)], snap.NoteRibbons);
        // Entries with '..', a subfolder or an empty name are left out.
        Assert.Equal(["ok.png", "back.png"], snap.MediaNames);
        // A file stored with a backslash opens under the name it is listed by.
        Assert.Equal("bytes of media\\back.png", new StreamReader(snap.OpenMedia("back.png")!).ReadToEnd());
        Assert.Equal(new Melsanex.X2.Core.Sync.SharePack.Info("book", "Trip"), snap.Share);
    }
}
