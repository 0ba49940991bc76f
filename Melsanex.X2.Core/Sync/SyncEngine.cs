namespace Melsanex.X2.Core.Sync;

/// The X2 vault sync:
/// pull (idempotent apply by record id, last-writer-wins, delete markers,
/// waiting items for records that couldn't be applied yet), then push
/// (each new file's blob once, then records as opaque items), then
/// save the cursor.
public sealed class SyncEngine
{
  SyncKeys keys;
  readonly ISyncServer server;
  readonly ISyncStore store;

  public SyncEngine(SyncKeys keys, ISyncServer server, ISyncStore store)
  {
    this.keys = keys; this.server = server; this.store = store;
  }

  SyncRecord Decode(string id, byte[] body)
  {
    var json = keys.OpenBody(id, body);
    return json == null ? null : SyncRecord.FromBody(json);
  }

  internal static long MergeCursor(List<(string Id, long Seq, bool Deleted, SyncRecord Record)> list, long at) =>
    list.Count == 0 ? at : Math.Max(at, list.Max(i => i.Seq));

  public async Task<SyncSummary> RunAsync(CancellationToken ct = default)
  {
    var state = store.LoadState();
    int pulled = 0, pushed = 0, conflicts = 0, blobsUp = 0, blobsDown = 0;

    // 1. collect remote changes: previously waiting items first, then server pages
    var incoming = new List<(string Id, long Seq, bool Deleted, SyncRecord Record)>();
    foreach (var w in state.WaitingItems) incoming.Add((w.Id, w.Seq, false, w.Body == null ? null : Decode(w.Id, w.Body)));
    state.WaitingItems.Clear();
    long cursor = state.Cursor;

    while (true)
    {
      var (items, hasMore, next) = await server.PullAsync(cursor, ct);
      foreach (var it in items)
      {
        incoming.Add((it.Id, it.Seq, it.Deleted, it.Deleted || it.Body == null ? null : Decode(it.Id, it.Body)));
        cursor = Math.Max(cursor, it.Seq);
      }
      if (!hasMore || items.Count == 0) break;
    }

    // keep only the newest change per item
    incoming = incoming
      .GroupBy(i => i.Id)
      .Select(g => g.MaxBy(i => i.Seq))
      .ToList();
    var recordsNow = store.Records().ToDictionary(r => keys.ItemId(r.Kind, r.Id));
    var pending = new HashSet<string>();   // file ids we still need blobs for

    // 2. apply: live records by kind order (folders, notes, files), deletions last
    var updates = incoming.Where(i => !i.Deleted && i.Record != null).OrderBy(i => SyncKinds.Order(i.Record.Kind));
    // Deletions run children first (highest kind order), after all updates; items of unknown kind
    // sort first with 9.
    var deletions = incoming.Where(i => i.Deleted).OrderByDescending(i => state.KnownItems.TryGetValue(i.Id, out var k) ? SyncKinds.Order(k.Kind) : 9);

    foreach (var (id, seq, _, rec) in updates)
    {
      state.KnownItems.TryGetValue(id, out var known);
      // Skipping by seq is what makes a repeated pull or a re-queued waiting item harmless: an
      // item is applied at most once per server sequence number.
      // A file that a cut run left undownloaded is fetched when its page comes again.
      if (known != null && known.Seq >= seq) { foreach (var f in rec.Files()) if (!store.HasFile(f)) pending.Add(f); continue; }
      recordsNow.TryGetValue(id, out var mine);
      // A local change means our current hash differs from the hash last synced; null vs null
      // (never seen, not present) counts as unchanged, and so does a local record that already
      // equals the incoming one (applied by a run that was cut before it saved).
      bool mineChanged = mine?.Hash != known?.Hash && mine?.Hash != rec.Hash;
      // Last-writer-wins by UpdatedAt: a strictly newer local edit keeps the item, and the remote
      // note is saved as a conflict copy. The known seq and hash still advance, so the push step
      // sees our hash differ and sends our version over the remote one.
      if (mineChanged && mine != null && mine.UpdatedAt > rec.UpdatedAt)
      {
        conflicts++;                                               // our own newer edit wins the item
        if (rec.Kind == "note")
        {
          store.KeepConflictCopy(rec);
          foreach (var f in rec.Files()) if (!store.HasFile(f)) pending.Add(f);
        }
        state.KnownItems[id] = new SyncState.Known { Seq = seq, Hash = rec.Hash, Kind = rec.Kind, RecordId = rec.Id };
        continue;
      }
      // When Apply refuses, the record is re-sealed and queued, and KnownItems is left unchanged,
      // so the next run retries it ahead of new server pages.
      if (!store.Apply(rec))
      {
        // keep the (already E2E-protected) body and retry on a later run
        state.WaitingItems.Add(new SyncState.Waiting { Id = id, Seq = seq, Body = keys.SealBody(id, rec.ToBody()) });
        continue;
      }
      // Remote won while we had a local edit; our losing note is kept as a conflict copy.
      if (mineChanged && mine != null && mine.Kind == "note") { conflicts++; store.KeepConflictCopy(mine); }
      pulled++;
      // The hash is taken from what the store now holds, which may differ from the incoming
      // record, so the push diff doesn't send it straight back.
      var cur = store.Current(rec.Kind, rec.Id) ?? rec;
      state.KnownItems[id] = new SyncState.Known { Seq = seq, Hash = cur.Hash, Kind = rec.Kind, RecordId = rec.Id };
      foreach (var f in rec.Files()) if (!store.HasFile(f)) pending.Add(f);
    }

    foreach (var (id, seq, _, _) in deletions)
    {
      if (state.KnownItems.TryGetValue(id, out var known) && known.Seq < seq)
      {
        recordsNow.TryGetValue(id, out var mine);
        // A locally edited item survives a remote delete, and so does a book that still holds
        // locally edited or new notes. Clearing the known hash makes it look new, so the push
        // step re-creates it.
        bool holdsMine = known.Kind == "book" && store.Records().Any(r => r.Kind == "note"
          && SyncRecord.Number(r.Data["bookId"])?.ToString() == known.RecordId
          && (!state.KnownItems.TryGetValue(keys.ItemId(r.Kind, r.Id), out var k) || k.Hash != r.Hash));
        if ((mine?.Hash != known.Hash || holdsMine) && mine != null) { conflicts++; known.Seq = seq; known.Hash = null; }
        else { store.Remove(known.Kind, known.RecordId); pulled++; known.Seq = seq; known.Hash = null; }
      }
    }

    // What was applied is kept with the cursor as it was, so a run cut from here on applies
    // nothing twice and pulls the same pages again for their files. The run goes on with its own
    // copy, so the saved state is not changed under a save of the store's.
    store.SaveState(state);
    state = store.LoadState();

    // 3. pull the file blobs (E2E-decrypted into the vault's own store)
    foreach (var fileId in pending)
    {
      var blob = keys.BlobId(fileId);
      var encrypted = await server.GetBlobAsync(blob, ct);
      await using (encrypted)
      {
        if (encrypted == null) continue;               // gone server-side
        await using (var plain = keys.OpenFile(blob, encrypted, false))
        {
          store.SaveFile(fileId, plain);
          // A downloaded blob already exists on the server, so the upload step skips it.
          state.Uploaded.Add(fileId);                  // the server already holds this blob
          blobsDown++;
        }
      }
    }

    // 4. push: diff our side against known (hash compare catches interleaved edits too)
    recordsNow = store.Records().ToDictionary(r => keys.ItemId(r.Kind, r.Id));
    var ops = new List<(PushItem Item, SyncRecord Record, int Order)>();
    foreach (var (id, rec) in recordsNow)
    {
      state.KnownItems.TryGetValue(id, out var known);
      if (known == null || known.Hash != rec.Hash)
        ops.Add((new PushItem(id, known?.Seq ?? 0, false, keys.SealBody(id, rec.ToBody())), rec, SyncKinds.Order(rec.Kind)));
    }
    foreach (var (id, known) in state.KnownItems)
      if (known.Hash != null && !recordsNow.ContainsKey(id))
        ops.Add((new PushItem(id, known.Seq, true, null), null, 10 - SyncKinds.Order(known.Kind)));
    // Live records come first, parents before children, then deletions.
    ops = ops.OrderBy(o => o.Item.Deleted).ThenBy(o => o.Order).ToList();

    // each new file's blob goes up once, before the records that reference it
    foreach (var fileId in ops.Where(o => o.Record != null).SelectMany(o => o.Record.Files()).Distinct())
    {
      if (state.Uploaded.Contains(fileId)) continue;
      await using var stream = store.OpenFile(fileId);
      if (stream == null) continue;
      var blob = keys.BlobId(fileId);
      if (!await server.HasBlobAsync(blob, ct))
      {
        // seal off the wire first — nothing touches the server until the
        // whole blob has been encrypted to a buffer
        var sealedBlob = new MemoryStream();
        keys.SealFile(blob, stream, sealedBlob);
        sealedBlob.Position = 0;
        await server.PutBlobAsync(blob, sealedBlob, ct);
        blobsUp++;
      }
      state.Uploaded.Add(fileId);                      // skip the existence check on later runs
    }

    // 5. records, in batches
    foreach (var batch in ops.Chunk(200))
    {
      var results = await server.PushAsync(batch.Select(b => b.Item).ToList(), ct);
      // Duplicate result ids keep the first; an id missing from the results is treated as
      // rejected.
      var bySent = results.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First());
      foreach (var op in batch)
      {
        if (!bySent.TryGetValue(op.Item.Id, out var result) || !result.Ok) continue;   // rejected → retried next run
        pushed++;
        cursor = Math.Max(cursor, result.Seq);
        if (op.Record != null)
          state.KnownItems[op.Item.Id] = new SyncState.Known { Seq = result.Seq, Hash = op.Record.Hash, Kind = op.Record.Kind, RecordId = op.Record.Id };
        else if (state.KnownItems.TryGetValue(op.Item.Id, out var known)) { known.Seq = result.Seq; known.Hash = null; }
      }
    }

    // The saved cursor comes only from incoming items, not from the local cursor advanced by
    // paging or by push results, so pages are pulled again next run and stay idempotent through
    // the KnownItems seq check. It never moves backwards.
    state.Cursor = Math.Max(state.Cursor, MergeCursor(incoming, state.Cursor));
    store.SaveState(state);
    return new SyncSummary(pulled, pushed, conflicts, blobsUp, blobsDown, state.Cursor);
  }
}
