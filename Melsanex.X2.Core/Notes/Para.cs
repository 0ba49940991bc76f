using System.Text;

namespace Melsanex.X2.Core.Notes;

/// <summary>One line of a note.</summary>
public sealed class Para(BlockType type, TextAlign align = TextAlign.Left)
{
    public BlockType Type { get; internal set; } = type;
    public TextAlign Align { get; internal set; } = align;
    /// <summary>
    /// Text rebuilds a string on each read; style ranges index into this buffer as half-open
    /// ranges.
    /// </summary>
    internal StringBuilder Builder { get; } = new();
    public string Text => Builder.ToString();
    /// <summary>
    /// Object blocks carry no styles.
    /// </summary>
    public List<StyleRange> Styles { get; } = [];

    /// <summary>A picture line: the name the picture is stored under.</summary>
    public string? Image { get; internal set; }

    /// <summary>A picture line's layout: width, place across (0 left to 1 right) and rotation (0 to 360 degrees).</summary>
    public ImageLayout ImageLayout { get; internal set; } = new();

    /// <summary>A divider line.</summary>
    public bool Divider { get; internal set; }

    /// <summary>A line holding an attached file.</summary>
    public Attached? File { get; internal set; }

    /// <summary>A table line's cells.</summary>
    public TableData? Table { get; internal set; }

    /// <summary>The line's background colour, or null.</summary>
    public int? Back { get; internal set; }

    /// <summary>A table of contents line.</summary>
    public bool Toc { get; internal set; }

    // The callout box's look (Callout lines only)

    /// <summary>Its icon (an emoji, which can be edited) and its colour (the bar down the left).</summary>
    public CalloutLook? Callout { get; internal set; }

    /// <summary>An object line, which holds no written text: a picture, divider, file, table or table of contents.</summary>
    public bool IsObject => Image is not null || Divider || File is not null || Table is not null || Toc;
}
