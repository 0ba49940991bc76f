/*
 * Runs two simulated devices against an in-process sync server and checks what ends up on each.
 * InitializeAsync starts the stub server on a free local port and records its address. Each Device
 * pairs a TestVault with an HttpSyncServer client, and SyncAsync builds a fresh SyncEngine over
 * the same store on every run. Both devices share one key and one clock that advances 1000 on
 * every reading, so later edits always carry later times and newer-wins outcomes are repeatable. A
 * vault must be claimed on the server before any device can sync.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Melsanex.X2.Core.Sync;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Melsanex.X2.Core.Tests;

public sealed class SyncTests : IAsyncLifetime
{
    private WebApplication _server = null!;
    private string _url = "";
    /// <summary>
    /// The clock both devices share. Each reading adds 1000, so times never repeat across the two
    /// devices.
    /// </summary>
    private long _now = 1_000_000;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port. The chosen address is read back from the server's
        // features.
        _server = Melsanex.X2.Stubs.SyncServer.Build(["--urls", "http://127.0.0.1:0"]);
        await _server.StartAsync();
        _url = _server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>One device: its own store and edits under the shared backup key, syncing as the program does.</summary>
    private sealed class Device(byte[] key, string id, string url, Func<long> clock) : IDisposable
    {
        public readonly TestVault Vault = new(key, clock);
        public readonly string Id = id;
        /// <summary>
        /// Each device sends its own id and display name to the server.
        /// </summary>
        public readonly HttpSyncServer Server = new(new SyncKeys(key), id, "PC " + id, url);
        /// <summary>
        /// A new engine is built for each run, so anything kept between runs lives in the store or
        /// on the server.
        /// </summary>
        public Task<SyncSummary> SyncAsync() => new SyncEngine(new SyncKeys(key), Server, Vault.Store).RunAsync();
        public void Dispose() => Vault.Dispose();
    }

    private (Device A, Device B) Pair()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        // Both devices get the same key, so each can open the other's sealed records and blobs.
        return (new Device(key, "pc-a", _url, () => _now += 1000), new Device(key, "pc-b", _url, () => _now += 1000));
    }

    private static string Title(Device d, long id) => d.Vault.Store.Get("note", id)!["title"]!.GetValue<string>();

    [Fact]
    public async Task WhatOneDeviceMakesArrivesOnTheOtherAndBack()
    {
        var (a, b) = Pair();
        using var _a = a; using var _b = b;
        // Claiming creates the vault on the server. Without it, a sync fails with no_vault.
        await a.Server.ClaimAsync(default);

        var book = a.Vault.Edits.CreateBook("Trip", "star", 1);
        var picture = a.Vault.Edits.AddPicture(new MemoryStream(Encoding.UTF8.GetBytes("picture of Lisbon")), true);
        var note = a.Vault.Edits.CreateNote(book, "Plan", $"<p>Fly to Lisbon</p><img src=\"{picture}\">");
        var ribbon = a.Vault.Edits.CreateRibbon("Urgent", 5);
        a.Vault.Edits.SetNoteRibbons(note, [ribbon]);
        a.Vault.Edits.SetSetting("profile_name", "Ana");
        var up = await a.SyncAsync();
        // Four records go up, and the picture goes up as one file.
        Assert.Equal((4, 1), (up.Pushed, up.FilesUp));

        var down = await b.SyncAsync();
        Assert.Equal((4, 1), (down.Pulled, down.FilesDown));
        var index = b.Vault.Index();
        Assert.Equal("Trip", index.BookById(book)!.Name);
        Assert.Equal("Urgent", index.RibbonsOf(note).Single().Name);
        Assert.Equal("Ana", b.Vault.Store.Settings()["profile_name"]!.GetValue<string>());
        Assert.Equal("picture of Lisbon", Encoding.UTF8.GetString(b.Vault.Bytes(picture)!));

        // The server holds only sealed bodies and blobs.
        var (items, _, _) = await a.Server.PullAsync(0, default);
        // The blob id comes from the SyncKeys of the vault key and the picture's name.
        var blob = await a.Server.GetBlobAsync(new SyncKeys(a.Vault.Key).BlobId(picture), default);
        foreach (var raw in items.Select(i => i.Body!).Append(((MemoryStream)blob).ToArray()))
        {
            var text = Encoding.UTF8.GetString(raw);
            Assert.DoesNotContain("Lisbon", text);
            Assert.DoesNotContain("Trip", text);
        }

        // An edit and a delete come back the other way.
        b.Vault.Edits.SaveNote(note, "Plan B", "<p>Take the train</p>");
        b.Vault.Edits.DeleteRibbon(ribbon);
        // The two pushes are the note edit and the ribbon delete.
        Assert.Equal(2, (await b.SyncAsync()).Pushed);
        await a.SyncAsync();
        Assert.Equal("Plan B", Title(a, note));
        Assert.Null(a.Vault.Store.Get("ribbon", ribbon));
        // Deleting the ribbon also removes its link to the note on A.
        Assert.Empty(a.Vault.Index().RibbonsOf(note));

        // A run with nothing new sends nothing.
        var idle = await a.SyncAsync();
        Assert.Equal((0, 0, 0), (idle.Pulled, idle.Pushed, idle.FilesUp));
    }

    [Fact]
    public async Task BothEditingOneNoteLeavesAConflictCopy()
    {
        var (a, b) = Pair();
        using var _a = a; using var _b = b;
        await a.Server.ClaimAsync(default);
        var note = a.Vault.Edits.CreateNote(a.Vault.Edits.CreateBook("Work", "star", 1), "Minutes", "<p>v1</p>");
        await a.SyncAsync();
        await b.SyncAsync();

        var picture = a.Vault.Edits.AddPicture(new MemoryStream(Encoding.UTF8.GetBytes("whiteboard")), true);
        a.Vault.Edits.SaveNote(note, "Minutes", $"<p>from A</p><img src=\"{picture}\">");
        b.Vault.Edits.SaveNote(note, "Minutes", "<p>from B</p>");
        // A pushes first. B's SaveNote got the later clock time, so B's version stays as the note
        // when B syncs.
        await a.SyncAsync();
        var sum = await b.SyncAsync();
        Assert.Equal((1, 1), (sum.Conflicts, sum.FilesDown));   // B's newer edit wins; A's becomes the copy, picture and all
        Assert.Equal("whiteboard", Encoding.UTF8.GetString(b.Vault.Bytes(picture)!));
        // A's third run pulls the copy and B's text, so both sides end up the same.
        await a.SyncAsync();

        foreach (var d in new[] { a, b })
        {
            var notes = d.Vault.Store.Records().Where(r => r.Kind == "note").Select(r => r.Data).ToList();
            Assert.Equal(2, notes.Count);
            Assert.Contains(notes, n => n["title"]!.GetValue<string>() == "Minutes (conflict copy)");
            Assert.Equal([$"<p>from A</p><img src=\"{picture}\">", "<p>from B</p>"], notes.Select(n => n["content"]!.GetValue<string>()).Order());
        }
    }

    /// <summary>The server, with the line cut at the first blob download.</summary>
    private sealed class CutAtBlob(ISyncServer server) : ISyncServer
    {
        public Task<long> ClaimAsync(CancellationToken ct) => server.ClaimAsync(ct);
        public Task<(IReadOnlyList<RemoteItem> Items, bool Full, long Cursor)> PullAsync(long since, CancellationToken ct) => server.PullAsync(since, ct);
        public Task<IReadOnlyList<PushResult>> PushAsync(IReadOnlyList<PushItem> items, CancellationToken ct) => server.PushAsync(items, ct);
        public Task<bool> HasBlobAsync(string id, CancellationToken ct) => server.HasBlobAsync(id, ct);
        public Task PutBlobAsync(string id, Stream sealedBlob, CancellationToken ct) => server.PutBlobAsync(id, sealedBlob, ct);
        /// <summary>
        /// Every other call passes through, so a run reaches its blob download before it fails.
        /// </summary>
        public Task<Stream> GetBlobAsync(string id, CancellationToken ct) => throw new HttpRequestException("cut");
    }

    [Fact]
    public async Task ASyncCutPartWayMakesNoConflictCopiesWhenRunAgain()
    {
        var (a, b) = Pair();
        using var _a = a; using var _b = b;
        await a.Server.ClaimAsync(default);
        var picture = a.Vault.Edits.AddPicture(new MemoryStream(Encoding.UTF8.GetBytes("map")), true);
        var note = a.Vault.Edits.CreateNote(a.Vault.Edits.CreateBook("Trip", "star", 1), "Plan", $"<img src=\"{picture}\">");
        await a.SyncAsync();

        // B's first run takes in A's records, then fails while fetching the picture.
        await Assert.ThrowsAsync<HttpRequestException>(() => new SyncEngine(new SyncKeys(b.Vault.Key), new CutAtBlob(b.Server), b.Vault.Store).RunAsync());
        var again = await b.SyncAsync();
        // The rerun finds no conflict with what the cut run already took in, and it fetches the
        // picture that was missed.
        Assert.Equal((0, 1), (again.Conflicts, again.FilesDown));
        Assert.Equal(["Plan"], b.Vault.Store.Records().Where(r => r.Kind == "note").Select(r => r.Data["title"]!.GetValue<string>()));

        // B's newer edit wins, and a cut run has kept A's as the one conflict copy.
        var photo = a.Vault.Edits.AddPicture(new MemoryStream(Encoding.UTF8.GetBytes("photo")), true);
        a.Vault.Edits.SaveNote(note, "Plan", $"<img src=\"{photo}\">");
        await a.SyncAsync();
        b.Vault.Edits.SaveNote(note, "Plan", "<p>from B</p>");
        // B's local edit is still pending when the cut run meets A's pulled edit. The rerun must
        // not add a second copy.
        await Assert.ThrowsAsync<HttpRequestException>(() => new SyncEngine(new SyncKeys(b.Vault.Key), new CutAtBlob(b.Server), b.Vault.Store).RunAsync());
        again = await b.SyncAsync();
        Assert.Equal((0, 1), (again.Conflicts, again.FilesDown));
        Assert.Equal(["Plan", "Plan (conflict copy)"], b.Vault.Store.Records().Where(r => r.Kind == "note").Select(r => r.Data["title"]!.GetValue<string>()).Order());
    }

    [Fact]
    public async Task WritingInABookDeletedElsewhereSurvivesAndComesBack()
    {
        var (a, b) = Pair();
        using var _a = a; using var _b = b;
        await a.Server.ClaimAsync(default);
        var book = a.Vault.Edits.CreateBook("Trip", "star", 1);
        var plan = a.Vault.Edits.CreateNote(book, "Plan", "<p>v1</p>");
        a.Vault.Edits.CreateNote(book, "Untouched", "<p>v1</p>");
        await a.SyncAsync();
        await b.SyncAsync();

        a.Vault.Edits.DeleteBook(book);
        // Emptying the trash makes the deletion final before A syncs.
        a.Vault.Edits.EmptyTrash();
        await a.SyncAsync();
        b.Vault.Edits.SaveNote(plan, "Plan", "<p>v2</p>");
        b.Vault.Edits.CreateNote(book, "New", "<p>written offline</p>");
        var sum = await b.SyncAsync();
        Assert.Equal(3, sum.Pushed);                               // the book, the edited note and the new one
        await a.SyncAsync();

        foreach (var d in new[] { a, b })
        {
            var index = d.Vault.Index();
            Assert.Equal("Trip", index.BookById(book)!.Name);
            // Only notes B touched come back; 'Untouched' stays deleted.
            Assert.Equal(["New", "Plan"], index.NotesIn(book).Select(n => n.Title).Order());
        }
    }

    /// <summary>
    /// The value is beyond Int32 range and arrives as a JSON string.
    /// </summary>
    [Fact]
    public void ANumberMayComeAsAString() =>
        Assert.Equal(1099511627776L, SyncRecord.Number(JsonNode.Parse("\"1099511627776\"")));

    [Fact]
    public async Task AVaultNeverClaimedIsNoVault()
    {
        var (a, _) = Pair();
        using var _a = a;
        a.Vault.Edits.CreateBook("Trip", "star", 1);
        // No ClaimAsync was made for this vault.
        var e = await Assert.ThrowsAsync<SyncException>(a.SyncAsync);
        Assert.Equal(("no_vault", 404), (e.Code, e.Status));
    }

    [Fact]
    public async Task LiveChannelTellsOfTheOtherDevicesPushOnly()
    {
        var (a, b) = Pair();
        using var _a = a; using var _b = b;
        await a.Server.ClaimAsync(default);
        await using var live = new LiveChannel(new SyncKeys(a.Vault.Key), a.Id, "PC A", _url);
        var changed = new List<long>();
        var connected = new TaskCompletionSource();
        // The handlers run off the test thread, so the list is locked.
        live.Changed += seq => { lock (changed) changed.Add(seq); };
        live.Connection += on => { if (on) connected.TrySetResult(); };
        live.Start();
        // Waits until the channel is connected before any push, so no change is missed.
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));

        a.Vault.Edits.CreateBook("Mine", "star", 1);
        await a.SyncAsync();
        b.Vault.Edits.CreateBook("Theirs", "star", 1);
        await b.SyncAsync();
        // Polls for up to about five seconds.
        for (var i = 0; i < 100 && changed.Count == 0; i++) await Task.Delay(50);

        // Only B's push is reported, as 2. A's own earlier push is not reported.
        lock (changed) Assert.Equal([2L], changed);
    }
}
