namespace Melsanex.X2.Core.Notes;

/// <summary>A run of text in one format (half-open).</summary>
public sealed class StyleRange(Fmt fmt, int start, int end)
{
    /// <summary>The format.</summary>
    public Fmt Fmt { get; } = fmt;

    /// <summary>Where the run starts.</summary>
    public int Start { get; } = start;

    /// <summary>Where the run ends.</summary>
    public int End { get; internal set; } = end;
}
