namespace Melsanex.X2.Core.Sync;

/// <summary>一次同步的結果,給畫面上的面板看的那幾個數</summary>
public sealed record SyncSummary(
    int Pulled,
    int Pushed,
    int Conflicts,
    int FilesUp,
    int FilesDown,
    long Cursor);
