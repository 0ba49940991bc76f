/*
 * Turns parsed note paragraphs back into canonical stored html, and also gives a plain-text
 * version of them. Canonical parses stored html with NoteHtml.Parse, rewrites each table's cells
 * through CellHtml, and then hands the paragraphs to ToHtml. ToHtml walks the paragraphs in order
 * and keeps one piece of local state, the list container that is currently open. Each text
 * paragraph gets its block tag from OpenTag and CloseTag, and AppendInline fills in the styled
 * content. Object paragraphs go to the image, file and table helpers. Plain and TablePlain use
 * Marked to bracket secret runs with U+2063 marks.
 */
using System.Globalization;
using System.Text;

namespace Melsanex.X2.Core.Notes;

/// <summary>Writes a note's paragraphs in their canonical stored html form.
/// Consecutive bullet or numbered items share one &lt;ul&gt; or &lt;ol&gt;
/// container, each item an &lt;li&gt;.</summary>
public static class NoteWriter
{
    /// <summary>Re-canonicalize a note's stored html through the reader &gt;
    /// model &gt; writer cycle, table cells included (they are pushed back
    /// through CellHtml).</summary>
    public static string Canonical(string html)
    {
        // Cells are canonicalized before writing because TableHtml copies each cell's html into
        // the output as-is.
        var paras = NoteHtml.Parse(html);
        foreach (var p in paras)
            if (p.Table is { } t) p.Table = WithCanonicalCells(t);
        return ToHtml(paras);
    }

    public static string ToHtml(IReadOnlyList<Para> paras)
    {
        var sb = new StringBuilder();
        // Null means no list is open. CloseList writes the closing tag that matches the open
        // container and then resets this to null.
        BlockType? openList = null;
        void CloseList() { if (openList == BlockType.Bullet) sb.Append("</ul>");
            else if (openList == BlockType.Number) sb.Append("</ol>"); openList = null; }

        foreach (var p in paras)
        {
            // An object paragraph closes any open list, so an image between two bullets produces
            // two separate ul elements. Image is checked first, then divider, file, table and toc,
            // and the first match wins. If none of these is set, nothing is written for the
            // paragraph.
            if (p.IsObject)
            {
                CloseList();
                if (p.Image is { } src) sb.Append("<img src=\"").Append(NoteHtml.Escape(src)).Append('"').Append(ImageAttrs(p.ImageLayout)).Append('>');
                else if (p.Divider) sb.Append("<hr>");
                else if (p.File is { } f) sb.Append(FileTag(f));
                else if (p.Table is { } t) sb.Append(TableHtml(t));
                else if (p.Toc) sb.Append("<nav class=\"toc\"></nav>");
                continue;
            }
            if (p.Type is BlockType.Bullet or BlockType.Number)
            {
                // A change of list kind closes the old container. Bullet, Bullet, Number, plain
                // gives <ul><li>…</li><li>…</li></ul><ol><li>…</li></ol><p>…</p>.
                if (openList != p.Type) { CloseList();
                    sb.Append(p.Type == BlockType.Bullet ? "<ul>" : "<ol>"); openList = p.Type; }
            }
            else CloseList();
            sb.Append(OpenTag(p.Type, p.Align, p.Callout, p.Back));
            // Body text passes links=true, so note links become anchors and newlines are not split
            // out as <br>.
            AppendInline(p.Text, p.Styles, sb, true);
            sb.Append(CloseTag(p.Type));
        }
        // Closes a list that runs to the end of the note.
        CloseList();
        return sb.ToString();
    }

    /// <summary>Plain-text projection (one line per object; a line's secret
    /// run wrapped in U+2063 invisible-separator marks).</summary>
    public static string Plain(IReadOnlyList<Para> paras) =>
        string.Join("\n", paras.Select(p => p.Table is not { } t ? p.IsObject ? "" : Marked(p.Text, p.Styles) : TablePlain(t)));

    public static string Plain(string html) => Plain(NoteHtml.Parse(html));

    public static string Marked(string text, IEnumerable<StyleRange> styles)
    {
        var opens = new int[text.Length + 1];
        foreach (var s in styles) if (s.Fmt.Inline == InlineStyle.Secret) { int a = Math.Clamp(s.Start, 0, text.Length), b = Math.Clamp(s.End, 0, text.Length); if (b > a) { opens[a]++; opens[b]++; } }
        var sb = new StringBuilder(text.Length + 4);
        // The loop runs to text.Length inclusive so that marks at the very end are written.
        for (int i = 0; i <= text.Length; i++) { sb.Append('\u2063', opens[i]); if (i < text.Length) sb.Append(text[i]); }
        return sb.ToString();
    }

