using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Melsanex.X2.Windows.Look;

/// <summary>
/// The page frame: a toolbar across the top (Back · Home … centre title …
/// actions) and the body below. Carries only what every screen shares; a
/// screen supplies its title, its actions and its body.
/// </summary>
public static class PageFrame
{
    /// <param name="scroll">Give the body its own scroll viewer.</param>
    public static Grid Build(
        MainWindow w, UIElement title, UIElement body,
        IEnumerable<UIElement> actions = null, bool home = true,
        double maxWidth = 1100, bool scroll = true, Thickness? padding = null)
    {
        // Row 0 sizes to the toolbar; row 1 takes the rest for the body.
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // One bar across the top, title centred: Back · Home … title … actions.
        var bar = new Grid
        {
            Padding = new Thickness(20, 14, 20, 10),
            ColumnSpacing = 10,
        };
        // Auto, star, auto: the star column takes whatever the two sides leave, so the title
        // centres in that gap rather than in the window.
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Back appears only when the window has somewhere to go back to.
        if (w.CanGoBack)
            left.Children.Add(Ui.Round("\uE72B", "Back (Esc)", w.Back));
        // Home needs both the flag and an open vault; without a vault it is never shown.
        if (home && w.Vault is not null)
            left.Children.Add(Ui.Round("\uE80F", "Home", w.GoHome));
        bar.Children.Add(left);

        // The title centres in the space the two sides leave.
        if (title is not null)
        {
            // Only a FrameworkElement can be vertically centred here.
            if (title is FrameworkElement tf) tf.VerticalAlignment = VerticalAlignment.Center;
            // This cast throws for a title that is not a FrameworkElement.
            Grid.SetColumn((FrameworkElement)title, 1);
            bar.Children.Add(title);
        }

        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // A null action list gives an empty right column, which still occupies column 2.
        foreach (var a in actions ?? Enumerable.Empty<UIElement>()) right.Children.Add(a);
        Grid.SetColumn(right, 2);
        bar.Children.Add(right);
        grid.Children.Add(bar);

        // The wrapper caps width at maxWidth; the default padding leaves 40 at the bottom for
        // scrolling past the last item.
        body = new Border
        {
            Child = body, MaxWidth = maxWidth,
            Padding = padding ?? new Thickness(24, 6, 24, 40),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Horizontal scrolling is off, so content gets the viewport width and wraps instead of
        // scrolling sideways.
        UIElement area = scroll ? new ScrollViewer
        {
            Content = body,
            HorizontalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        } : body;
        // Both ScrollViewer and Border are FrameworkElements, so this cast always holds.
        Grid.SetRow((FrameworkElement)area, 1);
        grid.Children.Add(area);
        return grid;
    }

    /// <summary>A bold page heading for the toolbar.</summary>
    public static TextBlock Title(string s) => new()
    {
        Text = s, FontSize = 20, FontWeight = FontWeights.SemiBold,
        Foreground = Theme.Brush(Theme.Ink), FontFamily = Theme.Display,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    /// <summary>A small grouped-header section label, like iOS grouped lists.</summary>
    public static TextBlock Section(string s) => new()
    {
        Text = s, FontSize = 13, FontWeight = FontWeights.SemiBold,
        Foreground = Theme.Brush(Theme.Muted), CharacterSpacing = 40,
        Margin = new Thickness(2, 18, 0, 8),
    };
}
