// The library's example: opens an X2 backup file, plain or sealed, prints its books with their
// notes, and the search hits for an optional query.
//
//   dotnet run --project examples/OpenBackup -- <file.x2backup> [query]
using System.Security.Cryptography;
using Melsanex.X2.Core.Backup;
using Melsanex.X2.Core.Notes;
using Melsanex.X2.Core.Vault;

if (args.Length < 1)
{
    Console.Error.WriteLine("Usage: OpenBackup <file.x2backup> [query]");
    return 2;
}

try
{
    using var backup = SealedBackup.Open(File.OpenRead(args[0]));
    byte[] key = [];
    if (!backup.IsPlain)
    {
        Console.Write("Backup password or recovery key: ");
        key = backup.Unlock(Console.ReadLine() ?? "");
    }
    using var snapshot = VaultSnapshot.Read(backup.OpenBody(key));
    var index = new VaultIndex(snapshot);

    void Print(Book book, int depth)
    {
        var pad = new string(' ', depth * 2);
        Console.WriteLine($"{pad}[{book.Name}]{(index.IsLocked(book.Id) ? " (locked)" : "")}{(book.Hidden ? " (hidden)" : "")}");
        foreach (var note in index.NotesIn(book.Id))
            Console.WriteLine($"{pad}  - {(note.Title.Trim().Length > 0 ? NoteHtml.HideSecrets(note.Title) : "Untitled")}");
        foreach (var child in index.ChildBooks(book.Id, showHidden: true)) Print(child, depth + 1);
    }

    Console.WriteLine($"{snapshot.Books.Count} books, {snapshot.Notes.Count} notes");
    foreach (var book in index.HomeBooks(showHidden: true)) Print(book, 0);

    if (args.Length > 1)
    {
        var hits = index.Search(args[1]);
        Console.WriteLine($"\n{hits.Count} hits for \"{args[1]}\"");
        foreach (var hit in hits)
            Console.WriteLine($"  {NoteHtml.HideSecrets(hit.Note.Title)} ({string.Join(" / ", hit.Path.Select(b => b.Name))}) - {hit.Where}: {hit.Snippet}");
    }
    return 0;
}
catch (Exception e) when (e is BackupException or IOException)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
catch (CryptographicException)
{
    // Segments past the first are only checked as they are read.
    Console.Error.WriteLine("This backup file is damaged.");
    return 1;
}
