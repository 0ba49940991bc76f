using Melsanex.X2.Core.Backup;
using Melsanex.X2.Core.Notes;
using Melsanex.X2.Core.Sync;
using Melsanex.X2.Core.Vault;

namespace Melsanex.X2.Windows.Services;

/// <summary>
/// The open vault. Either it came from <see cref="SealedBackup"/> — read-only, a file on disk
/// whose pages stay there — or it lives as a folder (<see cref="FileSyncStore"/>). Both answer
/// the same way; edits are the folder's to take.
///
/// Books read the vault's files through <see cref="ReadFileAsync"/>, and those come out of the
/// open sealed file the same as they do out of a folder.
/// </summary>
public sealed class VaultSession : IDisposable
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    private readonly SealedBackup? _backup;
    private readonly SyncEngine? _engine;
    private VaultEdits? _edits;

    /// <summary>For a backup. The file stays encrypted; pages are read as wanted.</summary>
    private VaultSession(string file, SealedBackup backup, VaultSnapshot snapshot)
    {
        File = file;
        _backup = backup;
        Snapshot = snapshot;
        Index = new VaultIndex(snapshot);
    }

    /// <summary>For a folder. <see cref="Rebuild"/> swaps in a fresh snapshot between syncs.</summary>
    private VaultSession(FileSyncStore store, SyncEngine engine)
    {
        Store = store;
        _engine = engine;
        Snapshot = store.Snapshot();
        Index = new VaultIndex(Snapshot);
    }

    public VaultSnapshot Snapshot { get; private set; }
    public VaultIndex Index { get; private set; }
    public string? File { get; }
    public FileSyncStore? Store { get; }

    public bool IsSynced => _engine is not null;
    /// <summary>
    /// A folder without an engine: edits work but nothing syncs.
    /// </summary>
    public bool IsLocal => Store is not null && _engine is null;
    public DateTimeOffset? LastSync { get; private set; }
    public string? SyncProblem { get; private set; }

    // Chosen per open vault.
    public HashSet<long> UnlockedBooks { get; } = [];
    public bool SecretsOpen { get; set; }

    /// <summary>The sync server, from the setting X2_SYNC_URL.</summary>
    public static string SyncUrl => Environment.GetEnvironmentVariable("X2_SYNC_URL") is { Length: > 0 } url ? url : HttpSyncServer.DefaultUrl;

    /// <summary>
    /// Opens a vault that syncs: it lives as a folder under <see cref="LocalStore"/>, and
    /// <see cref="Edits"/> and <see cref="SyncNowAsync"/> work.
    /// </summary>
    public static VaultSession OpenSynced(byte[] key, string device, string deviceName)
    {
        var keys = new SyncKeys(key);
        var folder = Path.Combine(LocalStore.Root, "vault", keys.Vault);
        var store = new FileSyncStore(folder, key, keys);
        var server = new HttpSyncServer(keys, device, deviceName, SyncUrl);
        return new VaultSession(store, new SyncEngine(keys, server, store));
    }

    /// <summary>
    /// Opens a vault kept here only: it lives as a folder under <see cref="LocalStore"/> and answers
    /// <see cref="Edits"/>, but does not sync.
    /// </summary>
    public static VaultSession OpenLocal(byte[] key)
    {
        var keys = new SyncKeys(key);
        // The "local-" prefix keeps this folder apart from the synced folder of the same key.
        var store = new FileSyncStore(Path.Combine(LocalStore.Root, "vault", "local-" + keys.Vault), key, keys);
        // With no engine, IsSynced is false and SyncNowAsync returns null.
        return new VaultSession(store, null!);
    }

    /// <summary>Syncs now, applies what came down. One sync runs at a time.</summary>
    public async Task<SyncSummary?> SyncNowAsync()
    {
        if (_engine is null || Store is null) return null;

        // A second caller waits for the running sync and then runs its own; it is not skipped.
        await _syncLock.WaitAsync();
        try
        {
            // The engine runs on the thread pool, off the UI thread.
            var summary = await Task.Run(() => _engine.RunAsync());
            // LastSync and SyncProblem change only after a run completes without throwing.
            LastSync = DateTimeOffset.Now;
            SyncProblem = null;

            // A rebuild is needed only when something came down or conflicted. It also runs while
            // the index has no home books, so a vault that starts empty shows what the first sync
            // brought.
            if (summary.Pulled > 0 || summary.Conflicts > 0 || Index.HomeBooks(true).Count == 0)
                Rebuild();

            Log.Write(
                $"Sync: got {summary.Pulled}, sent {summary.Pushed}, " +
                $"conflicts {summary.Conflicts}, files {summary.FilesDown} down / {summary.FilesUp} up");
            return summary;
        }
        catch (Exception ex)
        {
            // Network failures get a readable message; anything else shows its own message. The
            // exception is rethrown so callers still see the failure.
            SyncProblem = ex is HttpRequestException
                ? "Can't reach the sync server. X2 keeps trying."
                : ex.Message;
            Log.Error("Sync", ex);
            throw;
        }
        finally
        {
            _syncLock.Release();
        }
    }

    public void Rebuild()
    {
        if (Store is null) return;

        var old = Snapshot;
        Snapshot = Store.Snapshot();
        Index = new VaultIndex(Snapshot);
        // The old snapshot is disposed only after Snapshot and Index point at the new one, so
        // nothing reached through the properties refers to a disposed snapshot.
        old.Dispose();
    }

    /// <summary>
    /// Opens it and reads the whole backup — off the UI thread. <see cref="NeedsPasswordException"/>
    /// when the file needs a key and none is given, or the given one does not match.
    /// </summary>
    public static Task<VaultSession> OpenAsync(string file, byte[]? key) => Task.Run(() =>
    {
        var backup = SealedBackup.Open(System.IO.File.OpenRead(file));
        try
        {
            if (!backup.IsPlain && key is null)
                throw new NeedsPasswordException(); // checked here; Matches below won't catch it without key

            if (!backup.IsPlain && key is not null && !backup.Matches(key))
                throw new NeedsPasswordException();

            // A plain file is read with an empty key; an encrypted one reaches here only with a
            // key that matched.
            var snapshot = VaultSnapshot.Read(backup.OpenBody(key ?? []));
            return new VaultSession(file, backup, snapshot);
        }
        catch
        {
            // The session has not been built, so nothing else would dispose the open backup. On
            // success the session owns it and disposes it in Dispose.
            backup.Dispose();
            throw;
        }
    });

    /// <summary>Turns the secret into the file's key, off the UI thread. Null for a plain file.</summary>
    public static Task<byte[]?> UnlockAsync(string file, string secret) => Task.Run(() =>
    {
        using var backup = SealedBackup.Open(System.IO.File.OpenRead(file));
        return backup.IsPlain ? null : backup.Unlock(secret);
    });

    /// <summary>Whether this key opens the file.</summary>
    public static bool KeyOpens(string file, byte[] key)
    {
        using var backup = SealedBackup.Open(System.IO.File.OpenRead(file));
        // A plain file counts as opened whatever key is passed.
        return backup.IsPlain || key is not null && backup.Matches(key);
    }

    /// <summary>
    /// Created once, on first use, and null for a backup, which cannot be edited.
    /// </summary>
    public VaultEdits? Edits => Store is null ? null : _edits ??= new VaultEdits(Store);

    public bool CanEdit => Store is not null;

    /// <summary>
    /// One of the vault's files' bytes. From the folder when we have it, else out of the
    /// snapshot's media.
    /// </summary>
    public async Task<byte[]?> ReadFileAsync(string name)
    {
        // The name is checked before either the folder or the media is touched.
        if (!VaultSnapshot.IsSafeName(name)) return null;

        var store = Store;
        // The folder takes precedence; the snapshot's media is the fallback when the folder lacks
        // the file or there is no folder.
        if (store is not null && store.HasFile(name))
            return await Task.Run(() =>
            {
                using var stream = store.OpenFile(name);
                if (stream is null) return null;

                using var copy = new MemoryStream();
                stream.CopyTo(copy);
                return copy.ToArray();
            });

        return await ReadMediaAsync(name);
    }

    /// <summary>The vault's media files, read out as they are.</summary>
    public async Task<byte[]?> ReadMediaAsync(string name)
    {
        await _lock.WaitAsync();
        try
        {
            // The snapshot is captured while the lock is held, so the background read uses that
            // one even if Snapshot is reassigned meanwhile.
            var snap = Snapshot;
            return await Task.Run(() =>
            {
                using var stream = snap.OpenMedia(name);
                if (stream is null) return null;

                using var copy = new MemoryStream();
                stream.CopyTo(copy);
                return copy.ToArray();
            });
        }
        finally
        {
            _lock.Release();
        }
    }

    public void Dispose()
    {
        // A failed flush is swallowed so the snapshot and the backup are still disposed.
        try { Store?.Flush(); } catch { /* the next save tries again */ }
        Snapshot.Dispose();
        _backup?.Dispose();
    }
}
