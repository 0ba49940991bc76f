/*
 * Reads a picture's layout from data-w, data-x and data-r attribute text, starting from defaults
 * and overriding each value that parses.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Melsanex.X2.Core.Notes;

/// <summary>How a picture is laid out in a note.</summary>
public sealed partial record ImageLayout(float Width = 1f, float X = .5f, float Rotation = 0f)
{
    [GeneratedRegex("data-([wxr])\\s*=\\s*\"([^\"]*)\"")] private static partial Regex Attr();

    /// <summary>Read back from the data-w / data-x / data-r attributes.</summary>
    public static ImageLayout Parse(string attrs)
    {
        var l = new ImageLayout(1f, .5f, 0f);
        foreach (Match m in Attr().Matches(attrs))
        {
            // A value that doesn't parse is skipped, so the earlier or default value stays.
            if (!float.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) continue;
            // A later duplicate attribute wins; rotation wraps into 0 to 360, so -90 gives ((-90 %
            // 360) + 360) % 360 = 270.
            l = m.Groups[1].Value switch
            {
                "w" => l with { Width = Math.Clamp(v, .1f, 1f) },
                "x" => l with { X = Math.Clamp(v, 0f, 1f) },
                _ => l with { Rotation = ((v % 360f) + 360f) % 360f },
            };
        }
        return l;
    }
}
