/*
 * Checks the stored note HTML. NoteHtml parses it into paragraphs with block types, alignment,
 * colours and inline style runs, and NoteWriter writes them back. The main rule is that canonical
 * HTML comes through a parse and a write unchanged, while HTML from a browser is rewritten into
 * that canonical form. Colour parsing, hidden-password marks and tables with merged cells and
 * column totals are checked separately.
 */
using Melsanex.X2.Core.Notes;

namespace Melsanex.X2.Core.Tests;

public class NoteFormatTests
{
    // Every block and inline style of the stored format, as NoteWriter writes it.
    private const string Canonical =
        "<h1>Title</h1><h2 style=\"text-align:center\">Head</h2><h3>Sub</h3><h4 style=\"text-align:right\" data-bg=\"#ffeeaa\">Minor</h4>"
        + "<p>Body <b>bold</b> <i>it</i> <u>un</u> <s>gone</s> <kbd data-c=\"#112233\" data-q=\"1\">pw</kbd> "
        + "<samp data-c=\"#445566\" data-p=\"1\">chip</samp> <a data-note=\"42\">link</a> <mark style=\"background:#FFFF00\">mk</mark> "
        + "<span style=\"color:#FF0000\">red</span> <span style=\"font-size:18px\">big</span> a &amp; b &lt; c</p>"
        + "<p class=\"small\">small</p><p class=\"check\">todo</p><p class=\"check done\">done</p>"
        + "<p class=\"callout\" data-i=\"⚠️\" data-c=\"red\" data-n=\"1\">careful</p>"
        + "<blockquote>quote</blockquote><ul><li>one</li><li>two</li></ul><ol><li>first</li></ol><p></p>"
        + "<img src=\"img_a.png\" data-w=\"0.5\" data-x=\"0.25\" data-r=\"90\"><hr>"
        + "<embed class=\"file\" src=\"pdf_x.pdf\" data-name=\"Report &amp; more.pdf\" data-size=\"1234\">"
        + "<table class=\"x2\" data-w=\"1,2\" data-t=\"t,n\" data-head=\"row\"><tr><th>Item</th><th>Cost</th></tr>"
        + "<tr><td>A</td><td>$1,200.50</td></tr></table><nav class=\"toc\"></nav>";

    [Fact]
    public void CanonicalHtmlReadsBackToEveryBlockAndIsUnchanged()
    {
        // Heading levels shift by one: h1 reads as Title, h2 as H1, h3 as H2 and h4 as H3. The
        // empty p is the fourteenth block, Body.
        var paras = NoteHtml.Parse(Canonical);
        Assert.Equal(
            [BlockType.Title, BlockType.H1, BlockType.H2, BlockType.H3, BlockType.Body, BlockType.Small, BlockType.Check,
             BlockType.Checked, BlockType.Callout, BlockType.Quote, BlockType.Bullet, BlockType.Bullet, BlockType.Number, BlockType.Body],
            paras.Take(14).Select(p => p.Type));
        Assert.Equal(TextAlign.Center, paras[1].Align);
        // data-bg #ffeeaa becomes an ARGB int with full alpha.
        Assert.Equal(unchecked((int)0xFFFFEEAA), paras[3].Back);
        // data-n="1" reads as true.
        Assert.Equal(new CalloutLook("⚠️", "red", true), paras[8].Callout);
        // Built from data-w, data-x and data-r, in that order.
        Assert.Equal(new ImageLayout(.5f, .25f, 90f), paras[14].ImageLayout);
        Assert.True(paras[15].Divider);
        Assert.Equal(new Attached("pdf_x.pdf", "Report & more.pdf", 1234), paras[16].File);
        Assert.Equal(2, paras[17].Table!.ColCount);
        Assert.True(paras[18].Toc);

        var body = paras[4];
        // Inline tags leave only their text, and &amp; and &lt; decode to & and <.
        Assert.StartsWith("Body bold it un gone pw chip link mk red big a & b < c", body.Text);
        var secret = body.Styles.Single(s => s.Fmt.Inline == InlineStyle.Secret);
        Assert.Equal("pw", body.Text[secret.Start..secret.End]);
        Assert.True(secret.Fmt.Quick);
        Assert.Equal(unchecked((int)0xFF112233), secret.Fmt.SecretColor);
        Assert.Contains(body.Styles, s => s.Fmt.NoteId == 42);
        Assert.Contains(body.Styles, s => s.Fmt.Size == 18);

        Assert.Equal(Canonical, NoteWriter.ToHtml(paras));
        // Canonical applied to canonical HTML changes nothing.
        Assert.Equal(Canonical, NoteWriter.Canonical(Canonical));
    }

