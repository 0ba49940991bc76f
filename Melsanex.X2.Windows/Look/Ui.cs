/*
 * Builds WinUI elements that take their colours, fonts and corner radii from Theme, so screens can
 * assemble controls in code by calling these static methods. The button builders attach the
 * caller's Action to Click, while Pill goes through Clickable to give a plain Border tap, keyboard
 * and hover behaviour. The other helpers copy text to the clipboard with a toast, decode photo
 * bytes from VaultSession into a BitmapImage, and turn timestamps and byte counts into short
 * display strings.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Melsanex.X2.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;

namespace Melsanex.X2.Windows.Look;

/// Small builders for the Melsanex look.
public static class Ui
{
    /// Text in the app's fonts.
    public static TextBlock Text(string s, double size = 14, bool bold = false, global::Windows.UI.Color? color = null, FontFamily? font = null) => new()
    {
        Text = s, FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = Theme.Brush(color ?? Theme.Ink),
        FontFamily = font ?? Theme.Display,
        TextWrapping = TextWrapping.Wrap,
    };

    /// A symbol from the app's icon font.
    public static FontIcon Icon(string glyph, double size = 16, global::Windows.UI.Color? color = null) => new()
    {
        Glyph = glyph, FontSize = size, FontFamily = Theme.Icons, Foreground = Theme.Brush(color ?? Theme.Ink),
    };

    /// A rounded surface card.
    public static Border Card(UIElement child, double radius = 18, Thickness? padding = null, global::Windows.UI.Color? back = null) => new()
    {
        Child = child, CornerRadius = new CornerRadius(radius), Padding = padding ?? new Thickness(16),
        Background = Theme.Brush(back ?? Theme.Surface), BorderBrush = Theme.Brush(Theme.Line), BorderThickness = new Thickness(1),
    };

    /// The dark pill button.
    public static Button Primary(string label, Action onClick)
    {
        // The label is always white on the Accent background, and a zero border leaves the rounded
        // fill as the only outline.
        var b = new Button
        {
            Content = new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Foreground = Theme.Brush(Colors.White) },
            Background = Theme.Brush(Theme.Accent), CornerRadius = new CornerRadius(22),
            Padding = new Thickness(22, 10, 22, 10), BorderThickness = new Thickness(0),
        };
        // The Action gets no sender or event arguments, so any state it needs must be captured by
        // the caller.
        b.Click += (_, _) => onClick();
        return b;
    }

    /// A quiet pill with an optional icon.
    public static Button Quiet(string label, Action onClick, string? glyph = null)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The icon appears only when a glyph is given, in the same AccentDeep colour as the label.
        if (glyph != null) row.Children.Add(Icon(glyph, 14, Theme.AccentDeep));
        row.Children.Add(new TextBlock { Text = label, Foreground = Theme.Brush(Theme.AccentDeep), FontWeight = FontWeights.SemiBold });
        var b = new Button
        {
            Content = row, Background = Theme.Brush(Theme.AccentTint), CornerRadius = new CornerRadius(20),
            Padding = new Thickness(16, 8, 16, 8), BorderThickness = new Thickness(0),
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// A round surface button holding one glyph (close, sun, back…).
    public static Button Round(string glyph, string tip, Action onClick)
    {
        // A 40×40 size with radius 20 makes a circle, and zero padding keeps the glyph centred.
        var b = new Button
        {
            Content = Icon(glyph), Width = 40, Height = 40, CornerRadius = new CornerRadius(20), Padding = new Thickness(0),
            Background = Theme.Brush(Theme.Surface), BorderBrush = Theme.Brush(Theme.Line), BorderThickness = new Thickness(1),
        };
        // The glyph is the button's only content, so the tooltip is the only text that names its
        // action.
        ToolTipService.SetToolTip(b, tip);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// A status pill: a coloured dot and a sentence.
    public static Border Pill(string text, global::Windows.UI.Color back, global::Windows.UI.Color? dot = null, Action? onClick = null)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // The pattern unwraps the nullable colour, so a null dot leaves a text-only pill.
        if (dot is { } d) row.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = Theme.Brush(d) });
        row.Children.Add(new TextBlock { Text = text, FontSize = 13, Foreground = Theme.Brush(Theme.Ink) });
        var b = new Border
        {
            Child = row, Background = Theme.Brush(back), CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 5, 12, 5),
        };
        // Without onClick the pill stays a plain Border with no tap, key or hover handling.
        if (onClick != null) Clickable(b, onClick);
        return b;
    }

    /// Clicks and keyboard on anything, with a light fade while the pointer is over it.
    public static T Clickable<T>(T e, Action onClick) where T : FrameworkElement
    {
        // Marking Tapped as handled keeps a parent that also listens for taps from running its own
        // action.
        e.IsTapEnabled = true;
        e.Tapped += (_, a) => { a.Handled = true; onClick(); };
        // Only a Control can be a tab stop, so this step is skipped for a Border such as a pill.
        if (e is Control c) c.IsTabStop = true;
        // The fade always returns to 1 on exit, not to any opacity the caller set earlier.
        e.PointerEntered += (_, _) => e.Opacity = 0.88;
        e.PointerExited += (_, _) => e.Opacity = 1;
        e.KeyDown += (_, a) =>
        {
            // Enter and Space run the same action as a tap and are marked handled.
            if (a.Key == global::Windows.System.VirtualKey.Enter || a.Key == global::Windows.System.VirtualKey.Space)
            { a.Handled = true; onClick(); }
        };
        return e;
    }

    public static void Copy(string text, string what = "Copied")
    {
        var p = new DataPackage(); p.SetText(text);
        Clipboard.SetContent(p);
        // The text is copied first, so a null window only drops the toast, not the copy.
        App.Window?.Toast(what);
    }

    /// Decodes a photo into an image source, or null when it is missing.
    public static async Task<BitmapImage?> ImageAsync(VaultSession vault, string name, int decodeWidth = 0)
    {
        var bytes = await vault.ReadMediaAsync(name);
        // A null result from ReadMediaAsync gives a null image; otherwise decoding goes to the
        // byte overload.
        return bytes == null ? null : await ImageAsync(bytes, decodeWidth);
    }

    public static async Task<BitmapImage> ImageAsync(byte[] bytes, int decodeWidth = 0)
    {
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(bytes.AsBuffer());
        // Writing leaves the position at the end, so without this rewind the decoder would start
        // past the data.
        stream.Seek(0);
        var img = new BitmapImage();
        // Zero or a negative width decodes at full size, while a positive width scales the decode
        // down to save memory for thumbnails.
        if (decodeWidth > 0) img.DecodePixelWidth = decodeWidth;
        await img.SetSourceAsync(stream);
        return img;
    }

    /// "Today, 3:15 PM" style of the shared date line.
    public static string When(long millis)
    {
        // Zero or negative means no timestamp, which shows as an empty string.
        if (millis <= 0) return "";
        var d = DateTimeOffset.FromUnixTimeMilliseconds(millis).ToLocalTime();
        var now = DateTimeOffset.Now;
        if (d.Date == now.Date) return "Today, " + d.ToString("h:mm tt");
        if (d.Date == now.Date.AddDays(-1)) return "Yesterday, " + d.ToString("h:mm tt");
        // Dates in the current year keep the time, such as "3 Mar, 2:05 PM"; older dates show day,
        // month and year without a time.
        return d.Year == now.Year ? d.ToString("d MMM, h:mm tt") : d.ToString("d MMM yyyy");
    }

    public static string Size(long bytes)
    {
        if (bytes <= 0) return "";
        // Integer division floors to whole KB with a minimum of 1, so 300 bytes and 1536 bytes
        // both give "1 KB"; 1,572,864 bytes gives "1.5 MB".
        if (bytes < 1024 * 1024) return $"{Math.Max(1, bytes / 1024)} KB";
        return $"{bytes / 1024.0 / 1024.0:0.#} MB";
    }
}
