namespace Jalleren.Platform;

/// <summary>
/// The screen scaler's filters. Sharp is the nearest scaling; Even keeps every
/// source pixel one size; the rest soften the picture or simulate a CRT.
/// </summary>
public enum PictureFilter
{
    /// <summary>
    /// The order must match Names: Parse and Name convert by position, and IsCrt and NeedsShader
    /// test numeric ranges.
    /// </summary>
    Sharp,
    Even,
    Soft,
    SoftCrt,
    Hq,
    /// <summary>
    /// Crt and CrtPlus are 5 and 6. IsCrt tests (uint)filter - 5 &lt;= 1, where the unsigned
    /// subtraction wraps lower values to huge ones. NeedsShader likewise takes 2 to 4 (Soft,
    /// SoftCrt, Hq), plus CrtPlus.
    /// </summary>
    Crt,
    CrtPlus,
}

/// <summary>How a menu picture is filled into its frame.</summary>
public enum PictureSampling
{
    /// <summary>
    /// Centre is zero, the default of an unset value.
    /// </summary>
    Centre,

    SdlSoftware,
}

/// <summary>Names, labels and descriptions of the picture filters.</summary>
public static class PictureFilters
{
    /// <summary>The names the command line accepts.</summary>
    public static readonly IReadOnlyList<string> Names =
    [
        "sharp", "even", "soft", "softcrt", "hq", "crt", "crtplus",
    ];

    /// <summary>The filter by name, case-insensitively; "smooth" is taken for Even.</summary>
    public static PictureFilter? Parse(string? name)
    {
        // Surrounding spaces are trimmed. Null, empty or unknown names give null.
        var value = name?.Trim().ToLowerInvariant();
        // An alias only: Name never returns it, so "smooth" comes back as "even".
        if (value == "smooth") return PictureFilter.Even;
        var index = value == null ? -1 : Names.ToList().IndexOf(value);
        return index >= 0 ? (PictureFilter)index : null;
    }

    /// <summary>
    /// Throws for a value outside the declared members, since Names has only seven entries.
    /// </summary>
    public static string Name(PictureFilter filter) => Names[(int)filter];

    /// <summary>The next filter: the last wraps to the first.</summary>
    public static PictureFilter Next(PictureFilter filter) => (PictureFilter)(((int)filter + 1) % Names.Count);

    /// <summary>The settings screen's labels.</summary>
    public static string Label(PictureFilter filter) => filter switch
    {
        PictureFilter.Even => "Even",
        PictureFilter.Soft => "Soft",
        PictureFilter.SoftCrt => "Soft CRT",
        PictureFilter.Hq => "HQ",
        PictureFilter.Crt => "CRT",
        PictureFilter.CrtPlus => "CRT+",
        _ => "Sharp",
    };

    /// <summary>The settings screen's explanation of each filter.</summary>
    public static string Description(PictureFilter filter) => filter switch
    {
        PictureFilter.Even => "Even: every pixel the same size at any window size.",
        PictureFilter.Soft => "Soft: as a 1992 VGA monitor drew it, the dithering blended.",
        PictureFilter.SoftCrt => "Soft CRT: Soft with scanlines and a light mask.",
        PictureFilter.Hq => "HQ: diagonals and outlines rounded.",
        PictureFilter.Crt => "CRT: scanlines and a light mask over sharp pixels.",
        PictureFilter.CrtPlus => "CRT+: a richer CRT, with glow and a stronger mask.",
        _ => "Sharp: hard pixels, as the game drew them.",
    };

    /// <summary>The filters that simulate a CRT.</summary>
    public static bool IsCrt(PictureFilter filter)
        => filter == PictureFilter.SoftCrt || (uint)filter - 5 <= 1;

    /// <summary>
    /// True for the filters the port does not render yet: Options falls back
    /// to the neighbour with the same scaling (WithoutShader).
    /// </summary>
    public static bool NeedsShader(PictureFilter filter)
        => (uint)filter - 2 <= 2 || filter == PictureFilter.CrtPlus;

    /// <summary>What to render instead of an unrendered filter.</summary>
    public static PictureFilter WithoutShader(PictureFilter filter) => filter switch
    {
        PictureFilter.Soft or PictureFilter.Hq => PictureFilter.Even,
        PictureFilter.SoftCrt or PictureFilter.CrtPlus => PictureFilter.Crt,
        _ => filter,
    };
}
