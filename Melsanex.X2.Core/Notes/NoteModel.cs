/*
 * Enumerations describing note content: block kinds, inline text styles, alignments, and table
 * column, border and header-fill options.
 */
namespace Melsanex.X2.Core.Notes;

/// <summary>
/// Check and Checked are separate values, so a checklist item's tick state rests in its block type.
/// </summary>
public enum BlockType { Title, H1, H2, H3, Body, Small, Quote, Bullet, Number, Check, Checked, Callout }
public enum InlineStyle { Bold, Italic, Underline, Strike, Secret, Copy }
public enum TextAlign { Left, Center, Right }
public enum VAlign { Top, Middle, Bottom }
public enum ColType { Text, Number, Date, Check }
public enum Borders { All, Rows, Outer, None }
public enum HeadFill { Light, Solid, None }
