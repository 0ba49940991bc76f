/*
 * Hosts the single app window: it shows one page at a time and owns the open vault, the Google
 * Drive connection and the saved local state. Pages are passed in as factories, and Navigate,
 * Replace, Show and Back all go through Leave, which first awaits any pending BeforeLeave save and
 * then swaps the new page in. The library/search/reader page lives in its own layer and stays
 * alive between visits, while other pages are built fresh into the host control. Opening a backup,
 * a shared file or a synced copy either makes it the active vault or imports it into an editable
 * or local vault, depending on IsOwner and the vault already open. Synced vaults are kept current
 * by a 60-second timer, a live channel and a short push delay, and all three feed
 * SyncQuietlyAsync.
 */
using Melsanex.X2.Core.Backup;
using Melsanex.X2.Core.Sync;
using Melsanex.X2.Windows.Look;
using Melsanex.X2.Windows.Pages;
using Melsanex.X2.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.System;

namespace Melsanex.X2.Windows;

/// <summary>The one window the user sees. Everything inside it is a page that replaces the last.</summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Holds three layers in one cell: the page host, the app layer and the toast. Later children
    /// draw above earlier ones, so the toast sits on top.
    /// </summary>
    private readonly Grid _root;
    private readonly Grid _appLayer;
    /// <summary>
    /// The kept-alive library/search/reader page. It is null until GoHome builds it and again after
    /// DropApp.
    /// </summary>
    private AppPage? _app;
    private readonly ContentControl _host;
    private readonly Border _toast;
    private readonly TextBlock _toastText;
    /// <summary>
    /// Stores page factories rather than elements, so going back builds the earlier page again
    /// instead of reusing an old element. _current is the factory for the page on screen, and
    /// ApplyTheme and Refresh call it again to rebuild that page.
    /// </summary>
    private readonly Stack<Func<FrameworkElement>> _back = new();
    private Func<FrameworkElement>? _current;
    private DispatcherTimer? _toastTimer;
    /// <summary>
    /// Time of the first deactivation. The ??= in OnActivated keeps the earliest time across
    /// repeated deactivations.
    /// </summary>
    private DateTimeOffset? _awaySince;
    /// <summary>
    /// LockMinutes clamped to 1..60. For example, 0 gives one minute and 90 gives an hour.
    /// </summary>
    private TimeSpan AutoLock => TimeSpan.FromMinutes(Math.Clamp(State.LockMinutes, 1, 60));
    private DispatcherTimer? _syncTimer;
    /// <summary>
    /// Makes the "no_vault" hint in TrySyncedAsync show at most once per window.
    /// </summary>
    private bool _toldAboutSync;

    public LocalStore.State State { get; private set; }
    public VaultSession? Vault { get; private set; }
    public GoogleDrive? Drive { get; private set; }
    /// <summary>The owner's Google account, from the setting X2_OWNER_EMAIL.</summary>
    public static string OwnerEmail => Environment.GetEnvironmentVariable("X2_OWNER_EMAIL") is { Length: > 0 } email ? email : "owner@mail.example";

    public bool IsOwner
    {
        get
        {
            // Prefers the signed-in Drive account's email and falls back to the saved one. When
            // both are null the comparison is false, so signing out of Drive makes IsOwner false.
            var e = Drive?.Email ?? State.Email;
            return string.Equals(e?.Trim(), OwnerEmail, StringComparison.OrdinalIgnoreCase);
        }
    }

    private void AddKey(VirtualKey key, VirtualKeyModifiers mods, Action act)
    {
        // Registered on the root grid so the shortcut works wherever focus is. Marking it handled
        // stops the key from being processed further.
        var k = new KeyboardAccelerator { Key = key, Modifiers = mods };
        k.Invoked += (_, e) => { e.Handled = true; act(); };
        _root.KeyboardAccelerators.Add(k);
    }

    /// <summary>
    /// Read once in the constructor and not updated afterwards.
    /// </summary>
    public bool WindowsDark { get; }

    public MainWindow()
    {
        // An empty state until Start replaces it with the saved one.
        State = new LocalStore.State();
        _host = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        _appLayer = new Grid { Visibility = Visibility.Collapsed };
        _toastText = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 };
        _toast = new Border
        {
            Child = _toastText, Background = Theme.Brush(Theme.FromArgb(0xEE1E1530)), CornerRadius = new CornerRadius(18),
            Padding = new Thickness(18, 10, 18, 10), Margin = new Thickness(0, 0, 0, 28), Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false,
        };
        // The order of the children matters: the toast is added last so it draws over both page
        // layers.
        _root = new Grid { Children = { _host, _appLayer, _toast } };
        Content = _root;
        // Windows' own app mode: a dark background there means dark mode.
        WindowsDark = new global::Windows.UI.ViewManagement.UISettings()
            .GetColorValue(global::Windows.UI.ViewManagement.UIColorType.Background).R < 128;
        Title = "X2 Notes";
        _root.PointerPressed += OnPointer;
        Activated += OnActivated;
        Closed += OnClosed;
        AppWindow.Closing += OnClosing;
        AddKey(VirtualKey.Escape, VirtualKeyModifiers.None, Back);
        AddKey(VirtualKey.F, VirtualKeyModifiers.Control, OnSearch);
    }

    public void ApplyTheme()
    {
        // Maps the saved theme name to a look. "system" follows WindowsDark, and any other name,
        // including null, falls to "light".
        Theme.Look = State.Theme switch { "dark" or "paper" or "dusk" or "black" => State.Theme, "system" => WindowsDark ? "dark" : "light", _ => "light" };
        Theme.Dark = Theme.Look is "dark" or "dusk" or "black";
        Theme.Apply(_root);
        _toastText.Foreground = Theme.Brush(Colors.White);
        TitleBarColours();
        // An existing app page repaints itself in place, so it keeps its position. Otherwise the
        // current page is rebuilt from its factory so it picks up the new brushes.
        if (_app != null) { _app.SetBackground(); _app.Refresh(); return; }
        if (_current != null) Swap(_current());
    }

    private void TitleBarColours()
    {
        // Title bar colouring is wrapped so that a failure is only logged and the bar keeps its
        // current colours.
        try
        {
            var tb = AppWindow.TitleBar;
            var c = Theme.Look switch { "dark" => Theme.FromArgb(0xFF15171C), "paper" => Theme.FromArgb(0xFFEFE8DA), "dusk" => Theme.FromArgb(0xFF191715), "black" => Theme.FromArgb(0xFF000000), _ => Theme.FromArgb(0xFFEEE7FD) };
            tb.BackgroundColor = c; tb.InactiveBackgroundColor = c; tb.ForegroundColor = Theme.Ink; tb.InactiveForegroundColor = Theme.Muted;
            tb.ButtonBackgroundColor = c; tb.ButtonInactiveBackgroundColor = c; tb.ButtonForegroundColor = Theme.Ink; tb.ButtonInactiveForegroundColor = Theme.Muted;
            tb.ButtonHoverBackgroundColor = Theme.Raised; tb.ButtonHoverForegroundColor = Theme.Ink;
            tb.ButtonPressedBackgroundColor = Theme.Line; tb.ButtonPressedForegroundColor = Theme.Ink;
        }
        catch (Exception e) { Log.Error("Title bar colours", e); }
    }

    /// <summary>Where the window is, so it comes back where it was after a switch and after an update.</summary>
    private void KeepWindowPlace()
    {
        try
        {
            // A minimized window is not recorded, so its off-screen position is never saved.
            var max = AppWindow.Presenter is OverlappedPresenter m && m.State == OverlappedPresenterState.Maximized;
            if (!max && AppWindow.Presenter is OverlappedPresenter m2 && m2.State == OverlappedPresenterState.Minimized) return;
            var p = AppWindow.Position;
            var s = AppWindow.Size;
            // While maximized, the previously saved normal rectangle is kept and only the flag is
            // set. For example, [100,80,1200,800,0] becomes [100,80,1200,800,1], so restoring
            // brings back the normal size underneath the maximized state.
            State.Window = max && State.Window is { Length: 5 } ? new[] { State.Window[0], State.Window[1], State.Window[2], State.Window[3], 1 }
                : new[] { p.X, p.Y, s.Width, s.Height, max ? 1 : 0 };
            LocalStore.Save(State);
        }
        catch { }
    }

    private void RestoreWindowPlace()
    {
        var w = State.Window;
        // Needs all five values and at least a 400×300 size. Anything smaller or missing leaves
        // the default placement.
        if (w is not { Length: 5 } || w[2] < 400 || w[3] < 300) return;
        try
        {
            var where = new global::Windows.Graphics.RectInt32(w[0], w[1], w[2], w[3]);
            // With DisplayAreaFallback.None the lookup gives null when the rectangle is on no
            // current display, so a place on a display that is no longer attached is ignored.
            if (DisplayArea.GetFromRect(where, DisplayAreaFallback.None) is null) return;
            AppWindow.MoveAndResize(where);
            // The window is moved first and maximized after, so un-maximizing returns to the saved
            // rectangle.
            if (w[4] == 1 && AppWindow.Presenter is OverlappedPresenter d) d.Maximize();
        }
        catch { }
    }

    public void Start()
    {
        // Loads the saved state, then applies the theme and window place, and rebuilds the Drive
        // connection from a saved refresh token.
        State = LocalStore.Load();
        ApplyTheme();
        RestoreWindowPlace();
        if (State.RefreshToken is not null) Drive = new GoogleDrive(State.RefreshToken, State.Email);
        // A local key, or a backup file that is still on disk, means something must be unlocked.
        // With neither, a new local vault is made.
        if (State.LocalKey is not null || (State.BackupFile is not null && File.Exists(State.BackupFile)))
            Show(() => LockPage.Build(this));
        else StartFresh();
    }

    /// <summary>List the backups already on the owner's Google Drive and let them pick one.</summary>
    public async Task OfferOwnerBackupsAsync()
    {
        // Does nothing without a Drive connection. When the list is empty, the current vault stays
        // open and only a toast is shown.
        if (Drive is null) return;
        try
        {
            Toast("Looking for your X2 backups…");
            var items = await Drive.ListBackupsAsync();
            if (items.Count == 0)
            {
                Toast($"No X2 backups on {Drive.Email ?? "this Google account"} yet. Back up to Google Drive from X2 on your phone, then sign in again.");
                return;
            }
            // Cleared before Show so that Show's Leave does not run the dropped page's save
            // against the vault disposed just below.
            BeforeLeave = null;
            DropApp();
            _syncTimer?.Stop(); StopLive(); Vault?.Dispose(); Vault = null;
            // The local key is cleared and saved, so the local vault is no longer what Start
            // offers to unlock.
            State.LocalKey = null;
            LocalStore.Save(State);
            Show(() => ChooseBackupPage.Build(this, items));
        }
        catch (Exception e) { Log.Error("Owner backups", e); Toast(e.Message); }
    }

    /// <summary>Finish what the page is still saving before leaving it.</summary>
    public Func<Task>? BeforeLeave { get; set; }

    private async void Leave(Action then)
    {
        // BeforeLeave is taken and cleared before awaiting, so a second Leave during the wait does
        // not run the same save again. A failed save is logged and navigation still goes ahead.
        var before = BeforeLeave;
        BeforeLeave = null;
        if (before is not null)
        {
            try { await before(); } catch (Exception e) { Log.Error("Leaving a page", e); }
            Busy = false;
        }
        // Because the method is async void, callers return before then runs whenever a save is
        // pending.
        then();
    }

    /// <summary>Put the update in now.</summary>
    public void UpdateAndRestart()
    {
        // Only proceeds when Updater has a version ready. The window place is saved first so it
        // comes back after the restart.
        if (Updater.ReadyVersion is null) { Toast("No update is waiting."); return; }
        Leave(() =>
        {
            KeepWindowPlace();
            StopLive();
            try { Vault?.Dispose(); } catch (Exception e) { Log.Error("Closing the vault for an update", e); }
            Vault = null;
            // If RestartNow returns false, the window is closed instead.
            if (!Updater.RestartNow()) Close();
        });
    }

    public void Navigate(Func<FrameworkElement> page)
    {
        // Pushes the current page's factory so Back can rebuild it.
        Leave(() => { if (_current != null) _back.Push(_current); _current = page; Swap(page()); });
    }
    public void Replace(Func<FrameworkElement> page)
    {
        // Swaps the page without touching the back stack.
        Leave(() => { _current = page; Swap(page()); });
    }
    public void Show(Func<FrameworkElement> page)
    {
        // Clears the back stack, so Back does nothing until Navigate is used again.
        Leave(() => { _back.Clear(); _current = page; Swap(page()); });
    }
    public void Back()
    {
        // Does nothing when the stack is empty.
        Leave(() => { if (_back.Count > 0) { _current = _back.Pop(); Swap(_current()); } });
    }
    public bool CanGoBack => _back.Count > 0;

    /// <summary>Library, search and reader live together, so moving between them never loses your place.</summary>
    public void GoHome()
    {
        if (Vault == null) return;
        // The app page is rebuilt when there is none or when it was built for a vault that has
        // since been replaced. DropApp closes the old one first.
        if (_app is null || _app.Vault != Vault)
        {
            DropApp();
            _app = new AppPage(this);
            _appLayer.Children.Add(_app.Element);
        }
        // A local copy, so the factory keeps returning this page even if _app changes later.
        var app = _app;
        // Show goes through Leave and may wait for a save, so Home can run before the page is on
        // screen.
        Show(() => app.Element);
        app.Home();
    }

    private void DropApp()
    {
        if (_app == null) return;
        // The page is closed before its element is removed and the layer hidden.
        _app.Close();
        _appLayer.Children.Clear();
        _appLayer.Visibility = Visibility.Collapsed;
        _app = null;
    }

    /// <summary>
    /// For the app page the factory returns the same element, so Swap only shows its layer again.
    /// </summary>
    public void Refresh() { if (_current != null) Swap(_current()); }

    private void Swap(FrameworkElement page)
    {
        // The app page is never placed in the host. Its layer is shown instead, and BeforeLeave is
        // set to its flush so leaving it waits for its saves.
        if (_app != null && page == _app.Element)
        {
            _host.Content = null;
            _host.Visibility = Visibility.Collapsed;
            _appLayer.Visibility = Visibility.Visible;
            BeforeLeave = _app.FlushAsync;
            return;
        }
        _appLayer.Visibility = Visibility.Collapsed;
        _host.Visibility = Visibility.Visible;
        // Other pages enter with a theme transition that rises from 18 units below.
        page.Transitions = new Microsoft.UI.Xaml.Media.Animation.TransitionCollection
            { new Microsoft.UI.Xaml.Media.Animation.EntranceThemeTransition { FromVerticalOffset = 18 } };
        _host.Content = page;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ShowWindow(IntPtr hWnd, int cmd);

    public void BringToFront()
    {
        // Queued on the window's dispatcher so callers that are not on the UI thread can use it.
        // Any failure is swallowed.
        DispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                var h = WinRT.Interop.WindowNative.GetWindowHandle(this);
                ShowWindow(h, 9); // SW_RESTORE
                // Turning always-on-top on and then off lifts the window above others without
                // leaving it pinned.
                if (AppWindow.Presenter is OverlappedPresenter p) { p.IsAlwaysOnTop = true; p.IsAlwaysOnTop = false; }
                SetForegroundWindow(h);
                Activate();
            }
            catch { }
        });
    }

    public void Toast(string message)
    {
        // While the app layer is showing, the app page shows the message itself, since this toast
        // would sit behind it.
        if (_app != null && _appLayer.Visibility == Visibility.Visible)
        {
            _app.ShowToast(message);
            return;
        }
        _toastText.Text = message;
        _toast.Visibility = Visibility.Visible;
        // The earlier timer is stopped so it cannot hide a newer message early.
        _toastTimer?.Stop();
        // Duration is message length / 12 seconds, clamped to 2.2..6. For example, 24 characters
        // gives 2, raised to 2.2 s; 60 gives 5 s; 120 gives 10, capped at 6 s.
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Clamp(message.Length / 12.0, 2.2, 6)) };
        _toastTimer.Tick += (_, _) => { _toast.Visibility = Visibility.Collapsed; _toastTimer?.Stop(); };
        _toastTimer.Start();
    }

    public void SignOutOfDrive()
    {
        // The saved token and email are cleared too, so Start does not reconnect.
        Drive = null;
        State.RefreshToken = null;
        State.Email = null;
        LocalStore.Save(State);
    }
    public void RefreshApp() => _app?.Refresh();

    public void SetDrive(GoogleDrive d)
    {
        Drive = d;
        State.RefreshToken = d.RefreshToken;
        State.Email = d.Email;
        LocalStore.Save(State);
    }

    public async Task OpenVaultAsync(string file, byte[]? key, string? driveId, DateTimeOffset? time)
    {
        // A non-owner, or anyone who already has the local vault open, gets the backup's contents
        // imported instead of replacing the vault.
        if (!IsOwner || Vault is { IsLocal: true })
        {
            using (var trial = await VaultSession.OpenAsync(file, key))
                await AddToLocalAsync(trial.Snapshot);
            // Only a copy inside the app's own Backups folder is deleted. A file elsewhere is left
            // where it is.
            if (Path.GetDirectoryName(Path.GetFullPath(file)) == Path.GetFullPath(LocalStore.Backups))
                try { File.Delete(file); } catch { }
            return;
        }
        var session = await VaultSession.OpenAsync(file, key);
        Log.Write($"Opened a backup: {session.Snapshot.Books.Count} books, {session.Snapshot.Notes.Count} notes");
        Vault?.Dispose();
        Vault = session;
        State.BackupFile = file;
        // The key is saved as base64, or null for a plain backup.
        State.BackupKey = key is null ? null : Convert.ToBase64String(key);
        State.DriveFileId = driveId;
        // A missing time falls back to the snapshot's CreatedAt in Unix milliseconds. A CreatedAt
        // of 0 leaves the time null.
        State.BackupTime = time ?? (session.Snapshot.CreatedAt > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(session.Snapshot.CreatedAt) : null);
        LocalStore.Save(State);
        LocalStore.TidyBackups(file);
        // If a synced copy opens with the same key, it replaces the vault set just above and goes
        // home itself.
        if (!await TrySyncedAsync(key)) GoHome();
    }

    public async Task UnlockRememberedAsync()
    {
        // Tries in order: the local vault key, then the synced copy, then the remembered backup
        // file.
        var local = State.LocalVaultKey;
        if (local != null) { Vault?.Dispose(); Vault = VaultSession.OpenLocal(local); GoHome(); return; }
        if (await TrySyncedAsync(State.Key)) return;
        var restored = await VaultSession.OpenAsync(State.BackupFile!, State.Key);
        if (!IsOwner)
        {
            // A non-owner's backup is imported quietly into the local vault, and the restored
            // session is disposed afterwards.
            using (restored) await AddToLocalAsync(restored.Snapshot, quiet: true);
            return;
        }
        Vault?.Dispose();
        Vault = restored;
        GoHome();
        // Looks for a newer backup on Drive in the background, without messages.
        _ = CheckForNewerAsync(quiet: true);
    }

    public void StartFresh()
    {
        EnsureLocal();
        GoHome();
    }

    /// <summary>A vault just for this PC – made when we don't have anyone else's yet.</summary>
    private VaultSession EnsureLocal()
    {
        // An open local vault is reused as it is.
        if (Vault is { IsLocal: true } kept) return kept;
        if (State.LocalKey is null)
        {
            // A new 32-byte random key. The backup references are cleared so the local vault
            // becomes what is remembered.
            State.LocalKey = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            State.BackupFile = State.BackupKey = State.DriveFileId = null;
            State.BackupTime = null;
            LocalStore.Save(State);
        }
        // Stops live updates and the sync timer and disposes whatever vault was open before
        // opening the local one.
        StopLive();
        _syncTimer?.Stop();
        Vault?.Dispose();
        Vault = VaultSession.OpenLocal(State.LocalVaultKey);
        return Vault;
    }

    public async Task AddToLocalAsync(VaultSnapshot from, bool quiet = false, long? into = null)
    {
        // Picks the target: an editable open vault is used. An owner whose open vault cannot be
        // edited gets null. Any other case uses the local vault, which is made if needed.
        var on = Vault is not null && Vault.CanEdit ? Vault
            : IsOwner && Vault is not null ? null : EnsureLocal();
        if (on is null) { Toast("Turn on Sync with your PC in X2 on your phone first, then open it again."); return; }
        // A target book is used only when the app page shows this same vault. An unknown id gives
        // null, so the import goes to the top level.
        var book = into is long id && _app?.Vault == on ? on.Index.BookById(id) : null;
        // The import runs off the UI thread, and Rebuild afterwards refreshes the vault's index.
        var added = await Task.Run(() => VaultImport.Import(on.Store, on.Edits, from, null, book?.Id));
        on.Rebuild();
        // A shared item is named, with "it" used when its name is empty. A whole backup reports
        // its book and note counts.
        var message = from.Share is { } info
            ? $"Added “{(info.Name.Length > 0 ? info.Name : "it")}”" + (book is not null ? $" to {book.Name}" : info.Kind == "note" ? " to your notes" : " to your books")
            : $"Added {added.Books} books and {added.Notes} notes" + (book is not null ? $" to {book.Name}" : "");
        Log.Write($"Import: {added.Books} books, {added.Notes} notes" + (book is not null ? " into a book" : ""));
        if (book is not null && _app != null) _app.Refresh();
        else if (_app != null && _app.Vault == on) { GoHome(); _app.Refresh(); }
        else GoHome();
        // A synced vault sends the import after PushSoon's short delay.
        if (on.IsSynced) PushSoon();
        if (!quiet) Toast(message);
    }

    public async Task OpenFileAsync(string path, long? into = null)
    {
        string? copy = null;
        try
        {
            Directory.CreateDirectory(LocalStore.Backups);
            // The working copy goes in the Backups folder, named "open-" plus a yyyyMMddHHmmss
            // timestamp plus the original extension.
            copy = Path.Combine(LocalStore.Backups, "open-" + DateTime.Now.ToString("yyyyMMddHHmmss") + Path.GetExtension(path));
            File.Copy(path, copy, true);   // work on our own copy and keep the original untouched
            bool plain;
            // Only checks whether the backup is plain, then closes the stream before the file is
            // opened again.
            using (var fs = File.OpenRead(copy)) using (var peek = SealedBackup.Open(fs)) { plain = peek.IsPlain; }
            // A sealed file goes to the unlock page, which keeps the copy.
            if (!plain) { Navigate(() => UnlockPage.Build(this, copy, null, null, false)); return; }
            using (var session = await VaultSession.OpenAsync(copy, null))
            {
                // A whole backup, not a share, is opened as the vault for an owner who has no
                // editable vault. Everything else is imported.
                if (session.Snapshot.Share is null && IsOwner && Vault is not { CanEdit: true })
                {
                    await OpenVaultAsync(copy, null, null, null);
                    return;
                }
                await AddToLocalAsync(session.Snapshot, into: into);
            }
            // Reached only after an import. On the OpenVaultAsync path that method decides what
            // happens to the file, and on an error the copy stays.
            try { File.Delete(copy); } catch { }
        }
        catch (BackupException e) { Toast(e.Message); }
        catch (Exception e)
        {
            Log.Error("Opening a file", e);
            Toast("Couldn't open that file: " + e.Message);
        }
    }

    private string DeviceId()
    {
        // Made once, then saved: "pc-" followed by the first 16 hex digits of a new GUID.
        if (State.DeviceId is null) { State.DeviceId = "pc-" + Guid.NewGuid().ToString("N")[..16]; LocalStore.Save(State); }
        return State.DeviceId;
    }

    private async Task<bool> TrySyncedAsync(byte[]? key)
    {
        // Returning false makes callers fall back to the backup itself.
        if (key is null) return false;
        // A non-owner only uses a synced copy whose folder, named by SyncKeys.Vault, already
        // exists under Root/vault.
        if (!IsOwner && !Directory.Exists(Path.Combine(LocalStore.Root, "vault", new SyncKeys(key).Vault))) return false;
        VaultSession? session;
        try { session = VaultSession.OpenSynced(key, DeviceId(), Environment.MachineName); }
        catch (Exception e) { Log.Error("Opening the synced copy", e); return false; }
        // An empty store gets a first sync before it is used. If it is still empty after that, the
        // method returns false.
        if (session.Store.IsEmpty)
        {
            try { await session.SyncNowAsync(); }
            catch (SyncException e) when (e.Code == "no_vault")
            {
                session.Dispose();
                if (!_toldAboutSync) { _toldAboutSync = true; Toast("Showing your backup. For live changes, turn on Settings > Backup and restore > Sync with your PC in X2 on your phone."); }
                return false;
            }
            catch (Exception e) { Log.Error("First sync on start", e); session.Dispose(); return false; }
            if (session.Store.IsEmpty) { session.Dispose(); return false; }
        }
        Vault?.Dispose();
        Vault = session;
        // On success the vault is replaced, the home page is shown, and the timer, the live
        // channel and an immediate quiet sync all start.
        GoHome();
        StartSyncTimer();
        StartLive(key);
        _ = SyncQuietlyAsync();
        return true;
    }

    private LiveChannel? _live;

    private void StartLive(byte[] key)
    {
        // The previous channel is stopped first so only one is open at a time.
        StopLive();
        _live = new LiveChannel(new SyncKeys(key), DeviceId(), Environment.MachineName, VaultSession.SyncUrl);
        // Both a change and a reconnect queue a quiet sync on the window's dispatcher.
        _live.Changed += seq => DispatcherQueue.TryEnqueue(() => { _ = SyncQuietlyAsync(); });
        _live.Connection += on =>
        {
            Log.Write("Live line " + (on ? "connected" : "dropped"));
            if (on) DispatcherQueue.TryEnqueue(() => { _ = SyncQuietlyAsync(); });
        };
        _live.Start();
    }

    private void StopLive()
    {
        // The field is cleared before disposal, so LiveConnected reports false straight away.
        var c = _live; _live = null;
        c?.DisposeAsync().AsTask();
    }
    public bool LiveConnected => _live?.IsConnected ?? false;

    private void StartSyncTimer()
    {
        _syncTimer?.Stop();
        // A pass every 60 seconds catches changes the live channel missed.
        _syncTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _syncTimer.Tick += async (_, _) => await SyncQuietlyAsync();
        _syncTimer.Start();
    }

    /// <summary>
    /// Stop passes from overlapping. A call during a pass sets _syncAgain, which earns one more
    /// pass.
    /// </summary>
    bool _syncing, _syncAgain;

    /// <summary>Once, not once per edit. Waiting for a change that lands back on that very second
    /// ended the pass before the next change came, and the last one stayed on this PC.</summary>
    public async Task SyncQuietlyAsync()
    {
        // The vault is captured so a pass keeps using the same session. The loop stops once Vault
        // is replaced.
        var v = Vault;
        if (v is not { IsSynced: true }) return;
        if (_syncing) { _syncAgain = true; return; }
        _syncing = true;
        try
        {
            do
            {
                _syncAgain = false;
                var s = await v.SyncNowAsync();
                // Synced is raised whenever something was pulled. The page is rebuilt only when
                // Busy is false. For example, three calls during one pass give a single extra
                // pass.
                if (s is not null && s.Pulled > 0 && v == Vault) { if (!Busy) Refresh(); Synced?.Invoke(); }
            }
            while (_syncAgain && v == Vault);
        }
        catch { }
        finally { _syncing = false; }
    }

    /// <summary>Set from outside to defer replacing the page under the cursor.</summary>
    public bool Busy { get; set; }

    public event Action? Synced;

    DispatcherTimer? _pushTimer;

    public void PushSoon()
    {
        // Created once and reused.
        if (_pushTimer is null)
        {
            _pushTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _pushTimer.Tick += async (_, _) => { _pushTimer.Stop(); await SyncQuietlyAsync(); };
        }
        // Restarting the timer on each call means ten edits within 400 ms lead to a single sync
        // 400 ms after the last one.
        _pushTimer.Stop();
        _pushTimer.Start();
    }

    public async Task SyncOrCheckAsync()
    {
        var v = Vault;
        // A vault that is not synced falls back to a Drive backup check, with messages shown.
        if (v is not { IsSynced: true }) { await CheckForNewerAsync(false); return; }
        try
        {
            var sum = await v.SyncNowAsync();
            if (sum is null) return;
            // For example, Pulled 3, Pushed 1 and Conflicts 0 gives "Got 3, sent 1." A null
            // summary shows no message.
            Toast(sum.Pulled + sum.Pushed == 0 ? "Already in step with your phone."
                  : $"Got {sum.Pulled}, sent {sum.Pushed}" + (sum.Conflicts > 0 ? $" ({sum.Conflicts} kept as copies)" : "") + ".");
            if (sum.Pulled > 0) { if (!Busy) Refresh(); Synced?.Invoke(); }
        }
        catch (Exception e) { Toast(v.SyncProblem ?? e.Message); }
    }

    public void Lock()
    {
        // With a save pending, Lock runs again through Leave after the save, when BeforeLeave is
        // already null.
        if (BeforeLeave is not null) { Leave(Lock); return; }
        // Routing through Leave so a save in flight finishes before the vault closes under it.
        DropApp();
        _syncTimer?.Stop();
        StopLive(); Vault?.Dispose(); Vault = null;
        Show(() => LockPage.Build(this));
    }

    public void ForgetThisPc()
    {
        // Does not wait for a pending save before clearing everything.
        BeforeLeave = null;
        DropApp();
        _syncTimer?.Stop();
        StopLive(); Vault?.Dispose(); Vault = null;
        Drive = null;
        LocalStore.Forget();
        State = new LocalStore.State();
        StartFresh();   // the backups and what they're protected by are gone, so start again with a fresh key
    }

    public async Task CheckForNewerAsync(bool quiet)
    {
        // Needs both a Drive connection and an open vault. quiet suppresses every message except
        // the progress and success toasts.
        if (Drive is null || Vault is null) { if (!quiet) Toast(Drive is null ? "Sign in to Google in Settings to get newer backups." : "Unlock X2 first."); return; }
        try
        {
            var items = await Drive.ListBackupsAsync();
            // The first listed item is taken as the newest. When it matches the remembered id,
            // nothing is downloaded.
            var newest = items.FirstOrDefault();
            if (newest is null || newest.Id == State.DriveFileId)
            {
                if (!quiet) Toast("You already have the newest backup.");
                return;
            }
            Toast("Getting the newest backup from Drive…");
            var file = await Drive.DownloadAsync(newest);
            // If the saved key does not open the download, the unlock page asks for one.
            if (!VaultSession.KeyOpens(file, State.Key))
            {
                Navigate(() => UnlockPage.Build(this, file, newest.Id, newest.Modified, true));
                return;
            }
            // Captured before the vault changes. The home page is shown again only if some page
            // was on screen.
            var keepPage = _current;
            var session = await VaultSession.OpenAsync(file, State.Key);
            Vault?.Dispose();
            Vault = session;
            State.BackupFile = file;
            State.DriveFileId = newest.Id;
            State.BackupTime = newest.Modified;
            LocalStore.Save(State);
            LocalStore.TidyBackups(file);
            // The time is shown as day, short month and 12-hour time.
            Toast($"Updated to the backup from {newest.Modified.ToLocalTime():d MMM, h:mm tt}.");
            if (keepPage is not null) GoHome();
        }
        catch (Exception e) when (e is GoogleDrive.DriveException or System.Net.Http.HttpRequestException
            or BackupException or IOException)
        {
            Log.Error("Newer backup check", e);
            if (!quiet) Toast(e.Message);
        }
        catch (TaskCanceledException)
        {
            if (!quiet) Toast("Google Drive took too long to answer.");
        }
    }

    private void OnPointer(object sender, PointerRoutedEventArgs e)
    {
        // The mouse's back button (XButton1) acts like Escape.
        if (e.GetCurrentPoint(_root).Properties.IsXButton1Pressed) { e.Handled = true; Back(); }
    }
    private void OnSearch()
    {
        // Ctrl+F goes home and focuses search, and only when a vault is open.
        if (Vault is not null) { GoHome(); _app?.FocusSearch(); }
    }
    private void OnActivated(object sender, WindowActivatedEventArgs e)
    {
        if (e.WindowActivationState == WindowActivationState.Deactivated) _awaySince ??= DateTimeOffset.Now;
        else
        {
            // On return, locks when the time away is longer than AutoLock, a vault is open and
            // UseHello is set. For example, LockMinutes 5 and 6 minutes away locks.
            if (_awaySince is { } gone && DateTimeOffset.Now - gone > AutoLock && Vault != null && State.UseHello) Lock();
            _awaySince = null;
        }
    }

    private void OnClosed(object sender, WindowEventArgs e)
    {
        // Stops the live channel and disposes the vault when the window is gone.
        StopLive();
        Vault?.Dispose();
    }

    // Finish before going – a closing button has to be able to wait for the page too.
    private void OnClosing(AppWindow a, AppWindowClosingEventArgs e)
    {
        // The window place is saved on every close attempt. With a save pending, closing is
        // cancelled and Close runs after Leave. By then BeforeLeave is null, so that second close
        // goes through.
        KeepWindowPlace();
        if (BeforeLeave is null) return;
        e.Cancel = true;
        Leave(() => Close());
    }
}
