/*
 * Handles each JSON message from the page's script by its "t" field. Vault changes go through
 * Edits and are followed by Changed. Host-side actions call the window, pickers, Windows Hello,
 * LocalStore, sync and the updater directly. Replies reach the page as X2App or X2Note script
 * calls, sent through Run with arguments encoded by J. _openNote and _openKnownAt follow the note
 * shown by OpenNoteAsync, and _madeHere holds notes made by "newNote" so that closing one can
 * remove it while it is still blank.
 */
using System.Text.Json.Nodes;
using Melsanex.X2.Core.Backup;
using Melsanex.X2.Core.Notes;
using Melsanex.X2.Core.Sync;
using Melsanex.X2.Windows.Look;
using Melsanex.X2.Windows.Services;
using WP = Windows.Storage.Pickers.PickerLocationId;

namespace Melsanex.X2.Windows.Pages;

/// <summary>The page's messages: what the host does for each.</summary>
public sealed partial class AppPage
{
    private async Task HandleAsync(JsonObject m)
    {
        // A message without an id gets 0, so the cases that look up by id then look up 0.
        var id = L(m, "id") ?? 0;
        // Read once at the start, so each case keeps using this instance even after its own
        // awaits.
        var index = _vault.Index;

        // An edit, then the page gets fresh data and the phone the change. Without edits (a
        // backup is showing) nothing is changed.
        void Edit(Func<VaultEdits, bool> act) { if (Edits is { } e && act(e)) Changed(); }
        // A missing key gives 0; unchecked lets a long such as 0xFFFF0000 (4294901760) wrap to the
        // int -65536 instead of throwing in a checked build.
        static int Color(JsonObject o, string k) => unchecked((int)(L(o, k) ?? 0));
        // A missing or non-array key gives an empty list, and elements that SyncRecord.Number
        // can't read as a number are dropped by OfType.
        static List<long> Ids(JsonObject o, string k) =>
            (o[k] as JsonArray ?? []).Select(n => SyncRecord.Number(n)).OfType<long>().ToList();
        Task Fresh() => SendDataAsync(false);
        // A picture picked for the message, or null with clear; Go is false when the picker was cancelled.
        async Task<(bool Go, string? Name)> PictureOrClear()
        {
            if (Bool(m, "clear", false)) return (true, null);
            var name = await PickPictureAsync();
            return (name is not null, name);
        }
        // Without Edits the page gets an empty list; titles pass through HideSecrets before they
        // leave the host.
        async Task ShowTrash() => await Run("X2App.trash(" + J(new JsonArray((Edits?.Trash() ?? []).Select(d => (JsonNode)new JsonObject
        {
            ["kind"] = d.Kind, ["id"] = d.Id, ["title"] = NoteHtml.HideSecrets(d.Title), ["icon"] = d.Icon, ["deletedAt"] = d.DeletedAt,
            ["inside"] = d.Inside, ["where"] = d.Where,
        }).ToArray())) + ")");

        switch (S(m, "t"))
        {
            case "ready":
                _ready = true;
                // Once for the program: a downloaded update shows on whichever page is open then.
                if (!_updatesHooked)
                {
                    _updatesHooked = true;
                    // TryEnqueue puts the refresh and toast on the window's DispatcherQueue,
                    // whichever thread raises Ready.
                    Updater.Ready += v => _w.DispatcherQueue.TryEnqueue(() => { _w.RefreshApp(); _w.Toast("X2 " + v + " is ready. Restart X2 to update."); });
                }
                await SendDataAsync(false, true);
                break;
            case "open":
            {
                if (index.NoteById(id) is not { } note) return;
                // Only books on the note's path that are locked and not yet unlocked need the
                // check.
                var shut = index.PathTo(note.BookId).Where(b => b.Locked && !IsUnlocked(b)).ToList();
                if (shut.Count > 0)
                {
                    // One Hello check opens every book in shut at once, and a failed check leaves
                    // all of them shut. A blank or whitespace title reads as "this note".
                    if (!await Hello.VerifyAsync("Open " + (note.Title.Trim().Length > 0 ? note.Title.Trim() : "this note"))) return;
                    foreach (var b in shut) _vault.UnlockedBooks.Add(b.Id);
                    // The fresh data goes out before the note opens, so the page already sees the
                    // newly unlocked books.
                    await Fresh();
                }
                await OpenNoteAsync(id);
                break;
            }
            case "close":
                if (_openNote == id) _openNote = null;
                // A note is removed only if it was made on this page and is blank when it closes;
                // Remove also takes it out of _madeHere, so a later close does not check it again.
                if (_madeHere.Remove(id) && Store?.Get("note", id) is { } row && VaultEdits.IsBlank(S(row, "title"), S(row, "content")))
                    Edit(e => { e.DeleteForever("note", id); return true; });
                break;
            case "save":
                Edit(e => e.SaveNote(id, S(m, "title"), S(m, "html")));
                // After this page's own save of the open note, _openKnownAt follows the stored
                // row's updatedAt.
                if (_openNote == id && Store?.Get("note", id) is { } saved) _openKnownAt = SyncRecord.Number(saved["updatedAt"]);
                break;
            case "newNote":
                // Without Edits nothing is made. A missing bookId gives 0, and the new note starts
                // with an empty title and empty content.
                if (Edits is not { } edits) return;
                var made = edits.CreateNote(L(m, "bookId") ?? 0, "", "");
                _madeHere.Add(made);
                Changed();
                await OpenNoteAsync(made);
                break;
            case "document":
            {
                // A cancelled file picker makes nothing. This note is not added to _madeHere, so
                // unlike "newNote" it stays when closed while blank.
                if (Edits is not { } e || await PickFileAsync() is not { } f) return;
                var doc = e.CreateNote(L(m, "bookId") ?? 0, FileNoteTitle(f.Title), NoteWriter.FileTag(f));
                Changed();
                await OpenNoteAsync(doc);
                break;
            }
            case "newBook": Edit(e => { e.CreateBook(S(m, "name"), "star", DefaultBookColor, L(m, "parentId")); return true; }); break;
            case "newTitle": Edit(e => { e.CreateHomeTitle(S(m, "name")); return true; }); break;
            case "renameBook": Edit(e => e.RenameBook(id, S(m, "name"))); break;
            case "editBook": Edit(e => e.UpdateBook(id, S(m, "name"), S(m, "icon"), Color(m, "color"))); break;
            case "moveBook": Edit(e => e.MoveBook(id, L(m, "parentId"))); break;
            case "deleteBook": Edit(e => { e.DeleteBook(id); return true; }); break;
            case "lockBook":
            {
                // "on" defaults to true. Only taking the lock off asks Hello; putting it on does
                // not.
                var on = Bool(m, "on", true);
                if (!on && !await Hello.VerifyAsync("Take the lock off " + (index.BookById(id)?.Name ?? "this book"))) return;
                Edit(e => e.SetBookLocked(id, on));
                break;
            }
            case "hideBook": Edit(e => e.SetBookHidden(id, Bool(m, "on", true))); break;
            case "unlockBook":
                if (!await Hello.VerifyAsync("Open " + (index.BookById(id)?.Name ?? "this book"))) return;
                _vault.UnlockedBooks.Add(id);
                await Fresh();
                break;
            case "banner":
            {
                // A cancelled picker leaves the banner alone; "clear" passes null.
                var (go, name) = await PictureOrClear();
                if (go) Edit(e => e.SetBookBanner(id, name));
                break;
            }
            case "orderNotes": Edit(e => e.SetNoteOrder(L(m, "bookId") ?? 0, Ids(m, "ids"))); break;
            case "moveNote": Edit(e => e.MoveNote(id, L(m, "bookId") ?? 0)); break;
            case "deleteNote": Edit(e => e.DeleteNote(id)); break;
            // An absent color passes null, while an explicit 0 passes 0.
            case "pageColor": Edit(e => e.SetPageColor(id, L(m, "color") is null ? null : Color(m, "color"))); break;
            case "cover":
            {
                var (go, name) = await PictureOrClear();
                if (go) Edit(e => e.SetCover(id, name));
                break;
            }
            case "noteRibbons": Edit(e => e.SetNoteRibbons(id, Ids(m, "ribbons"))); break;
            case "newRibbon": Edit(e => { e.CreateRibbon(S(m, "name"), Color(m, "color")); return true; }); break;
            case "editRibbon": Edit(e => e.UpdateRibbon(id, S(m, "name"), Color(m, "color"))); break;
            case "deleteRibbon": Edit(e => { e.DeleteRibbon(id); return true; }); break;
            case "trash": await ShowTrash(); break;
            // The trash list is sent again after each of these, even when Edit changed nothing.
            case "restore": Edit(e => e.Restore(S(m, "kind"), id)); await ShowTrash(); break;
            case "deleteForever": Edit(e => { e.DeleteForever(S(m, "kind"), id); return true; }); await ShowTrash(); break;
            case "emptyTrash": Edit(e => { e.EmptyTrash(); return true; }); await ShowTrash(); break;
            case "search":
            {
                var q = S(m, "q");
                var hits = new JsonArray();
                // The index is told which books are unlocked; any hit whose path still contains a
                // locked, unopened book is dropped here as well.
                foreach (var h in index.Search(q, unlocked: _vault.UnlockedBooks).Where(h => !h.Path.Any(b => b.Locked && !IsUnlocked(b))))
                    hits.Add(new JsonObject
                    {
                        ["id"] = h.Note.Id, ["title"] = NoteHtml.HideSecrets(h.Note.Title),
                        ["path"] = new JsonArray(h.Path.Select(b => (JsonNode)b.Name).ToArray()),
                        ["where"] = h.Where, ["snippet"] = h.Snippet, ["matchStart"] = h.MatchStart, ["matchLength"] = h.MatchLength,
                        ["chips"] = new JsonArray(ChipsMatching(h.Note.Content, q).Select(c => (JsonNode)c).ToArray()),
                    });
                await Run("X2App.results(" + J(JsonValue.Create(q)) + "," + J(hits) + ")");
                break;
            }
            case "picture":
                if (await PickPictureAsync() is { } picture)
                    await Run("X2Note.insert(" + J(JsonValue.Create("<img src=\"" + NoteHtml.Escape(picture) + "\">")) + ")");
                break;
            case "file":
                if (await PickFileAsync() is { } file) await Run("X2Note.insert(" + J(JsonValue.Create(NoteWriter.FileTag(file))) + ")");
                break;
            case "saveCopy": await SaveCopyAsync(new Attached(S(m, "name"), S(m, "title"), L(m, "size") ?? 0)); break;
            case "share": await ShareAsync(S(m, "kind"), L(m, "id")); break;
            case "export": await ExportAsync(); break;
            case "storage": await Run("X2App.storage(" + J(StorageUse()) + ")"); break;
            case "openFile":
            {
                var p = Picker(WP.Downloads);
                // Only these three extensions are offered.
                foreach (var ext in new[] { ".x2share", ".x2backup", ".zip" }) p.FileTypeFilter.Add(ext);
                if (await p.PickSingleFileAsync() is { } picked) await _w.OpenFileAsync(picked.Path, L(m, "into"));
                break;
            }
            case "pc":
            {
                var st = _w.State;
                var v = m["value"];
                // These settings belong to this PC and are saved with LocalStore, not through
                // vault edits. An unknown key returns before anything is saved. A missing or
                // unreadable value keeps the current setting, except for the theme, which takes
                // S(m, "value") as it is.
                switch (S(m, "key"))
                {
                    case "theme": st.Theme = S(m, "value"); break;
                    case "appLock": st.UseHello = Bool(m, "value", st.UseHello); break;
                    // A non-number keeps the current minutes; a number is cast to int.
                    case "lockMinutes": st.LockMinutes = (int)(SyncRecord.Number(v) ?? st.LockMinutes); break;
                    case "secretsHello": st.SecretsHello = Bool(m, "value", st.SecretsHello); break;
                    case "spellcheck": st.Spellcheck = Bool(m, "value", st.Spellcheck); break;
                    default: return;
                }
                LocalStore.Save(st);
                // Only a theme change reapplies the look to the window.
                if (S(m, "key") == "theme") _w.ApplyTheme();
                await Fresh();
                break;
            }
            // DeepClone is needed because a JsonNode can have only one parent, and this value is
            // still attached to m.
            case "setting": Edit(e => e.SetSetting(S(m, "key"), m["value"]?.DeepClone())); break;
            case "settingPicture":
            {
                var (go, name) = await PictureOrClear();
                // The picture name is stored as a JSON string; "clear" stores null.
                if (go) Edit(e => e.SetSetting(S(m, "key"), name is null ? null : JsonValue.Create(name)));
                break;
            }
            case "secrets":
                if (!await Hello.VerifyAsync("Show hidden passwords")) return;
                // SecretsOpen is set only after the Hello check passes.
                _vault.SecretsOpen = true;
                await Fresh();
                break;
            case "copy": Ui.Copy(S(m, "text"), Str(m, "what") ?? "Copied"); break;
            case "sync": await _w.SyncOrCheckAsync(); await Fresh(); break;
            case "lock": _w.Lock(); break;
            case "forget": _w.ForgetThisPc(); break;
            case "profile": _w.Navigate(ProfileScreen); break;
            case "ownerBackups": await _w.OfferOwnerBackupsAsync(); break;
            case "signOut": _w.SignOutOfDrive(); await Fresh(); break;
            case "updates": await Toast(await Updater.CheckAsync()); break;
            case "restart": _w.UpdateAndRestart(); break;
            case "dictate": Dictation.Start(); break;
        }
    }

    /// <summary>Shows a note in the page, and remembers it as the open one.</summary>
    private async Task OpenNoteAsync(long id)
    {
        // An unknown id does nothing and leaves _openNote as it was.
        if (_vault.Index.NoteById(id) is not { } n) return;
        _openNote = id;
        // _openKnownAt starts at the note's updatedAt in the index and is then moved forward by
        // each "save" of this note.
        _openKnownAt = n.UpdatedAt;
        await Run("X2Note.open(" + J(new JsonObject
        {
            ["id"] = n.Id, ["bookId"] = n.BookId, ["title"] = n.Title, ["html"] = n.Content,
            ["updatedAt"] = n.UpdatedAt, ["canEdit"] = _vault.CanEdit,
        }) + ")");
    }
}
