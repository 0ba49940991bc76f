namespace Melsanex.X2.Core.Notes;

/// <summary>连续同样式区间（半开）</summary>
public sealed class StyleRange(Fmt fmt, int start, int end)
{
    /// <summary>格式</summary>
    public Fmt Fmt { get; } = fmt;

    /// <summary>开始位置</summary>
    public int Start { get; } = start;

    /// <summary>结束位置</summary>
    public int End { get; internal set; } = end;
}
