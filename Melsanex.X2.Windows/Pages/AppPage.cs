using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Melsanex.X2.Core.Backup;
using Melsanex.X2.Core.Notes;
using Melsanex.X2.Core.Sync;
using Melsanex.X2.Core.Vault;
using Melsanex.X2.Windows.Services;
using Melsanex.X2.Windows.Look;
using Windows.Storage;
using Windows.Storage.Pickers;
using WP = Windows.Storage.Pickers.PickerLocationId;

namespace Melsanex.X2.Windows.Pages;

/// <summary>
/// The app's own web page in a WebView2: fed from the vault's snapshot, answering the page's
/// messages, and serving the vault's pictures and files to it.
/// </summary>
public sealed partial class AppPage
{
    private readonly MainWindow _w;
    private readonly VaultSession _vault;
    private readonly WebView2 _web;
    private readonly HashSet<long> _madeHere = [];
    private bool _ready;
    private long? _openNote, _openKnownAt;
    private int _reloads;

    /// <summary>The grid holding the page, or the notice shown when WebView2 is missing.</summary>
    public FrameworkElement Element => _root;
    public VaultSession Vault => _vault;
    private readonly Grid _root = new();
    private static bool _updatesHooked;

    /// <summary>A new book's own colour.</summary>
    private const int DefaultBookColor = unchecked((int)0xFF8E63FF);
    /// <summary>The largest file a note takes: larger is refused.</summary>
    private const long MaxFile = 50L * 1024 * 1024;

    public AppPage(MainWindow w)
    {
        _w = w;
        _vault = w.Vault;
        _web = new WebView2 { DefaultBackgroundColor = Theme.Ground };
        _root.Children.Add(_web);
        _w.Synced += OnSynced;              // a change from the phone, shown where it was typed
        _ = StartAsync();
    }

    /// <summary>Sends the page back to its home.</summary>
    public void Home()
    {
        if (_ready) Run("X2App.goHome()");
    }

    /// <summary>The sidebar's Search: the page shows the results and listens to what you type.</summary>
    public void FocusSearch()
    {
        if (_ready) Run("X2App.focusSearch()");
    }

    /// <summary>
    /// Writes down whatever edit the open note still holds, handled the same way as the page's own messages.
    /// </summary>
    public async Task FlushAsync()
    {
        if (!_ready) return;
        // The page returns its pending edit as JSON, or null with no note open; only an object is
        // handled, exactly as if the page had sent it.
        if (JsonNode.Parse(await Run("window.X2Note ? X2Note.pending() : null")) is JsonObject m)
            await HandleAsync(m);
    }

    /// <summary>Sends the page the vault as it stands, without rebuilding it first.</summary>
    public void Refresh()
    {
        if (_ready) _ = SendDataAsync(false);
    }

    /// <summary>Repaints the WebView2's backing after the colours changed.</summary>
    public void SetBackground()
    {
        _web.DefaultBackgroundColor = Theme.Ground;
    }

    /// <summary>The welcome page, built for this window.</summary>
    private FrameworkElement ProfileScreen() => WelcomePage.Build(_w);

    /// <summary>The page has stopped showing: unhooks from sync and closes the WebView2.</summary>
    public void Close()
    {
        _w.Synced -= OnSynced;
        try { _web.Close(); } catch { }
    }

    private VaultEdits? Edits => _vault.Edits;
    /// <summary>The host's image and file store the page reads stored names out of.</summary>
    private FileSyncStore? Store => _vault.Store;

