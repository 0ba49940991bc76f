using System.Text.RegularExpressions;

namespace Melsanex.X2.Core.Notes;

/// <summary>How a callout box looks.</summary>
public sealed partial record CalloutLook(string Icon = "💡", string Color = CalloutColors.Default, bool Start = false)
{
    [GeneratedRegex("data-i\\s*=\\s*\"([^\"]*)\"")] private static partial Regex IconAttr();

    [GeneratedRegex("data-c\\s*=\\s*\"([^\"]*)\"")] private static partial Regex ColorAttr();

    /// <summary>Whether this line belongs to the same box as another (same colour and icon).</summary>
    public bool SameBox(CalloutLook other) => Icon == other.Icon && Color == other.Color;

    /// <summary>Read back from the data-i / data-c / data-n attributes (older data takes the defaults).</summary>
    public static CalloutLook Parse(string attrs)
    {
        string? icon = IconAttr().Match(attrs) is { Success: true } im ? NoteHtml.Decode(im.Groups[1].Value) : null;
        // Caps the icon at 16 UTF-16 code units; this can split a surrogate pair in a long emoji
        // sequence.
        if (icon is not null && icon.Length > 16) icon = icon[..16];
        // Unknown colour keys fall back to blue rather than being kept.
        var color = ColorAttr().Match(attrs) is { Success: true } cm && CalloutColors.Keys.Contains(cm.Groups[1].Value) ? cm.Groups[1].Value : CalloutColors.Default;
        // A blank or whitespace-only icon falls back to the default; Start is set only by the
        // exact text data-n="1".
        return new(string.IsNullOrWhiteSpace(icon) ? "💡" : icon, color, attrs.Contains("data-n=\"1\""));
    }
}
