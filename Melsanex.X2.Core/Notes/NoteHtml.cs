using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Melsanex.X2.Core.Notes;

/// <summary>
/// Reads a note's html back into paragraphs: the canonical form NoteWriter writes, and what a
/// browser's editable area hands back (lines as div or br, stray spans, bare text), so that
/// NoteWriter.Canonical can make any of it canonical.
/// </summary>
public static partial class NoteHtml
{
    private const char SecretMark = '\u2063';
    private const string Mask = "••••••";

    [GeneratedRegex("<(/?)([a-zA-Z][a-zA-Z0-9]*)((?:[^>\"']|\"[^\"]*\"|'[^']*')*)>")] private static partial Regex Tag();
    [GeneratedRegex("<br\\s*/?>\\s*$", RegexOptions.IgnoreCase)] private static partial Regex TrailingBr();
    [GeneratedRegex("^rgba?\\(\\s*(\\d{1,3})\\s*,\\s*(\\d{1,3})\\s*,\\s*(\\d{1,3})")] private static partial Regex Rgb();

    private static readonly HashSet<string> Inline =
        ["b", "strong", "i", "em", "u", "s", "strike", "del", "kbd", "samp", "a", "mark", "span", "font", "sub", "sup", "code", "small", "big"];

    // ---- blocks ---------------------------------------------------------------------------------