    private async Task StartAsync()
    {
        try
        {
            await _web.EnsureCoreWebView2Async();
        }
        catch (Exception ex)
        {
            Log.Error("WebView2", ex);
            _root.Children.Clear();
            _root.Children.Add(new TextBlock
            {
                Text = "X2 needs the Microsoft Edge WebView2 Runtime, which comes with Windows 11.\n"
                     + "Install it from microsoft.com/edge/webview2, then open X2 again.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(40), FontSize = 15,
                Foreground = Theme.Brush(Theme.Ink),
            });
            return;
        }
        var c = _web.CoreWebView2;
        var s = c.Settings;
        s.AreDevToolsEnabled = false;            // the shipped app; F12 has no place here
        s.IsStatusBarEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.IsZoomControlEnabled = true;
        s.IsGeneralAutofillEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        s.AreHostObjectsAllowed = false;
        s.IsWebMessageEnabled = true;
        // The asset page is served from the Assets folder as a virtual host rather than file://.
        c.SetVirtualHostNameToFolderMapping("x2.app", Path.Combine(AppContext.BaseDirectory, "Assets"),
            CoreWebView2HostResourceAccessKind.DenyCors);
        // Vault pictures and files are served from https://x2.media/ by OnResource.
        c.AddWebResourceRequestedFilter("https://x2.media/*", CoreWebView2WebResourceContext.All,
            CoreWebView2WebResourceRequestSourceKinds.All);
        c.WebResourceRequested += OnResource;
        c.NavigationStarting += (_, e) =>
        {
            // Only the asset host may load in the top frame; any other address, including links
            // clicked inside a note, is cancelled rather than opened.
            if (!e.Uri.StartsWith("https://x2.app/", StringComparison.Ordinal)) e.Cancel = true;
        };
        c.FrameNavigationStarting += (_, e) =>
        {
            // Frames may also come from the media host, so a PDF or file embedded in a note can
            // show; every other frame address is cancelled.
            if (!e.Uri.StartsWith("https://x2.app/", StringComparison.Ordinal)
                && !e.Uri.StartsWith("https://x2.media/", StringComparison.Ordinal)) e.Cancel = true;
        };
        c.NewWindowRequested += (_, e) => e.Handled = true; // nothing here pops a window
        c.WebMessageReceived += OnMessage;
        c.ProcessFailed += OnProcessFailed;
        c.Navigate("https://x2.app/app/index.html");
    }

    /// <summary>
    /// Reloads the page after a short wait, at most three times; after that it asks you to reopen X2.
    /// </summary>
    private async Task ReloadSoonAsync()
    {
        // The count never resets in this class, so after three reloads in this page's lifetime it
        // stops reloading and asks for a restart.
        if (++_reloads > 3) { _w.Toast("X2's page keeps stopping. Close X2 and open it again."); return; }
        // The short wait gives the failed renderer time to go before the reload is asked for.
        await Task.Delay(400);
        _web.DispatcherQueue.TryEnqueue(() =>
        {
            try { _web.CoreWebView2?.Reload(); }
            catch (Exception ex) { Log.Error("Reloading the app page", ex); }
        });
    }

    /// <summary>Runs a script in the page and returns its JSON result, or "null" before the page exists.</summary>
    private Task<string> Run(string script)
    {
        var c = _web.CoreWebView2;
        // Before the WebView2 core exists, scripts return the JSON text "null" instead of failing.
        return c == null ? Task.FromResult("null") : c.ExecuteScriptAsync(script).AsTask();
    }

    private static string J(JsonNode? n) => n?.ToJsonString() ?? "null";

    /// <summary>
    /// Serves the notes' pictures and files from the vault: https://x2.media/&lt;stored name&gt;.
    /// The response is completed under a deferral once the file has been read.
    /// </summary>
    private void OnResource(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // The stored name is the URL path without its leading slash, unescaped; it is checked by
        // VaultSnapshot.IsSafeName before any read, so a name that fails the check gets a 404 instead
        // of a vault read.
        var name = Uri.UnescapeDataString(new Uri(e.Request.Uri).AbsolutePath.TrimStart('/'));
        // The deferral holds the request open while the file is read asynchronously; it is
        // completed in finally, so a failed read still ends the request instead of leaving it
        // pending.
        var deferral = e.GetDeferral();
        _ = ServeAsync();

        async Task ServeAsync()
        {
            try
            {
                // A missing or refused name comes back as null and is answered with 404, never
                // with an exception.
                byte[]? data = VaultSnapshot.IsSafeName(name) ? await _vault.ReadFileAsync(name) : null;
                if (data == null)
                    e.Response = sender.Environment.CreateWebResourceResponse(null, 404, "Not found", "Cache-Control: no-store");
                else
                {
                    var ms = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
                    await ms.WriteAsync(data.AsBuffer());
                    // The stream is rewound after writing, or WebView2 would read from its end and
                    // serve nothing.
                    ms.Seek(0);
                    e.Response = sender.Environment.CreateWebResourceResponse(ms, 200, "OK",
                        "Content-Type: " + Pictures.Mime(name) + "\nCache-Control: no-store\nAccess-Control-Allow-Origin: https://x2.app");
                }
            }
            catch (Exception ex) { Log.Error("Serving " + name, ex); }
            finally { deferral.Complete(); }
        }
    }

