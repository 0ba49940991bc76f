namespace Melsanex.X2.Core.Notes;

/// <summary>A file attached to a note.</summary>
public sealed record Attached(string Name, string Title, long Size);
