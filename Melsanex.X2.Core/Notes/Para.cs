using System.Text;

namespace Melsanex.X2.Core.Notes;

/// <summary>笔记 1 行</summary>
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

    /// <summary>Image（图片 块）= 存储用的数据地址 </summary>
    public string? Image { get; internal set; }

    /// <summary>图片块：配图时的版面（宽度 / 左右位置（0 左 ー 1 右）/ 旋转（0-360 度））。</summary>
    public ImageLayout ImageLayout { get; internal set; } = new();

    /// <summary>Divider 线 行</summary>
    public bool Divider { get; internal set; }

    /// <summary>File 附件 行</summary>
    public Attached? File { get; internal set; }

    /// <summary>表格块的单元格数据</summary>
    public TableData? Table { get; internal set; }

    /// <summary>背景颜色（可以 null）</summary>
    public int? Back { get; internal set; }

    /// <summary>目录 行</summary>
    public bool Toc { get; internal set; }

    // 标注框外观（仅 Callout）

    /// <summary>1 图标（emoji·可以编辑）+ 2 颜色（左侧竖条）</summary>
    public CalloutLook? Callout { get; internal set; }

    /// <summary>是没有附着写入字体的积木（图片、线、附件、表格、目录）</summary>
    public bool IsObject => Image is not null || Divider || File is not null || Table is not null || Toc;
}
