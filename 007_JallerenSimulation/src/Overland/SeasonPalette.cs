namespace Jalleren.Simulation.Overland;

/// <summary>
/// The overland map's own palette treatment (<c>set_season</c>).
/// </summary>
/// <remarks>
/// The seasons are colour work on one fixed range of indices; no pixel of the map is redrawn for
/// any of them.
/// </remarks>
public static class SeasonPalette
{
    public interface IPaletteBytes
    {
        int this[int offset] { get; set; }
    }

    public readonly record struct Result(int Background, bool Changed);

    /// <summary>
    /// Sets the palette for the month and day, and reports the background and whether the
    /// season's colours were not already in place.
    /// </summary>
    public static Result Apply(IPaletteBytes p, int month, int day)
    {
        // Changed compares the palette with what this call is about to write, so the palette must
        // keep its bytes between calls. A second call in the same winter or spring month returns
        // false.
        var changed = false;
        int background;
        switch (month)
        {
            // Winter months: the full winter colours. Background 15.
            case 0 or 1 or 2 or 11:
                // The test must precede Winter(p), which writes 46 into 222.
                if (p[222] != 46) changed = true;
                Winter(p);
                background = 15;
                break;

            // Spring. Background 104.
            case 3:
                if (p[309] != 63) changed = true;
                Spring(p);
                background = 104;
                break;

            // High summer, coloured in over the days; never Changed.
            case 8:
                // Day 5, for instance, writes 309 and 324 and keeps background 104. Background 6
                // only arrives from day 7.
                background = 104;
                if (day > 2) p[309] = 63;
                p[310] = 35;
                p[311] = 9;
                if (day > 4) p[324] = 56;
                p[325] = 21;
                p[326] = 0;
                if (day > 6) background = 6;
                break;

            // September: the spring colours again. Background 6.
            case 9:
                if (p[309] != 63) changed = true;
                // Spring writes the same six entries and values that the month-8 branch has
                // completed by day 5.
                Spring(p);
                background = 6;
                break;

            // October: the greys first, the water from day 3, the snow from day 4; background 15 from day 5.
            case 10:
                background = 6;
                // This first batch is written on every call in the month without touching Changed.
                Set(p, 222, 46, 224, 55, 231, 55, 223, 52, 232, 52, 233, 60, 234, 50, 235, 48, 236, 56);
                if (day > 2)
                {
                    if (p[237] != 46) changed = true;
                    Set(p, 239, 52, 240, 42, 241, 40, 242, 49, 237, 46, 267, 46, 238, 44, 268, 44, 269, 50, 273, 56,
                        274, 51, 275, 63);
                }
                if (day > 3)
                {
                    if (p[315] != 56) changed = true;
                    // From day 4 the three batches together write exactly the entries and values
                    // that Winter writes.
                    Set(p, 322, 60, 324, 60, 330, 60, 315, 56, 325, 56, 331, 56, 498, 56, 499, 56, 534, 56, 316, 51,
                        535, 51, 321, 59, 555, 59, 326, 58, 332, 58, 556, 58, 317, 63, 323, 63, 500, 63, 536, 63,
                        557, 63, 702, 37, 703, 47, 704, 55);
                }
                if (day > 4) background = 15;
                break;

            // The other months keep the map's own colours.
            default:
                // Months 4 to 7, and any value outside 0 to 11, write nothing.
                background = 104;
                break;
        }
        return new Result(background, changed);
    }

    private static void Winter(IPaletteBytes p)
    {
        Set(p, 235, 48, 223, 52, 232, 52, 239, 52, 240, 42, 241, 40, 242, 49, 222, 46, 237, 46, 267, 46,
               238, 44, 268, 44, 234, 50, 269, 50, 233, 60, 322, 60, 324, 60, 330, 60, 236, 56, 273, 56,
               315, 56, 325, 56, 331, 56, 498, 56, 499, 56, 534, 56, 274, 51, 316, 51, 535, 51, 321, 59,
               555, 59, 326, 58, 332, 58, 556, 58, 275, 63, 317, 63, 323, 63, 500, 63, 536, 63, 557, 63,
               702, 37, 703, 47, 224, 55, 231, 55, 704, 55);
    }

    private static void Spring(IPaletteBytes p)
    {
        Set(p, 309, 63, 310, 35, 311, 9, 324, 56, 325, 21, 326, 0);
    }

    /// <summary>
    /// Values come in offset, value pairs, and later pairs overwrite earlier ones at the same
    /// offset. An odd count throws on the missing value.
    /// </summary>
    private static void Set(IPaletteBytes p, params int[] offsetValuePairs)
    {
        for (int i = 0; i < offsetValuePairs.Length; i += 2) p[offsetValuePairs[i]] = offsetValuePairs[i + 1];
    }
}