    [Fact]
    public void BrowserHtmlComesOutCanonical()
    {
        var browser = "Hello&nbsp;world<div><strong>bold</strong> and <em>it</em></div><div><br></div>"
            + "<div><span style=\"font-family: Arial\">plain</span> <span style=\"color: rgb(255, 0, 0);\">red</span></div>"
            + "<p>line<br>break<br></p><ul><li><p>item</p></li></ul>last<br>";
        // Expected rewrites: &nbsp; becomes a space and each div becomes a p. strong and em become
        // b and i, and a div holding only br becomes an empty p. A font-family span is unwrapped
        // and rgb() becomes upper-case hex. A br inside a p becomes a newline and a trailing br is
        // dropped. A p inside li is unwrapped, and loose trailing text gets its own p.
        Assert.Equal("<p>Hello world</p><p><b>bold</b> and <i>it</i></p><p></p><p>plain <span style=\"color:#FF0000\">red</span></p>"
            + "<p>line\nbreak</p><ul><li>item</li></ul><p>last</p>", NoteWriter.Canonical(browser));

        // Chromium puts a list made on a line inside that line's p; a centred line keeps its hidden password.
        Assert.Equal("<p>first</p><ol><li>second</li></ol><p style=\"text-align:center\">pw <kbd>secret</kbd> here</p>",
            NoteWriter.Canonical("<p>first</p><p><ol><li>second</li></ol></p><p style=\"text-align: center;\">pw <kbd>secret</kbd> here</p>"));
    }

    [Fact]
    public void InlineNestingKeepsTheInnerColourAndDecodesEntities()
    {
        // The inner span's colour replaces the outer one for its text, so the styles become two
        // flat runs instead of nested ones.
        var (text, styles) = NoteHtml.ParseInline("<span style=\"color:#00f\">a<span style=\"color:#f00\">b</span></span>&#x41;&quot;");
        Assert.Equal("abA\"", text);
        var html = new System.Text.StringBuilder();
        NoteWriter.AppendInline(text, styles, html, true);
        // #00f widens to #0000FF, and the decoded quote is escaped again as &quot;.
        Assert.Equal("<span style=\"color:#0000FF\">a</span><span style=\"color:#FF0000\">b</span>A&quot;", html.ToString());
    }

    [Fact]
    public void ColoursSecretsAndMarks()
    {
        // A three-digit hex colour doubles each digit and gets alpha FF. Spaces around rgb() are
        // allowed, and a colour name or five-digit hex gives null.
        Assert.Equal(unchecked((int)0xFFAABBCC), NoteHtml.ParseColor("#abc"));
        Assert.Equal(unchecked((int)0xFF0A0B0C), NoteHtml.ParseColor(" rgb(10, 11, 12) "));
        Assert.Null(NoteHtml.ParseColor("red"));
        Assert.Null(NoteHtml.ParseColor("#12345"));

        var plain = NoteWriter.Plain("<p>user <kbd>hunter2</kbd> ok</p>");
        // Plain marks hidden text with U+2063 on each side, so WithoutMarks and HideSecrets can
        // find it.
        Assert.Equal("user \u2063hunter2\u2063 ok", plain);
        Assert.Equal("user hunter2 ok", NoteHtml.WithoutMarks(plain));
        // Here seven hidden characters become six dots, so the mask doesn't follow the length.
        Assert.Equal("user •••••• ok", NoteHtml.HideSecrets(plain));
    }

    [Fact]
    public void TablesReadMergedCellsAndSumTheirColumns()
    {
        var t = TableData.Parse("<table><tr><th>Item</th><th>Cost</th></tr><tr><td colspan=\"2\">Both</td></tr>"
            + "<tr><td>A</td><td>$1,200.50 each</td></tr><tr><td rowspan=\"2\">B</td><td>3</td></tr><tr><td>x</td></tr></table>")!;
        // The colspan in row 1 covers cell [1][1]. B's rowspan covers [4][0], so x lands in column
        // 1.
        Assert.True(t.HeaderRow);
        Assert.Equal(2, t.ColCount);
        Assert.True(t.Rows[1][1].Covered);
        Assert.True(t.Rows[4][0].Covered);
        Assert.Equal("x", t.Rows[4][1].Plain);
        // Column 1 sums 1200.50 (from '$1,200.50 each') and 3 to give 1203.5. The currency sign,
        // the thousands comma and the trailing word are allowed, and the header and covered cell
        // don't count. Column 0 has no numbers, so its total is null.
        Assert.Equal(1203.5, t.Total(1));
        Assert.Null(t.Total(0));
        // Cells are joined with two spaces and rows with newlines. Covered cells add nothing.
        Assert.Equal("Item  Cost\nBoth\nA  $1,200.50 each\nB  3\nx", t.Plain());
        Assert.Null(TableData.Parse("<p>no table</p>"));
        // Writing the table out and parsing it again keeps its plain text.
        Assert.Equal(t.Plain(), TableData.Parse(NoteWriter.TableHtml(t))!.Plain());
    }
}
