namespace Melsanex.X2.Core.Sync;

/// <summary>What one sync did: the figures the screen shows.</summary>
public sealed record SyncSummary(
    int Pulled,
    int Pushed,
    int Conflicts,
    int FilesUp,
    int FilesDown,
    long Cursor);