    /// <summary>
    /// Gives one line per row, with the uncovered cells joined by two spaces. Each cell's html is
    /// reduced to text and then marked.
    /// </summary>
    public static string TablePlain(TableData t) =>
        string.Join("\n", t.Rows.Select(row => string.Join("  ", row.Where(k => !k.Covered)
            .Select(k => { var (txt, sp) = NoteHtml.ParseInline(k.Html); return Marked(txt, sp); }))));

    private static string AlignCss(TextAlign a) => a switch { TextAlign.Center => " style=\"text-align:center\"", TextAlign.Right => " style=\"text-align:right\"", _ => "" };

    /// <summary>
    /// Masks off the top byte and writes six lowercase hex digits, so 0xFF336699 gives
    /// data-bg="#336699".
    /// </summary>
    private static string LineBackCss(int? back) => back is { } v ? " data-bg=\"#" + (v & 0xFFFFFF).ToString("x6", CultureInfo.InvariantCulture) + "\"" : "";

    /// <summary>
    /// Heading levels are shifted down one: Title becomes h1, H1 becomes h2, and so on. Left
    /// alignment adds no attribute. A callout with no look falls back to a default CalloutLook.
    /// </summary>
    public static string OpenTag(BlockType type, TextAlign align, CalloutLook? look = null, int? back = null)
    {
        var a = AlignCss(align) + LineBackCss(back);
        return type switch { BlockType.Title => $"<h1{a}>", BlockType.H1 => $"<h2{a}>", BlockType.H2 => $"<h3{a}>", BlockType.H3 => $"<h4{a}>",
            BlockType.Small => $"<p class=\"small\"{a}>", BlockType.Quote => $"<blockquote{a}>",
            BlockType.Check => $"<p class=\"check\"{a}>", BlockType.Checked => $"<p class=\"check done\"{a}>",
            BlockType.Bullet or BlockType.Number => $"<li{a}>",
            BlockType.Callout => $"<p class=\"callout\"{CalloutAttrs(look ?? new())}{a}>", _ => $"<p{a}>" };
    }

    /// <summary>
    /// Must mirror OpenTag. Small, check, checked, callout and plain paragraphs all open with a p
    /// tag, so they all close with &lt;/p&gt;.
    /// </summary>
    public static string CloseTag(BlockType type) => type switch { BlockType.Title => "</h1>", BlockType.H1 => "</h2>", BlockType.H2 => "</h3>",
            BlockType.H3 => "</h4>", BlockType.Quote => "</blockquote>", BlockType.Bullet or BlockType.Number => "</li>", _ => "</p>" };