    private static bool Bool(JsonObject o, string k, bool fallback)
        => o[k] is JsonValue v && v.TryGetValue(out bool b) ? b : fallback;

    private static string? Str(JsonObject o, string k)
        => o[k] is JsonValue v && v.TryGetValue(out string? s) && s.Length > 0 ? s : null;

    /// <summary>The home banner, pill picture, profile photo or cover the vault holds, or null when it holds none.</summary>
    private string? Media(string? name)
        => name != null && VaultSnapshot.IsSafeName(name) && (_vault.Snapshot.MediaNames.Contains(name) || (Store?.HasFile(name) ?? false)) ? name : null;

    /// <summary>
    /// Everything the page shows, read from the vault's snapshot and index, with this PC's own settings.
    /// </summary>
    private JsonObject Data()
    {
        var s = _vault.Snapshot;
        var index = _vault.Index;
        var cfg = s.Settings;
        var books = new JsonArray();
        foreach (var b in s.Books.Where(b => b.DeletedAt == null && index.BookById(b.Id) != null))
            books.Add(new JsonObject
            {
                ["id"] = b.Id, ["name"] = b.Name, ["icon"] = b.Icon, ["color"] = b.Color,
                ["parentId"] = b.ParentId, ["locked"] = b.Locked, ["hidden"] = b.Hidden,
                ["banner"] = Media(b.Banner), ["sortOrder"] = b.SortOrder, ["createdAt"] = b.CreatedAt,
            });
        var notes = new JsonArray();
        // Notes of deleted books are still listed, unlike the books array above; only books
        // missing from the index are left out.
        foreach (var b in s.Books.Where(b => index.BookById(b.Id) != null))
            foreach (var n in index.NotesIn(b.Id))
            {
                // the first line with text in it, secrets hidden
                var first = NoteHtml.HideSecrets(n.Plain.Length > 0 ? n.Plain : NoteWriter.Plain(n.Content))
                    .Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
                notes.Add(new JsonObject
                {
                    ["id"] = n.Id, ["bookId"] = n.BookId,
                    ["title"] = NoteHtml.HideSecrets(n.Title),
                    ["preview"] = first.Length > 160 ? first[..160] : first,
                    ["updatedAt"] = n.UpdatedAt, ["createdAt"] = n.CreatedAt, ["sortOrder"] = n.SortOrder,
                    ["cover"] = Media(n.Cover), ["pageColor"] = n.PageColor,
                    ["pdf"] = n.Content.Contains("<embed", StringComparison.OrdinalIgnoreCase),
                    ["img"] = n.Content.Contains("<img", StringComparison.OrdinalIgnoreCase),
                    ["ribbons"] = new JsonArray(index.RibbonsOf(n.Id).Select(r => (JsonNode)r.Id).ToArray()),
                });
            }
        var ribbons = new JsonArray();
        foreach (var r in index.Ribbons)
            ribbons.Add(new JsonObject
            {
                ["id"] = r.Id, ["name"] = r.Name, ["color"] = r.Color,
                ["sortOrder"] = r.SortOrder, ["createdAt"] = r.CreatedAt,
            });
        return new JsonObject
        {
            ["dark"] = Theme.Dark, ["look"] = Theme.Look,
            ["profile"] = new JsonObject { ["name"] = Str(cfg, "profile_name") ?? "", ["photo"] = Media(Str(cfg, "profile_photo")) },
            ["banner"] = Media(Str(cfg, "home_banner")),
            ["pill"] = Media(Str(cfg, "pill_picture")),
            ["showDate"] = Bool(cfg, "home_show_date", true),
            ["showGreeting"] = Bool(cfg, "home_show_greeting", true),
            ["pillFull"] = Media(Str(cfg, "pill_full")),
            ["quickShown"] = Bool(cfg, "quick_shown", true),
            // secrets stay hidden until this device unlocks them; with Secrets' own password off they count as open
            ["secretsOpen"] = _vault.SecretsOpen || !_w.State.SecretsHello,
            ["canEdit"] = _vault.CanEdit,
            // this PC's own settings
            ["pc"] = new JsonObject { ["theme"] = _w.State.Theme, ["appLock"] = _w.State.UseHello,
                ["lockMinutes"] = _w.State.LockMinutes, ["secretsHello"] = _w.State.SecretsHello,
                ["spellcheck"] = _w.State.Spellcheck,
                ["email"] = _w.Drive?.Email, ["local"] = _vault.IsLocal, ["owner"] = _w.IsOwner || _vault.IsSynced,
                ["driveConfigured"] = GoogleDrive.IsConfigured,
                ["version"] = typeof(AppPage).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "",
                ["backupTime"] = _w.State.BackupTime?.ToUnixTimeMilliseconds(),
                ["updates"] = new JsonObject { ["can"] = Updater.CanUpdate,
                    ["ready"] = Updater.ReadyVersion, ["oldInstall"] = Updater.OldInstallThere },
                ["sync"] = new JsonObject { ["on"] = _vault.IsSynced, ["live"] = _w.LiveConnected,
                    ["last"] = _vault.LastSync?.ToUnixTimeMilliseconds(), ["problem"] = _vault.SyncProblem } },
            // the showing, so the page can tell you it is a backup and point at picking it on the phone
            ["local"] = _vault.IsLocal,
            ["synced"] = _vault.IsSynced,
            ["nudge"] = !_vault.IsSynced && !_vault.CanEdit ? new JsonObject
            {
                ["title"] = "Showing a backup",
                ["detail"] = "Turn on Sync with your PC in X2 on your phone to see changes live and write here.",
            } : null,
            ["unlocked"] = new JsonArray(_vault.UnlockedBooks.Select(x => (JsonNode)x).ToArray()),
            ["books"] = books, ["notes"] = notes, ["ribbons"] = ribbons,
        };
    }

