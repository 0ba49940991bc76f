/*
 * Builds the sign-in and welcome screens from code-made WinUI elements: an icon tile, a centred
 * page, capsule buttons and note text. Page stacks a top element, a heading, an optional line and
 * the caller's parts in one column, then overlays a version colophon. Every colour is read from
 * Theme when an element is built, so a later change of Theme.Look or Theme.Dark only shows on
 * elements built afterwards.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using HAlign = Microsoft.UI.Xaml.HorizontalAlignment;

namespace Melsanex.X2.Windows.Look;

/// <summary>
/// The sign-in gate and welcome screen: one icon tile, centred actions,
/// calm copy.
/// </summary>
public static class Gate
{
    /// <summary>The running build's version, "1.2.3", for the screens' colophon.</summary>
    public static string Version =>
        typeof(Gate).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "";

    /// <summary>
    /// A 112-pixel rounded square with a diagonal gradient from Accent to a second colour chosen by
    /// Theme.Dark, centring a 54-pixel circle (radius 27, half its side) in Surface that holds the
    /// glyph.
    /// </summary>
    public static FrameworkElement Tile(string glyph) => new Border
    {
        Width = 112, Height = 112, CornerRadius = new(34),
        HorizontalAlignment = HAlign.Center,
        Background = new Microsoft.UI.Xaml.Media.LinearGradientBrush
        {
            StartPoint = new(0, 0), EndPoint = new(1, 1),
            GradientStops =
            {
                new() { Color = Theme.Accent, Offset = 0 },
                new() { Color = Theme.Dark ? Theme.FromArgb(0xFF2A3F7A) : Theme.FromArgb(0xFFB59CF5),
                    Offset = 1 },
            },
        },
        Child = new Border
        {
            Width = 54, Height = 54, CornerRadius = new(27),
            Background = Theme.Brush(Theme.Surface),
            HorizontalAlignment = HAlign.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = new FontIcon
            {
                Glyph = glyph, FontSize = 24, FontFamily = Theme.Icons,
                Foreground = Theme.Brush(Theme.Ink),
                HorizontalAlignment = HAlign.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        },
    };

    /// <summary>
    /// Parts keep their given order; with none, the empty column is still added and keeps its
    /// 26-pixel top margin.
    /// </summary>
    public static Grid Page(FrameworkElement top, string heading, string line, params UIElement[] parts)
    {
        var stack = new StackPanel
        {
            MaxWidth = 440, HorizontalAlignment = HAlign.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new(24, 24, 24, 56),
        };
        // This overwrites the alignment on the caller's own element rather than on a copy.
        top.HorizontalAlignment = HAlign.Center;
        stack.Children.Add(top);
        stack.Children.Add(new TextBlock
        {
            Text = heading, FontSize = 26, FontWeight = FontWeights.ExtraBold,
            FontFamily = Theme.Display, Foreground = Theme.Brush(Theme.Ink),
            TextAlignment = TextAlignment.Center, HorizontalAlignment = HAlign.Center,
            TextWrapping = TextWrapping.Wrap, Margin = new(0, 22, 0, 0),
        });
        // A null or empty line adds no subtitle, so the parts column sits directly under the
        // heading.
        if (!string.IsNullOrEmpty(line)) stack.Children.Add(new TextBlock
        {
            Text = line, FontSize = 14, FontFamily = Theme.Display,
            Foreground = Theme.Brush(Theme.Muted), TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HAlign.Center, TextWrapping = TextWrapping.Wrap,
            LineHeight = 21, Margin = new(0, 8, 0, 0),
        });
        var col = new StackPanel { Spacing = 12, Margin = new(0, 26, 0, 0) };
        foreach (var p in parts) col.Children.Add(p);
        stack.Children.Add(col);
        var grid = new Grid();
        // The stack and the colophon share the grid's single cell, so the colophon is drawn over
        // the same area as the content.
        grid.Children.Add(stack);
        // Bottom-aligned and not hit-testable, so clicks pass through it to the content beneath;
        // an empty Version leaves the text ending in "Beta ".
        grid.Children.Add(new TextBlock                 // colophon: the running version
        {
            Text = "X2 Notes for Windows  ·  Beta " + Version, FontSize = 12,
            FontFamily = Theme.Display, Foreground = Theme.Brush(Theme.Faint),
            HorizontalAlignment = HAlign.Center, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new(0, 0, 0, 18), IsHitTestVisible = false,
        });
        return grid;
    }

    /// <summary>The big capsule call-to-action. Accent-filled for the main one,
    /// a quiet neutral otherwise.</summary>
    public static Button Pill(string label, string glyph, bool main, Action onClick)
    {
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HAlign.Center,
        };
        // The main pill uses white ink on the Accent fill, the others AccentDeep on Surface; the
        // icon and the label share this ink.
        var ink = main ? Microsoft.UI.Colors.White : Theme.AccentDeep;
        // A null glyph gives a label-only pill.
        if (glyph is not null) content.Children.Add(new FontIcon
        {
            Glyph = glyph, FontSize = 16, FontFamily = Theme.Icons,
            Foreground = Theme.Brush(ink),
        });
        content.Children.Add(new TextBlock
        {
            Text = label, FontSize = 15, FontWeight = FontWeights.Bold,
            Foreground = Theme.Brush(ink),
        });
        // A corner radius of 25 is half the 50-pixel minimum height, so a pill at that height has
        // fully round ends.
        var button = new Button
        {
            Content = content, HorizontalAlignment = HAlign.Stretch,
            HorizontalContentAlignment = HAlign.Center, MinHeight = 50,
            CornerRadius = new(25), Padding = new(24, 12, 24, 12),
            BorderThickness = new(0),
            Background = Theme.Brush(main ? Theme.Accent : Theme.Surface),
        };
        // Both event arguments are discarded and onClick runs on every click.
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Returns a styled TextBlock with no text for the caller to fill; a null colour falls back to
    /// Muted, read at the time of the call.
    /// </summary>
    public static TextBlock Note(global::Windows.UI.Color? color = null) => new()
    {
        FontSize = 13, FontFamily = Theme.Display, Foreground = Theme.Brush(color ?? Theme.Muted),
        TextAlignment = TextAlignment.Center, HorizontalAlignment = HAlign.Center,
        TextWrapping = TextWrapping.Wrap,
    };
}