    /// <summary>The callout line's presentation attrs: its glyph, tag color,
    /// and the block-opening marker, in the fixed data-i, data-c, data-n
    /// emit order.</summary>
    public static string CalloutAttrs(CalloutLook l) =>
        $" data-i=\"{NoteHtml.Escape(l.Icon)}\" data-c=\"{l.Color}\"{(l.Start ? " data-n=\"1\"" : "")}";

    /// <summary>
    /// Default values are left out: width near 1, X near the centre at 0.5, and rotation near 0.
    /// Width 0.5 at the centre with no rotation gives just ` data-w="0.5"`.
    /// </summary>
    public static string ImageAttrs(ImageLayout l)
    {
        var sb = new StringBuilder();
        if (l.Width < 0.999f) sb.Append($" data-w=\"{Short3(l.Width)}\"");
        if (Math.Abs(l.X - .5f) > 0.001f) sb.Append($" data-x=\"{Short3(l.X)}\"");
        if (Math.Abs(l.Rotation) > 0.01f) sb.Append($" data-r=\"{Short3(l.Rotation)}\"");
        return sb.ToString();
    }

    public static string FileTag(Attached f) => $"<embed class=\"file\" src=\"{NoteHtml.Escape(f.Name)}\" data-name=\"{NoteHtml.Escape(f.Title)}\" data-size=\"{f.Size}\">";
    /// <summary>
    /// Formats with a fixed number of invariant decimals and then trims, so 0.250 becomes "0.25"
    /// and 1.000 becomes "1".
    /// </summary>
    private static string Short3(float v) => Trim(v.ToString("0.000", CultureInfo.InvariantCulture));
    private static string Short2(float v) => Trim(v.ToString("0.00", CultureInfo.InvariantCulture));
    /// <summary>
    /// Trims only when a decimal point is present, so "10" keeps its zero.
    /// </summary>
    private static string Trim(string s) => s.Contains('.') ? s.TrimEnd('0').TrimEnd('.') : s;

    /// <summary>
    /// Uses uppercase hex, unlike LineBackCss, and drops the top byte.
    /// </summary>
    public static string Hex(int color) => "#" + (color & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture);

    /// <summary>
    /// The nesting order of inline tags, with the first entry outermost.
    /// </summary>
    private static readonly InlineStyle[] InlineOrder =
        [InlineStyle.Bold, InlineStyle.Italic, InlineStyle.Underline, InlineStyle.Strike, InlineStyle.Secret, InlineStyle.Copy];

    /// <summary>Split text at all style-boundary offsets (+ an optional
    /// note-link layer), emit each segment's tag stack in a fixed
    /// precedence.</summary>
    public static void AppendInline(string text, IReadOnlyList<StyleRange> styles, StringBuilder sb, bool links)
    {
        int length = text.Length;
        if (length == 0) return;
        var fmts = styles.Where(s => s.End > s.Start).ToList();
        // Every in-range style start and end becomes a cut. That way each segment between
        // neighbouring cuts is either fully inside a range or fully outside it.
        var cuts = new SortedSet<int> { 0, length };
        foreach (var s in fmts) { if (s.Start > 0 && s.Start < length) cuts.Add(s.Start); if (s.End > 0 && s.End < length) cuts.Add(s.End); }
        // Without links, each newline becomes its own segment. "ab\ncd" gives cuts {0,2,3,5},
        // which produce "ab", then <br>, then "cd".
        if (!links) for (int i = 0; i < length; i++) if (text[i] == '\n') { cuts.Add(i); cuts.Add(i + 1); }
        var bounds = cuts.ToList();
        for (int i = 0; i + 1 < bounds.Count; i++)
        {
            var start = bounds[i]; var end = bounds[i + 1];
            // U+FFFC characters are dropped, and a segment left empty is skipped altogether.
            var raw = text[start..end].Replace("\uFFFC", ""); if (raw.Length == 0) continue;
            if (!links && raw == "\n") { sb.Append("<br>"); continue; }
            var covering = fmts.Where(s => s.Start <= start && s.End >= end).Select(s => s.Fmt).ToList();
            var close = new List<string>();
            // For note links, marks, colors and sizes, the last covering range wins. For each
            // inline style, the first covering range supplies the chip attributes. Outer wrappers
            // are opened before inline tags.
            if (links && covering.LastOrDefault(f => f.NoteId is not null)?.NoteId is { } nid) { sb.Append($"<a data-note=\"{nid}\">"); close.Add("</a>"); }
            if (covering.LastOrDefault(f => f.Mark is not null)?.Mark is { } mk) { sb.Append($"<mark style=\"background:{Hex(mk)}\">"); close.Add("</mark>"); }
            if (covering.LastOrDefault(f => f.Color is not null)?.Color is { } cl) { sb.Append($"<span style=\"color:{Hex(cl)}\">"); close.Add("</span>"); }
            if (covering.LastOrDefault(f => f.Size is not null)?.Size is { } sz) { sb.Append($"<span style=\"font-size:{sz}px\">"); close.Add("</span>"); }
            foreach (var st in InlineOrder)
                if (covering.FirstOrDefault(o => o.Inline == st) is { } run)
                { sb.Append(st is InlineStyle.Secret or InlineStyle.Copy ? ChipOpenTag(run) : $"<{Tag(st)}>"); close.Add($"</{Tag(st)}>"); }
            sb.Append(NoteHtml.Escape(raw));
            // Closing in reverse order keeps the tags properly nested.
            for (int k = close.Count - 1; k >= 0; k--) sb.Append(close[k]);
        }
    }

    private static string Tag(InlineStyle s) => s switch { InlineStyle.Bold => "b", InlineStyle.Italic => "i", InlineStyle.Underline => "u",
            InlineStyle.Strike => "s", InlineStyle.Secret => "kbd", _ => "samp" };

    /// <summary>
    /// Copy chips become samp with an optional color and partial flag. Every other style given here
    /// becomes kbd with an optional color and quick flag.
    /// </summary>
    public static string ChipOpenTag(Fmt f)
    {
        if (f.Inline == InlineStyle.Copy)
            return $"<samp{(f.SecretColor is { } c ? $" data-c=\"{Hex(c)}\"" : "")}{(f.Partial ? " data-p=\"1\"" : "")}>";
        var sb = new StringBuilder("<kbd");
        if (f.SecretColor is { } sc) sb.Append($" data-c=\"{Hex(sc)}\"");
        if (f.Quick) sb.Append(" data-q=\"1\"");
        return sb.Append('>').ToString();
    }

    /// <summary>A cell's inner html is inline-only body html.</summary>
    public static string CellHtml(string html) { var (txt, sp) = NoteHtml.ParseInline(html); var sb = new StringBuilder(); AppendInline(txt, sp, sb, false); return sb.ToString(); }

    private static string Code(ColType t) => t switch { ColType.Number => "n", ColType.Date => "d", ColType.Check => "c", _ => "t" };
    private static string Code(Borders b) => b switch { Borders.Rows => "rows", Borders.Outer => "outer", Borders.None => "none", _ => "all" };
    private static string Code(HeadFill h) => h switch { HeadFill.Solid => "solid", HeadFill.None => "none", _ => "light" };
    private static string Code(VAlign v) => v switch { VAlign.Middle => "middle", VAlign.Bottom => "bottom", _ => "top" };

    public static string TableHtml(TableData t)
    {
        // The result is "row col", "row" or "col", or "none" when neither header is set.
        var head = string.Join(" ", new[] { t.HeaderRow ? "row" : null, t.HeaderCol ? "col" : null }.Where(s => s != null));
        // Column widths use two decimals, trimmed, so widths 0.5 and 0.25 give data-w="0.5,0.25".
        var sb = new StringBuilder("<table class=\"x2\"").Append($" data-w=\"{string.Join(",", t.Widths.Select(Short2))}\"")
            .Append($" data-t=\"{string.Join(",", t.Types.Select(Code))}\"")
            .Append($" data-head=\"{(head.Length == 0 ? "none" : head)}\"");
        if (t.Totals) sb.Append(" data-total=\"1\"");
        // The defaults, all borders and light head fill, are not written.
        if (t.Borders != Borders.All) sb.Append($" data-border=\"{Code(t.Borders)}\"");
        if (t.Striped) sb.Append(" data-stripe=\"1\"");
        if (t.Tint is { } tint) sb.Append($" data-tint=\"{Hex(tint)}\"");
        if (t.HeadFill != HeadFill.Light) sb.Append($" data-headfill=\"{Code(t.HeadFill)}\"");
        sb.Append('>');
        for (int r = 0; r < t.Rows.Count; r++)
        {
            sb.Append("<tr>");
            foreach (var c in t.Rows[r])
            {
                // A covered cell sits under a neighbour's span and writes nothing.
                if (c.Covered) continue;
                // Only the first row uses th, and only when HeaderRow is set. HeaderCol does not
                // change the tag.
                var tg = t.HeaderRow && r == 0 ? "th" : "td"; sb.Append('<').Append(tg);
                if (c.ColSpan > 1) sb.Append($" colspan=\"{c.ColSpan}\""); if (c.RowSpan > 1) sb.Append($" rowspan=\"{c.RowSpan}\"");
                var st = new List<string>();
                if (c.Bg is { } bgc) st.Add($"background:{Hex(bgc)}");
                // A null alignment writes nothing, while Left is written explicitly because cell
                // alignment is nullable. Top vertical alignment is also left out.
                switch (c.Align) { case TextAlign.Center: st.Add("text-align:center"); break; case TextAlign.Right: st.Add("text-align:right"); break; case TextAlign.Left: st.Add("text-align:left"); break; }
                if (c.VAlign != VAlign.Top) st.Add($"vertical-align:{Code(c.VAlign)}");
                if (st.Count > 0) sb.Append($" style=\"{string.Join(";", st)}\"");
                sb.Append('>').Append(c.Html).Append("</").Append(tg).Append('>');
            }
            sb.Append("</tr>");
        }
        sb.Append("</table>");
        return sb.ToString();
    }

    /// <summary>Rewrites every uncovered cell's html into its canonical
    /// inline form. A no-op on clean stored content.</summary>
    public static TableData WithCanonicalCells(TableData t) => t with
    {
        Rows = t.Rows.Select(row => (IReadOnlyList<Cell>)row.Select(k => k.Covered ? k : k with { Html = CellHtml(k.Html) }).ToList()).ToList()
    };
}

/// <summary>
/// Covered marks a cell hidden under another cell's colspan or rowspan. Spans default to 1.
/// </summary>
public sealed record Cell(string Html = "", int? Bg = null, TextAlign? Align = null,
    VAlign VAlign = VAlign.Top, int ColSpan = 1, int RowSpan = 1, bool Covered = false)
{
    /// <summary>
    /// Gives the cell's text without secret marks, unlike TablePlain.
    /// </summary>
    public string Plain => NoteHtml.ParseInline(Html).Item1;
}
