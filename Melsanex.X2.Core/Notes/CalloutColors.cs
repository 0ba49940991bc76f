namespace Melsanex.X2.Core.Notes;

/// <summary>The callout box palette (9 colours): key / name / background / dark background.</summary>
public static class CalloutColors
{
    /// <summary>The colour of a newly made box, and of one whose colour can't be read.</summary>
    public const string Default = "blue";

    /// <summary>
    /// Back is the light-theme ARGB and Dark the dark-theme ARGB, all fully opaque; the first entry
    /// is the fallback colour.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Name, uint Back, uint Dark)> All =
    [
        ("blue", "Blue", 0xFFE4F0FB, 0xFF1C2C40),
        ("gray", "Grey", 0xFFF1F1EF, 0xFF2A2A2E),
        ("brown", "Brown", 0xFFF4EEEE, 0xFF35291F),
        ("orange", "Orange", 0xFFFBECDD, 0xFF3D2A17),
        ("yellow", "Yellow", 0xFFFBF3DB, 0xFF39321A),
        ("green", "Green", 0xFFE6F3EA, 0xFF1B3324),
        ("purple", "Purple", 0xFFEFE8FF, 0xFF2C2440),
        ("pink", "Pink", 0xFFFAE8F1, 0xFF3A2130),
        ("red", "Red", 0xFFFDEBEC, 0xFF3E1E20),
    ];

    /// <summary>
    /// Built once from All, so the parser accepts exactly the keys listed there.
    /// </summary>
    public static readonly IReadOnlySet<string> Keys = All.Select(c => c.Key).ToHashSet();

    /// <summary>Colour key → ARGB. An unknown key reads as blue.</summary>
    public static uint Back(string key, bool dark)
    {
        // A missing key yields a default tuple whose Key is null, which is how the blue fallback
        // is detected.
        var c = All.FirstOrDefault(x => x.Key == key); if (c.Key is null) c = All[0];
        return dark ? c.Dark : c.Back;
    }
}
