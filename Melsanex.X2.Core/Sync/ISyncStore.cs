/*
 * Declares the synchronous local side of sync. It lists, applies, reads and removes records keyed
 * by kind and id, and keeps a conflict copy of a local note. It also reads, checks and saves named
 * files and loads and saves sync state.
 */
using System.Collections.Generic;
using System.IO;

namespace Melsanex.X2.Core.Sync;

/// <summary>Sync-store contract.</summary>
public interface ISyncStore
{
    IReadOnlyList<SyncRecord>   Records();
    bool                        Apply(SyncRecord record);
    SyncRecord                  Current(string kind, string id);
    void                        Remove(string kind, string id);
    void                        KeepConflictCopy(SyncRecord localNote);
    Stream                      OpenFile(string name);
    bool                        HasFile(string name);
    /// <summary>
    /// The parameter is named plain, unlike the sealedBlob stream the server interface uploads.
    /// </summary>
    void                        SaveFile(string name, Stream plain);
    SyncState                   LoadState();
    void                        SaveState(SyncState state);
}