    private async Task SendDataAsync(bool rebuild = true, bool force = false)
    {
        if (rebuild) _vault.Rebuild();
        // The optional true asks the page to take the data even when it would otherwise keep its
        // own state.
        if (_ready) await Run("X2App.data(" + J(Data()) + (force ? ",true" : "") + ")");
    }

    private void Changed()
    {
        // The push to the phone is scheduled before the page gets the rebuilt vault.
        _w.PushSoon();          // my own edit, folded back into the vault
        _ = SendDataAsync();
    }

    // ---- the page's messages ------------------------------------------------------------------

    private static string S(JsonObject m, string k) => m[k] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    private static long? L(JsonObject m, string k) => SyncRecord.Number(m[k]);

    private async void OnMessage(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonObject? m;
        try { m = JsonNode.Parse(e.WebMessageAsJson) as JsonObject; }
        catch { return; }
        // Messages that are not JSON objects are dropped without a notice.
        if (m == null) return;
        try { await HandleAsync(m); }
        catch (Exception ex)
        {
            Log.Error("App page: " + S(m, "t"), ex);
            // Any failure in handling a message is logged by its "t" field and shown as a notice,
            // so the async void handler never throws.
            await Toast("Something went wrong: " + ex.Message);
        }
    }

    /// <summary>A short notice shown by the page.</summary>
    private Task Toast(string text) => Run("X2App.toast(" + JsonSerializer.Serialize(text) + ")");

    /// <summary>The same notice for the rest of the window; nothing before the page is ready.</summary>
    public void ShowToast(string text) { if (_ready) _ = Toast(text); }

