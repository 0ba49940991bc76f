/*
 * Declares the asynchronous server side of note sync. It covers claiming, pulling records since a
 * position, pushing records and getting per-item results, and checking, uploading and downloading
 * blobs by id. Every call takes a cancellation token.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Melsanex.X2.Core.Sync;

/// <summary>The note-sync server contract.</summary>
public interface ISyncServer
{
    Task<long> ClaimAsync(CancellationToken ct);
    Task<(IReadOnlyList<RemoteItem> Items, bool Full, long Cursor)> PullAsync(long since, CancellationToken ct);
    Task<IReadOnlyList<PushResult>> PushAsync(IReadOnlyList<PushItem> items, CancellationToken ct);
    Task<bool> HasBlobAsync(string id, CancellationToken ct);
    /// <summary>
    /// Uploads take a stream named sealedBlob.
    /// </summary>
    Task PutBlobAsync(string id, Stream sealedBlob, CancellationToken ct);
    /// <summary>
    /// The returned stream's disposal is not stated by the contract.
    /// </summary>
    Task<Stream> GetBlobAsync(string id, CancellationToken ct);
}