    public static List<Para> Parse(string html)
    {
        var paras = new List<Para>();
        var lists = new Stack<BlockType>();
        Para? open = null;
        var ownTag = false;      // opened by its own tag (h1, p, li…), not by loose text or a div
        var inner = new StringBuilder();
        var nestedP = 0;         // <p> tags inside an empty quote or list item, read as that block

        void Close()
        {
            if (open is null) return;
            var (text, styles) = ParseInline(TrailingBr().Replace(inner.ToString(), ""));
            // A loose line that holds nothing but white space is layout, not a line of the note.
            if (ownTag || text.Trim().Length > 0)
            {
                open.Builder.Append(text);
                open.Styles.AddRange(styles);
                paras.Add(open);
            }
            open = null;
            inner.Clear();
        }

        void Start(Para p, bool own) { Close(); open = p; ownTag = own; }

        var pos = 0;
        while (pos < html.Length)
        {
            var m = Tag().Match(html, pos);
            var textEnd = m.Success ? m.Index : html.Length;
            if (textEnd > pos)
            {
                var text = html[pos..textEnd];
                if (open is null && text.Trim().Length > 0) Start(new Para(BlockType.Body), false);
                if (open is not null) inner.Append(text);
            }
            if (!m.Success) break;
            pos = m.Index + m.Length;

            var close = m.Groups[1].Value == "/";
            var name = m.Groups[2].Value.ToLowerInvariant();
            var attrs = m.Groups[3].Value;
            switch (name)
            {
                case "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "p" or "blockquote" or "li":
                    // A browser may wrap a quote's or a list item's text in a p of its own.
                    if (name == "p" && close && nestedP > 0) { nestedP--; break; }
                    if (name == "p" && !close && Attr(attrs, "class") is null && ownTag
                        && open is { Type: BlockType.Quote or BlockType.Bullet or BlockType.Number } && inner.ToString().Trim().Length == 0)
                    { nestedP++; break; }
                    if (close) { if (open is not null) Close(); break; }
                    Start(Block(name, attrs, lists), true);
                    break;
                case "ul" or "ol":
                    // A browser puts a list made on a line inside that line's p, which is then only a wrapper.
                    if (!close && open is { Type: BlockType.Body } && ownTag && inner.ToString().Trim().Length == 0) { open = null; inner.Clear(); }
                    Close();
                    if (!close) lists.Push(name == "ol" ? BlockType.Number : BlockType.Bullet);
                    else if (lists.Count > 0) lists.Pop();
                    break;
                case "div":
                    // Inside a block of its own a div is only a wrapper; loose, it is a line.
                    if (open is not null && ownTag) break;
                    Close();
                    if (!close) Start(new Para(BlockType.Body), false);
                    break;
                case "br":
                    if (open is not null && ownTag) { inner.Append(m.Value); break; }
                    // A loose br ends the line; one with nothing before it is an empty line.
                    if (open is not null && inner.ToString().Trim().Length > 0) Close();
                    else { open = null; inner.Clear(); paras.Add(new Para(BlockType.Body)); }
                    break;
                case "img" when !close:
                    if (Attr(attrs, "src") is { Length: > 0 } src)
                    {
                        Close();
                        paras.Add(new Para(BlockType.Body) { Image = src, ImageLayout = ImageLayout.Parse(attrs) });
                    }
                    break;
                case "hr" when !close:
                    Close();
                    paras.Add(new Para(BlockType.Body) { Divider = true });
                    break;
                case "embed" when !close:
                    if (HasClass(attrs, "file") && Attr(attrs, "src") is { Length: > 0 } file)
                    {
                        Close();
                        long.TryParse(Attr(attrs, "data-size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var size);
                        paras.Add(new Para(BlockType.Body) { File = new Attached(file, Attr(attrs, "data-name") ?? file, size) });
                    }
                    break;
                case "table" when !close:
                {
                    Close();
                    var end = html.IndexOf("</table>", pos, StringComparison.OrdinalIgnoreCase);
                    end = end < 0 ? html.Length : end + "</table>".Length;
                    if (TableData.Parse(html[m.Index..end]) is { } table) paras.Add(new Para(BlockType.Body) { Table = table });
                    pos = end;
                    break;
                }
                case "nav" when !close && HasClass(attrs, "toc"):
                {
                    Close();
                    var end = html.IndexOf("</nav>", pos, StringComparison.OrdinalIgnoreCase);
                    pos = end < 0 ? html.Length : end + "</nav>".Length;
                    paras.Add(new Para(BlockType.Body) { Toc = true });
                    break;
                }
                default:
                    if (!Inline.Contains(name)) break;   // html, body, meta and the like carry nothing
                    if (open is null) Start(new Para(BlockType.Body), false);
                    inner.Append(m.Value);
                    break;
            }
        }
        Close();
        return paras;
    }

    private static Para Block(string name, string attrs, Stack<BlockType> lists)
    {
        var type = name switch
        {
            "h1" => BlockType.Title,
            "h2" => BlockType.H1,
            "h3" => BlockType.H2,
            "h4" or "h5" or "h6" => BlockType.H3,
            "blockquote" => BlockType.Quote,
            "li" => lists.Count > 0 ? lists.Peek() : BlockType.Bullet,
            _ => HasClass(attrs, "small") ? BlockType.Small
                : HasClass(attrs, "check") ? HasClass(attrs, "done") ? BlockType.Checked : BlockType.Check
                : HasClass(attrs, "callout") ? BlockType.Callout : BlockType.Body,
        };
        var style = (Attr(attrs, "style") ?? "").ToLowerInvariant();
        var align = Regex.Match(style, @"text-align\s*:\s*([a-z]+)").Groups[1].Value switch
        {
            "center" => TextAlign.Center,
            "right" or "end" => TextAlign.Right,
            _ => TextAlign.Left,
        };
        return new Para(type, align)
        {
            Back = Attr(attrs, "data-bg") is { } bg ? ParseColor(bg) : null,
            Callout = type == BlockType.Callout ? CalloutLook.Parse(attrs) : null,
        };
    }

    /// <summary>An attribute's value, entities decoded; null when the tag doesn't carry it.</summary>
    private static string? Attr(string attrs, string name)
    {
        var m = Regex.Match(attrs, "(?<![\\w-])" + Regex.Escape(name) + "\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s\"'>]+))", RegexOptions.IgnoreCase);
        return m.Success ? Decode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value) : null;
    }

    private static bool HasClass(string attrs, string cls) =>
        (Attr(attrs, "class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(cls, StringComparer.OrdinalIgnoreCase);

    // ---- inline ---------------------------------------------------------------------------------

    /// <summary>A run of inline html as text and the style ranges over it; br is a line break.</summary>
    public static (string Text, List<StyleRange> Styles) ParseInline(string html)
    {
        var sb = new StringBuilder();
        var styles = new List<StyleRange>();
        // Each open tag keeps its range, made when it opens and ended when it closes, so the list
        // stays in opening order: an inner colour comes after the outer one and wins.
        var stack = new List<(string Name, StyleRange? Range)>();
        var pos = 0;
        void Text(string raw) => sb.Append(Decode(raw).Replace('\u00A0', ' '));
        foreach (Match m in Tag().Matches(html))
        {
            if (m.Index > pos) Text(html[pos..m.Index]);
            pos = m.Index + m.Length;
            var name = m.Groups[2].Value.ToLowerInvariant();
            if (name == "br") { sb.Append('\n'); continue; }
            if (name is "img" or "hr" or "embed" or "wbr" or "input" or "meta" or "link") continue;
            if (m.Groups[1].Value != "/")
            {
                var fmt = FmtOf(name, m.Groups[3].Value);
                var range = fmt is null ? null : new StyleRange(fmt, sb.Length, sb.Length);
                if (range is not null) styles.Add(range);
                stack.Add((name, range));
                continue;
            }
            var at = stack.FindLastIndex(f => f.Name == name);
            if (at < 0) continue;
            for (var i = stack.Count - 1; i >= at; i--)
            {
                if (stack[i].Range is { } r) r.End = sb.Length;
                stack.RemoveAt(i);
            }
        }
        if (pos < html.Length) Text(html[pos..]);
        foreach (var (_, r) in stack) if (r is not null) r.End = sb.Length;
        styles.RemoveAll(s => s.End <= s.Start);
        return (sb.ToString(), styles);
    }

    private static Fmt? FmtOf(string name, string attrs)
    {
        var style = (Attr(attrs, "style") ?? "").ToLowerInvariant();
        int? Color(string css) => Regex.Match(style, css + "\\s*:\\s*([^;]+)") is { Success: true } c ? ParseColor(c.Groups[1].Value) : null;
        switch (name)
        {
            case "b" or "strong": return new Fmt(InlineStyle.Bold);
            case "i" or "em": return new Fmt(InlineStyle.Italic);
            case "u": return new Fmt(InlineStyle.Underline);
            case "s" or "strike" or "del": return new Fmt(InlineStyle.Strike);
            case "kbd":
                return new Fmt(InlineStyle.Secret, SecretColor: Attr(attrs, "data-c") is { } kc ? ParseColor(kc) : null,
                    Quick: Attr(attrs, "data-q") == "1");
            case "samp":
                return new Fmt(InlineStyle.Copy, SecretColor: Attr(attrs, "data-c") is { } sc ? ParseColor(sc) : null,
                    Partial: Attr(attrs, "data-p") == "1");
            case "a":
                return long.TryParse(Attr(attrs, "data-note"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var note)
                    ? new Fmt(NoteId: note) : null;
            case "mark":
                return Color("background(?:-color)?") is { } mark ? new Fmt(Mark: mark) : null;
            case "span":
            {
                var color = Color("(?<![\\w-])color");
                var size = Regex.Match(style, @"font-size\s*:\s*(\d+(?:\.\d+)?)px") is { Success: true } s
                    ? (int?)Math.Round(double.Parse(s.Groups[1].Value, CultureInfo.InvariantCulture)) : null;
                return color is null && size is null ? null : new Fmt(Color: color, Size: size);
            }
            default: return null;
        }
    }

    // ---- text -----------------------------------------------------------------------------------

    public static string Escape(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    public static string Decode(string s) => WebUtility.HtmlDecode(s);

    /// <summary>#rgb, #rrggbb or rgb(r, g, b) as ARGB with full alpha; null when it can't be read.</summary>
    public static int? ParseColor(string s)
    {
        s = s.Trim().ToLowerInvariant();
        uint rgb;
        if (s.StartsWith('#') && s.Length is 4 or 7 && uint.TryParse(s[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex))
            rgb = s.Length == 7 ? hex : ((hex >> 8) & 0xF) * 0x110000 + ((hex >> 4) & 0xF) * 0x1100 + (hex & 0xF) * 0x11;
        else if (Rgb().Match(s) is { Success: true } m)
            rgb = (uint)Math.Min(255, int.Parse(m.Groups[1].Value)) << 16 | (uint)Math.Min(255, int.Parse(m.Groups[2].Value)) << 8
                | (uint)Math.Min(255, int.Parse(m.Groups[3].Value));
        else return null;
        return unchecked((int)(0xFF000000 | rgb));
    }

    /// <summary>Plain text without the U+2063 marks around its hidden passwords.</summary>
    public static string WithoutMarks(string s) => s.Replace(SecretMark.ToString(), "");

    /// <summary>Plain text with each marked hidden password drawn as the mask, as search shows it.</summary>
    public static string HideSecrets(string s)
    {
        if (!s.Contains(SecretMark)) return s;
        var sb = new StringBuilder(s.Length);
        var inSecret = false;
        foreach (var ch in s)
        {
            if (ch == SecretMark) { inSecret = !inSecret; if (inSecret) sb.Append(Mask); continue; }
            if (!inSecret) sb.Append(ch);
        }
        return sb.ToString();
    }
}
