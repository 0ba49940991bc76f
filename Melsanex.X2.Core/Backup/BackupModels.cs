namespace Melsanex.X2.Core.Backup;

/// <summary>A ribbon in a snapshot.</summary>
public sealed record Ribbon(long Id, string Name, int Color, int SortOrder, long CreatedAt);
/// <summary>One ribbon/note pair in a snapshot. Both sides are ids, never paths.</summary>
public sealed record NoteRibbon(long NoteId, long RibbonId);
