using System.Globalization;
using System.Text.RegularExpressions;

namespace Melsanex.X2.Core.Notes;

/// <summary>
/// Structured view of a note table. Plain() flattens it to text, one line per row
/// with cells separated by two spaces, and Parse() reads an HTML table back into
/// the same shape. Parsing is deliberately forgiving: anything unrecognised reads
/// as text, and a table that cannot be read at all yields null.
/// Each cell keeps its own formatting (background, alignment, vertical alignment).
/// Borders, stripes and banding are table-level modes, so they stay whole-table.
/// </summary>
public sealed record TableData(
    IReadOnlyList<IReadOnlyList<Cell>> Rows,
    IReadOnlyList<float> Widths,
    IReadOnlyList<ColType> Types,
    bool HeaderRow = true, bool HeaderCol = false, bool Totals = false,
    Borders Borders = Borders.All, bool Striped = false, int? Tint = null,
    HeadFill HeadFill = HeadFill.Light)
{
    public int RowCount => Rows.Count;
    public int ColCount => Widths.Count;
    /// <summary>
    /// With both header flags on, cell (0,0) is a header on both counts.
    /// </summary>
    public bool IsHeader(int r, int c) => (HeaderRow && r == 0) || (HeaderCol && c == 0);

    private static readonly Regex NumberRe = new(@"-?\d[\d,]*(?:\.\d+)?|-?\.\d+", RegexOptions.Compiled);
    private static readonly Regex TagRe = new(@"<(/?)(table|tr|td|th)\b([^>]*)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static Regex AttrRe(string name) => new(name + "\\s*=\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
    private static readonly Regex WAttr = AttrRe("data-w");
    private static readonly Regex TAttr = AttrRe("data-t");
    private static readonly Regex HeadAttr = AttrRe("data-head");
    private static readonly Regex TotalAttr = AttrRe("data-total");
    private static readonly Regex BorderAttr = AttrRe("data-border");
    private static readonly Regex StripeAttr = AttrRe("data-stripe");
    private static readonly Regex TintAttr = AttrRe("data-tint");
    private static readonly Regex HeadFillAttr = AttrRe("data-headfill");
    private static readonly Regex StyleAttr = AttrRe("style");
    private static readonly Regex ColspanAttr = new(@"colspan\s*=\s*""?(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RowspanAttr = new(@"rowspan\s*=\s*""?(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private sealed record Raw(string Inner, string Attrs, bool Th);

    /// <summary>
    /// Flattens to one line per row; cells covered by a merge are skipped, so each
    /// merged cell appears once.
    /// </summary>
    public string Plain()
        => string.Join("\n", Rows.Select(row => string.Join("  ", row.Where(k => !k.Covered).Select(k => NoteHtml.WithoutMarks(k.Plain)))));

    public double? Total(int c)
    {
        double sum = 0;
        var any = false;
        // Only the header row is skipped. A header column is still summed if it holds numbers. c
        // must be below ColCount.
        for (var r = HeaderRow ? 1 : 0; r < RowCount; r++)
        {
            var cell = Rows[r][c];
            // Covered slots are skipped, so a merged cell counts once.
            if (cell.Covered) continue;
            var n = Number(cell.Plain);
            if (n is not { } v) continue;
            sum += v;
            any = true;
        }
        // Returns null rather than 0 when no cell held a number, so an empty column differs from
        // one summing to zero.
        return any ? sum : null;
    }

    /// <summary>Cells often carry currency signs, units and padding; pull the figure out.</summary>
    public static double? Number(string text)
    {
        var m = NumberRe.Match(text.Trim());
        // Only the first figure counts, and thousands commas are removed. For example, "$1,234.50
        // each" gives 1234.5.
        return m.Success && double.TryParse(m.Value.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    public static TableData? Parse(string html)
    {
        try { return ParseOrThrow(html); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    private static TableData? ParseOrThrow(string html)
    {
        var tag = TagRe.Match(html);
        if (!tag.Success) return null;
        // Table-level attributes are read only when the first matched tag is the table tag itself.
        // A fragment starting at a tr or td gets all defaults.
        var attrs = tag.Groups[2].Value.Equals("table", StringComparison.OrdinalIgnoreCase) ? tag.Groups[3].Value : "";

        // Collect rows of cells by tag scan rather than nested regex: a lazy cell pattern
        // stops at the first nested </td>, which mangles any table with merged cells.
        var rows = new List<List<Raw>>();
        var openAt = -1;
        var openAttrs = "";
        var openTh = false;
        foreach (Match m in TagRe.Matches(html))
        {
            var close = m.Groups[1].Value == "/";
            var el = m.Groups[2].Value.ToLowerInvariant();
            if (el == "tr") { if (!close) rows.Add([]); continue; }
            if (el is not ("td" or "th")) continue;
            if (!close)
            {
                // A cell that appears before any tr still gets a row to live in.
                if (rows.Count == 0) rows.Add([]);
                // A cell's content starts right after its opening tag. A later opening td or th
                // restarts the capture, and a closing tag with no open cell is ignored.
                openAt = m.Index + m.Length;
                openAttrs = m.Groups[3].Value;
                openTh = el == "th";
            }
            else if (openAt >= 0)
            {
                rows[^1].Add(new Raw(html[openAt..m.Index], openAttrs, openTh));
                openAt = -1;
            }
        }
        // A tr with no cells would otherwise add an empty row and shift row indexes.
        rows.RemoveAll(r => r.Count == 0);
        if (rows.Count == 0) return null;

        // Real grid: a cell occupies colspan x rowspan slots, so spanned cells keep
        // their claimed column and later rows only contribute the cells they have.
        var occupied = new HashSet<(int R, int C)>();
        var spans = new List<(int R, int C, Raw S, int RSpan, int CSpan)>();
        var cols = 0;
        for (var r = 0; r < rows.Count; r++)
        {
            var c = 0;
            foreach (var cell in rows[r])
            {
                while (occupied.Contains((r, c))) c++;
                var cs = ColspanAttr.Match(cell.Attrs);
                var span = cs is { Success: true } && int.TryParse(cs.Groups[1].Value, out var colspan)
                    ? Math.Clamp(colspan, 1, 30) : 1;
                var rs = RowspanAttr.Match(cell.Attrs);
                var rspan = rs is { Success: true } && int.TryParse(rs.Groups[1].Value, out var rowspan)
                    ? Math.Clamp(rowspan, 1, 200) : 1;
                spans.Add((r, c, cell, rspan, span));
                for (var row = r; row < r + rspan; row++)
                    for (var col = c; col < c + span; col++)
                        occupied.Add((row, col));
                c += span;
                cols = Math.Max(cols, c);
            }
        }
        var n = rows.Count;
        // Columns are capped at 30. Cells whose anchor falls beyond the cap are dropped in the
        // loop below.
        cols = Math.Clamp(cols, 1, 30);
        var grid = new Cell?[n, cols];
        foreach (var (r, c, cell, rs, cspan) in spans)
        {
            // Skip anchors outside the clamped grid.
            if (r >= n || c >= cols) continue;
            var sm = StyleAttr.Match(cell.Attrs);
            var style = sm is { Success: true } ? sm.Groups[1].Value.ToLowerInvariant() : "";
            var bg = Regex.Match(style, @"background(?:-color)?\s*:\s*([^;]+)") is { Success: true } bgm
                ? NoteHtml.ParseColor(bgm.Groups[1].Value) : null;
            var am = Regex.Match(style, @"text-align\s*:\s*([a-z]+)");
            // An unrecognised or absent text-align leaves alignment null, while vertical alignment
            // falls back to Top.
            TextAlign? align = (am.Success ? am.Groups[1].Value : null) switch { "center" => TextAlign.Center, "right" or "end" => TextAlign.Right, "left" or "start" => TextAlign.Left, _ => null };
            var vm = Regex.Match(style, @"vertical-align\s*:\s*([a-z]+)");
            var va = (vm.Success ? vm.Groups[1].Value : null) switch { "middle" => VAlign.Middle, "bottom" => VAlign.Bottom, _ => VAlign.Top };
            // Spans are trimmed to the grid that exists. For example, rowspan 5 at row 3 of a
            // 4-row table becomes 1.
            var rsClamped = Math.Min(rs, n - r);
            var cspanClamped = Math.Min(cspan, cols - c);
            grid[r, c] = new Cell(CleanInner(cell.Inner), bg, align, va, cspanClamped, rsClamped);
            // Mark the slots the merged cell covers.
            for (var row = r; row < r + rsClamped; row++)
                for (var col = c; col < c + cspanClamped; col++)
                    if ((row != r || col != c) && grid[row, col] == null)
                        grid[row, col] = new Cell("", null, null, VAlign.Top, 1, 1, true);
        }
        var outRows = Enumerable.Range(0, n)
            .Select(r => (IReadOnlyList<Cell>)Enumerable.Range(0, cols)
                .Select(c => grid[r, c] ?? new Cell("", null, null)).ToList())
            .ToList();

        var w = WAttr.Match(attrs);
        var widths = w.Success
            ? w.Groups[1].Value.Split(',').Select(s => float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : (float?)null)
                .Where(f => f is not null).Select(f => Math.Clamp(f!.Value, 0.2f, 10f)).ToList()
            : null;
        // Unparsable entries are dropped before the count check. For example, "1,x,2" on a
        // 3-column table yields two widths, so all widths fall back to 1.
        if (widths == null || widths.Count != cols) widths = Enumerable.Repeat(1f, cols).ToList();

        var t = TAttr.Match(attrs);
        var types = t.Success
            ? t.Groups[1].Value.Split(',').Select(s => s.Trim() switch { "n" => ColType.Number, "d" => ColType.Date, "c" => ColType.Check, _ => ColType.Text }).ToList()
            : null;
        // The types list must match the column count exactly, otherwise every column becomes Text.
        // Unknown codes read as Text.
        if (types == null || types.Count != cols) types = Enumerable.Repeat(ColType.Text, cols).ToList();

        var head = HeadAttr.Match(attrs);
        // Without a data-head attribute, the first row is a header only when every cell in it was
        // a th.
        var headRow = head.Success ? head.Groups[1].Value.Contains("row") : rows[0].All(x => x.Th);
        var headCol = head.Success && head.Groups[1].Value.Contains("col");
        var total = TotalAttr.Match(attrs);
        var border = BorderAttr.Match(attrs);
        var stripe = StripeAttr.Match(attrs);
        var tint = TintAttr.Match(attrs);
        var headFill = HeadFillAttr.Match(attrs);
        return new TableData(outRows, widths, types, headRow, headCol,
            total.Success && total.Groups[1].Value == "1",
            (border.Success ? border.Groups[1].Value : "all") switch { "rows" => Borders.Rows, "outer" => Borders.Outer, "none" => Borders.None, _ => Borders.All },
            stripe.Success && stripe.Groups[1].Value == "1",
            tint is { Success: true } ? NoteHtml.ParseColor(tint.Groups[1].Value) : null,
            headFill is { Success: true } hf ? hf.Groups[1].Value switch { "solid" => HeadFill.Solid, "none" => HeadFill.None, _ => HeadFill.Light } : HeadFill.Light);
    }

    /// <summary>
    /// A cell stores inner HTML; paste-side wrappers (a p or div around every cell)
    /// collapse to br runs so the editor keeps one lean paragraph instead of nesting.
    /// </summary>
    private static string CleanInner(string inner)
    {
        var s = inner.Trim();
        if (s.Length == 0) return "";
        s = Regex.Replace(s, @"</p>\s*<p[^>]*>", "<br>", RegexOptions.IgnoreCase);
        return Regex.Replace(s, @"</?p[^>]*>", "", RegexOptions.IgnoreCase);
    }
}