    /// <summary>
    /// Saves a note, a book with every book inside it, or the whole vault ("all") as a file you pick.
    /// Locked books that are not open ask for Windows Hello first.
    /// </summary>
    private async Task ShareAsync(string kind, long? id)
    {
        var index = _vault.Index;
        string name;
        List<long> books;
        if (kind == "note")
        {
            if (id is not long noteId || index.NoteById(noteId) is not { } note) return;
            name = note.Title.Trim().Length > 0 ? NoteHtml.HideSecrets(note.Title.Trim()) : "Untitled";
            // A note's share carries the path of books down to it, so its place can be rebuilt
            // where it is opened.
            books = index.PathTo(note.BookId).Select(b => b.Id).ToList();
        }
        else if (kind == "book")
        {
            if (id is not long bookId || index.BookById(bookId) is not { } book) return;
            name = book.Name;
            books = index.PathTo(bookId).Select(x => x.Id).ToList();
            // Breadth-first walk adding every book below the shared one, however deep; the path
            // above it is already in the list.
            var queue = new Queue<long>([bookId]);
            while (queue.Count > 0)
                foreach (var child in index.ChildBooks(queue.Dequeue(), true))
                {
                    books.Add(child.Id);
                    queue.Enqueue(child.Id);
                }
        }
        else
        {
            name = "X2 backup " + DateTime.Now.ToString("yyyy-MM-dd");
            books = _vault.Snapshot.Books.Select(b => b.Id).ToList();
        }
        // Windows Hello is asked only when some book in the share is locked and not unlocked here;
        // cancelling it shares nothing.
        if (books.Any(b => index.BookById(b) is { } locked && locked.Locked && !_vault.UnlockedBooks.Contains(b))
            && !await Hello.VerifyAsync(kind == "all" ? "Save a backup of X2" : "Share " + name))
            return;
        // Any unsaved edit in the open note is written first, so the file holds what is on screen.
        await FlushAsync();
        // Characters Windows refuses in file names become spaces and trailing dots are dropped;
        // the suggestion is cut to 80 characters, or "X2" when nothing is left.
        var safe = Regex.Replace(name, "[\\\\/:*?\"<>|\0-\u001F]", " ").Trim().TrimEnd('.');
        var picker = new FileSavePicker
        {
            SuggestedFileName = safe.Length > 0 ? (safe.Length > 80 ? safe[..80] : safe) : "X2",
            SuggestedStartLocation = WP.DocumentsLibrary,
        };
        if (kind == "all") picker.FileTypeChoices.Add("X2 backup", new List<string> { ".x2backup" });
        else picker.FileTypeChoices.Add("X2 shared file", new List<string> { ".x2share" });
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(_w));
        var to = await picker.PickSaveFileAsync();
        if (to == null) return;
        await Toast(kind == "all" ? "Saving…" : "Making the file…");
        try
        {
            var vault = _vault;
            int count = await Task.Run(() =>
            {
                using var fs = File.Create(to.Path);
                // SharePack.Write runs on a pool thread, so reading vault files by blocking on
                // their tasks does not hold the UI thread.
                return SharePack.Write(vault.Index, kind, id.GetValueOrDefault(),
                    n => vault.ReadFileAsync(n).GetAwaiter().GetResult(), fs);
            });
            await Toast(kind == "all"
                ? $"Saved {count} notes to {to.Name}. Keep it somewhere safe; it has no password."
                : "Made " + to.Name + ". Send it to anyone with X2 for Windows; they open it from Books > + > Open a shared file.");
            // Opening Explorer on the new file is a nicety; its failure is only logged and the
            // share still counts as made.
            try { Process.Start("explorer.exe", "/select,\"" + to.Path + "\""); }
            catch (Exception ex) { Log.Error("Showing the shared file", ex); }
        }
        catch (Exception ex)
        {
            Log.Error("Share", ex);
            await Toast("Couldn't make the file: " + ex.Message);
        }
    }

    /// <summary>How much this PC holds, in bytes: notes, their files, backups and the page's cache.</summary>
    private JsonObject StorageUse()
    {
        static long SizeOf(string path)
        {
            if (File.Exists(path)) return new FileInfo(path).Length;
            if (!Directory.Exists(path)) return 0;
            return new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f =>
            {
                // A file that vanishes or cannot be read while counting adds nothing instead of
                // stopping the count.
                try { return f.Length; }
                catch { return 0L; }
            });
        }
        var vaultDir = Path.Combine(LocalStore.Root, "vault");
        long notes = 0, files = 0;
        if (Directory.Exists(vaultDir))
            foreach (var f in new DirectoryInfo(vaultDir).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                try
                {
                    // Bytes directly inside a folder named "files" count as files; everything else
                    // under the vault counts as notes.
                    if (f.Directory?.Name == "files") files += f.Length;
                    else notes += f.Length;
                }
                catch { }
            }
        long backups = SizeOf(LocalStore.Backups);
        long cache = SizeOf(Path.Combine(LocalStore.Root, "WebView2"));
        return new JsonObject
        {
            ["notes"] = notes, ["files"] = files, ["backups"] = backups, ["cache"] = cache,
            ["total"] = notes + files + backups + cache,
        };
    }

    /// <summary>
    /// Every note as a text file in a zip, its pictures and files beside it, in folders named after its books.
    /// Books that are locked and not open stay out.
    /// </summary>
    private async Task ExportAsync()
    {
        var picker = new FileSavePicker
        {
            SuggestedFileName = "X2 Notes export " + DateTime.Now.ToString("yyyy-MM-dd"),
            SuggestedStartLocation = WP.DocumentsLibrary,
        };
        picker.FileTypeChoices.Add("Zip file", new List<string> { ".zip" });
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(_w));
        var to = await picker.PickSaveFileAsync();
        if (to == null) return;
        await Toast("Exporting…");
        var index = _vault.Index;                       // folder paths come from the vault index
        var unlocked = _vault.UnlockedBooks.ToHashSet(); // locked books count, but stay out of the zip
        // every note and its files are read off the vault on a background thread
        var (notes, shut) = await Task.Run(async () =>
        {
            // Names are compared ignoring case, as a zip opened on Windows would merge entries
            // differing only in case.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // a name already in the zip gets " (2)", " (3)" and so on before its extension
            string Unique(string p)
            {
                if (taken.Add(p)) return p;
                // The extension starts at the last dot only when that dot lies after the last
                // slash, so a dot in a folder name is not taken for one: "A.b/note" becomes
                // "A.b/note (2)", while "A/note.txt" becomes "A/note (2).txt".
                int dot = p.LastIndexOf('.') > p.LastIndexOf('/') ? p.LastIndexOf('.') : p.Length;
                for (int i = 2; ; i++)
                {
                    var next = p[..dot] + " (" + i + ")" + p[dot..];
                    if (taken.Add(next)) return next;
                }
            }
            int n = 0, locked = 0;
            await using var fs = File.Create(to.Path);
            using var zip = new ZipArchive(fs, ZipArchiveMode.Create);
            foreach (var b in _vault.Snapshot.Books.Where(b => index.BookById(b.Id) != null))
            {
                // inside a locked book is out of the export
                var path = index.PathTo(b.Id);
                // A book counts as locked when it or any book above it is locked and not open on
                // this device, so a child of a locked book stays out too.
                if (path.Any(x => x.Locked && !unlocked.Contains(x.Id))) { locked++; continue; }
                var folder = string.Join("/", path.Select(x => SafeFileName(x.Name) is { Length: > 0 } f ? f : "Book"));
                foreach (var note in index.NotesIn(b.Id))
                {
                    var title = SafeFileName(NoteHtml.HideSecrets(note.Title)) is { Length: > 0 } t ? t : "Untitled";
                    string full = (note.Title.Trim().Length > 0 ? NoteHtml.HideSecrets(note.Title) : "Untitled") + "\n\n"
                                + NoteHtml.HideSecrets(NoteWriter.Plain(note.Content)) + "\n";
                    await using (var w = new StreamWriter(zip.CreateEntry(Unique(folder + "/" + title + ".txt")).Open()))
                        await w.WriteAsync(full);
                    n++;
                    var names = NoteHtml.Parse(note.Content).SelectMany(p => new[] { p.Image, p.File?.Name })
                        .OfType<string>().ToList();
                    if (note.Cover != null) names.Add(note.Cover);
                    foreach (var name in names.Distinct())
                    {
                        // A file not yet on this PC is skipped, so the zip can hold a note without
                        // some of its files.
                        var data = await _vault.ReadFileAsync(name);
                        if (data == null) continue;
                        // a file goes out under the name the note gave it; a picture under its stored name
                        var fm = Regex.Match(note.Content,
                            "src=\"" + Regex.Escape(name) + "\"[^>]*data-name=\"([^\"]+)\"");
                        var pic = fm.Success ? SafeFileName(NoteHtml.Decode(fm.Groups[1].Value)) : name;
                        await using var pw = zip.CreateEntry(Unique(folder + "/" + pic),
                            CompressionLevel.NoCompression).Open();
                        await pw.WriteAsync(data);
                    }
                }
            }
            return (n, locked);
        });
        await Toast($"Exported {notes} notes" + (shut > 0 ? $" ({shut} locked books left out)" : "") + " to " + to.Name);
    }

    /// <summary>Up to three of a note's code chips whose text holds the query, spaces and case ignored.</summary>
    private static List<string> ChipsMatching(string content, string q)
    {
        // Whitespace is removed from both query and chip text before matching, so "a b" finds
        // "ab"; a query of only spaces finds nothing.
        var needle = Regex.Replace(q.ToLowerInvariant(), "\\s", "");
        if (needle.Length == 0 || !content.Contains("<samp", StringComparison.OrdinalIgnoreCase)) return [];
        var found = new List<string>();
        foreach (Match match in Regex.Matches(content, "<samp[^>]*>(.*?)</samp>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            // Tags inside a chip are stripped and entities decoded before comparing and before the
            // text is returned.
            var text = NoteHtml.Decode(Regex.Replace(match.Groups[1].Value, "<[^>]+>", ""));
            if (Regex.Replace(text.ToLowerInvariant(), "\\s", "").Contains(needle)) found.Add(text);
            if (found.Count == 3) break;
        }
        return found;
    }

    /// <summary>A note title made from a file's name: no extension, underscores as spaces.</summary>
    private static string FileNoteTitle(string fileName)
    {
        // Only an extension of 1 to 8 letters or digits is removed; underscores become spaces and
        // runs of space collapse. "my_report.pdf" becomes "my report"; a name that empties out
        // becomes "Document".
        var title = Regex.Replace(Regex.Replace(Regex.Replace(fileName, "\\.[A-Za-z0-9]{1,8}$", ""), "_", " "), "\\s+", " ").Trim();
        return title.Length != 0 ? title : "Document";
    }

    /// <summary>
    /// A sync landed: the page gets the vault again, and the open note is told when its copy in the store is newer.
    /// </summary>
    private async void OnSynced()
    {
        if (!_ready) return;
        try
        {
            await SendDataAsync(false);
            if (_openNote is long id && Store?.Get("note", id) is { } row)
            {
                var at = SyncRecord.Number(row["updatedAt"]);
                // The page is told only when the stored updatedAt differs from the last one it was
                // told, so repeated syncs of the same version send nothing.
                if (at != _openKnownAt)
                {
                    _openKnownAt = at;
                    await Run("X2Note.changed(" + J(new JsonObject
                    {
                        ["id"] = id, ["title"] = S(row, "title"), ["html"] = S(row, "content"), ["updatedAt"] = at,
                    }) + ")");
                }
            }
        }
        catch (Exception ex) { Log.Error("Showing a change from the phone", ex); }
    }

    /// <summary>A file picker for this window, opening at the given place.</summary>
    private FileOpenPicker Picker(WP start)
    {
        var p = new FileOpenPicker { SuggestedStartLocation = start };
        WinRT.Interop.InitializeWithWindow.Initialize(p, WinRT.Interop.WindowNative.GetWindowHandle(_w));
        return p;
    }

    // ---- pictures and files ---------------------------------------------------------------------

    /// <summary>A picture picked off disk and added to the vault: its stored name, or null.</summary>
    private async Task<string?> PickPictureAsync()
    {
        // Without vault edits nothing can be added, so no picker is shown.
        if (Edits == null) return null;
        var p = Picker(WP.PicturesLibrary);
        foreach (var e in new[] { ".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp", ".heic", ".tif", ".tiff" })
            p.FileTypeFilter.Add(e);
        var f = await p.PickSingleFileAsync();
        if (f == null) return null;
        // Only the .png extension marks a picture as PNG; every other format goes in as not PNG.
        return await AddPictureAsync(await File.ReadAllBytesAsync(f.Path),
            Path.GetExtension(f.Path).Equals(".png", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Sizes a picture for a note and adds it to the vault off the UI thread; null when it can't.</summary>
    private async Task<string?> AddPictureAsync(byte[] bytes, bool png)
    {
        var edits = Edits;
        if (edits == null) return null;
        byte[] sized;
        try { sized = await Pictures.SizeForNoteAsync(bytes, png); }
        catch (Exception ex) { Log.Error("Picture", ex); await Toast("X2 couldn't read that picture."); return null; }
        // adding to the vault is not the UI thread's to wait on
        return await Task.Run(() => edits.AddPicture(new MemoryStream(sized), png));
    }

    private async Task<Attached?> PickFileAsync()
    {
        var edits = Edits;
        if (edits == null) return null;
        // any file type, kept under its own name
        var picker = Picker(WP.Downloads);
        picker.FileTypeFilter.Add("*");
        var f = await picker.PickSingleFileAsync();
        if (f == null) return null;
        long size = new FileInfo(f.Path).Length;
        // The 50 MB limit is checked against the size on disk before any bytes are read.
        if (size > MaxFile) { await Toast("That file is over 50 MB. Keep big files elsewhere and link them in the note."); return null; }
        return await Task.Run(() =>
        {
            using var s = File.OpenRead(f.Path);
            return edits.AddFile(s, f.Name, size);
        });
    }

    /// <summary>Saves a copy of a note's file from the vault where you pick.</summary>
    private async Task SaveCopyAsync(Attached f)
    {
        var data = await _vault.ReadFileAsync(f.Name);
        // A file known to the note but not yet synced to this PC cannot be saved and gives a
        // notice instead.
        if (data == null) { await Toast("This file isn't on this PC yet. Wait a moment for sync."); return; }
        // the name the note gave the file, not the stored one: the vault keeps every file by a generated name
        var take = new FileSavePicker
        {
            SuggestedFileName = f.Title,
            SuggestedStartLocation = WP.Downloads,
        };
        var ext = Path.GetExtension(f.Title);
        // The save type follows the title's extension, "PDF file" for ".pdf"; with none it is
        // offered as "File" with ".bin".
        take.FileTypeChoices.Add(ext.Length > 1 ? ext.TrimStart('.').ToUpperInvariant() + " file" : "File",
            new List<string> { ext.Length > 1 ? ext : ".bin" });
        WinRT.Interop.InitializeWithWindow.Initialize(take, WinRT.Interop.WindowNative.GetWindowHandle(_w));
        var dest = await take.PickSaveFileAsync();
        if (dest == null) return;
        await File.WriteAllBytesAsync(dest.Path, data);
        await Toast("Saved " + dest.Name);
    }

    /// <summary>The page's process is gone: a stopped renderer is reloaded, a stopped browser asks you to reopen X2.</summary>
    private void OnProcessFailed(CoreWebView2 sender, CoreWebView2ProcessFailedEventArgs e)
    {
        Log.Write("App page process failed: " + e.ProcessFailedKind + " " + e.Reason);
        if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited
            or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive
            or CoreWebView2ProcessFailedKind.FrameRenderProcessExited)
        {
            // Scripts stop being sent until the reloaded page reports ready again.
            _ready = false;
            _ = ReloadSoonAsync();
            return;
        }
        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            _w.Toast("X2's page stopped. Close X2 and open it again.");
    }

    private bool IsUnlocked(Book b) => _vault.UnlockedBooks.Contains(b.Id);

    /// <summary>A name safe for a file: characters Windows refuses become spaces, no trailing dots, at most 80 characters.</summary>
    internal static string SafeFileName(string s)
    {
        // Control characters through U+001F are refused along with the reserved punctuation.
        var name = Regex.Replace(s, "[\\\\/:*?\"<>|\\u0000-\\u001f]", " ").Trim().TrimEnd('.');
        return name.Length <= 80 ? name : name[..80];
    }
}
