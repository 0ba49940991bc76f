using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Melsanex.X2.Windows.Look;

/// <summary>
/// The palette and the fonts. Colour resolves at runtime through
/// <see cref="Look"/> and <see cref="Dark"/>.
/// </summary>
public static class Theme
{
    /// <summary>
    /// Selects between the two-way palettes (Pick) and the element theme; it is separate from Look,
    /// so the two can disagree.
    /// </summary>
    public static bool Dark { get; set; }

    /// <summary>The backdrop: "light", "dark", "paper", "dusk" or "black".</summary>
    public static string Look { get; set; } = "light";

    /// <summary>
    /// Two-way choice for hues that only distinguish dark from light, whatever the Look.
    /// </summary>
    private static global::Windows.UI.Color Pick(uint light, uint dark)
        => FromArgb(Dark ? dark : light);

    // Picks by Look; anything unknown takes the light value.
    private static global::Windows.UI.Color Pick5(uint light, uint dark, uint paper,
        uint dusk, uint black) => FromArgb(
            Look == "dark" ? dark : Look == "paper" ? paper : Look == "dusk" ? dusk
            : Look == "black" ? black : light);

    // Splits an 0xAARRGGBB value into its channels.
    public static global::Windows.UI.Color FromArgb(uint argb) => global::Windows.UI.Color.FromArgb(
        (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    /// <summary>
    /// Lets negative int literals such as unchecked ARGB values reuse the uint split by
    /// reinterpreting the bits.
    /// </summary>
    public static global::Windows.UI.Color FromArgb(int argb) => FromArgb((uint)argb);

    /// <summary>
    /// Each property reads Look on every access, so callers must re-read after a backdrop change.
    /// </summary>
    public static global::Windows.UI.Color Ground => Pick5(0xFFF4EFFE, 0xFF101216, 0xFFF6F1E7, 0xFF1E1C1A, 0xFF000000);
    public static global::Windows.UI.Color Surface => Pick5(0xFFFFFFFF, 0xFF1C1F26, 0xFFFFFBF2, 0xFF2A2724, 0xFF161616);
    public static global::Windows.UI.Color Raised => Pick5(0xFFF1ECFC, 0xFF2A2F3A, 0xFFEFE8DA, 0xFF36322D, 0xFF222222);
    public static global::Windows.UI.Color Ink => Pick5(0xFF1E1530, 0xFFF2F3F5, 0xFF2E2A24, 0xFFE8E2D6, 0xFFD6D6D6);
    public static global::Windows.UI.Color Muted => Pick5(0xFF6B6380, 0xFFA3A8B4, 0xFF6B6358, 0xFFA39B8E, 0xFF8C8C8C);
    public static global::Windows.UI.Color Faint => Pick5(0xFF8E86A3, 0xFF7D8290, 0xFF8A8275, 0xFF7F776B, 0xFF6A6A6A);
    public static global::Windows.UI.Color Line => Pick5(0xFFE6DEF7, 0xFF2C313B, 0xFFE6DFD0, 0xFF38342F, 0xFF242424);
    public static global::Windows.UI.Color Outline => Pick5(0xFFB6A3E8, 0xFF3A404D, 0xFFC9BFAB, 0xFF4A453E, 0xFF333333);
    public static global::Windows.UI.Color Accent => Pick5(0xFF6D3FD9, 0xFF4D7DF0, 0xFF5B3CC4, 0xFF5F7FE0, 0xFF4D7DF0);
    public static global::Windows.UI.Color AccentDeep => Pick5(0xFF4F28A8, 0xFFA9C0FF, 0xFF43299A, 0xFFB4C4FA, 0xFFA9C0FF);
    public static global::Windows.UI.Color AccentTint => Pick5(0xFFEFE8FF, 0xFF1F2B48, 0xFFECE4F7, 0xFF2C3350, 0xFF17233F);

    /// <summary>The destructive hue.</summary>
    public static global::Windows.UI.Color Danger => Pick(0xFFB3261E, 0xFFFF8A80);

    /// <summary>The hue for secrets.</summary>
    public static global::Windows.UI.Color Secret => Pick(0xFFE9DFFF, 0xFF3A3360);

    /// <summary>A chip's colour.</summary>
    public static global::Windows.UI.Color Chip => Pick(0xFFDDF3E6, 0xFF1F3A2C);

    /// <summary>
    /// A new brush on every call; brushes do not follow later palette changes.
    /// </summary>
    public static SolidColorBrush Brush(global::Windows.UI.Color c) => new(c);

    /// <summary>Pin a subtree to the palette, so hardcoded ink still reads.</summary>
    public static void Apply(FrameworkElement root)
    {
        // Sets the system theme for the subtree so built-in controls match the hardcoded palette
        // colours.
        root.RequestedTheme = Dark ? ElementTheme.Dark : ElementTheme.Light;
        // Only panels get the Ground backdrop; other roots keep their own background.
        if (root is Microsoft.UI.Xaml.Controls.Panel p) p.Background = Brush(Ground);
    }

    /// <summary>Whichever ink reads over this background (perceived brightness split).</summary>
    public static global::Windows.UI.Color OnColor(global::Windows.UI.Color back)
    {
        // Weighted 0.299/0.587/0.114 sum of the 0–255 channels. Pure yellow gives about 226, so
        // dark ink is used; pure blue gives about 29, so white is used.
        var lum = 0.299 * back.R + 0.587 * back.G + 0.114 * back.B;
        return lum > 150 ? FromArgb(0xFF1E1530) : Microsoft.UI.Colors.White;
    }

    /// <summary>The reading face (Inter, with Segoe UI behind it).</summary>
    public static FontFamily Reading { get; } = new("ms-appx:///Assets/Fonts/inter_regular.ttf#Inter, Segoe UI Variable Text, Segoe UI");

    /// <summary>System sans for display and large text.</summary>
    public static FontFamily Display { get; } = new("Segoe UI Variable Display, Segoe UI");

    public static FontFamily Icons { get; } = new("Segoe Fluent Icons, Segoe MDL2 Assets");
}
