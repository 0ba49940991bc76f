namespace Melsanex.X2.Core.Notes;

/// <summary>附件</summary>
public sealed record Attached(string Name, string Title, long Size);
