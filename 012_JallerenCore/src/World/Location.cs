namespace Jalleren.Core.World;

/// <summary>
/// The mutable mirror of a location. The original file record is kept alongside; this is what
/// changes between a load and a save. The first <see cref="CityCount"/> locations are cities.
/// </summary>
public sealed class Location
{
    /// <summary>
    /// These are bits within Flags. 128 and 4 do not overlap, so both can be set at once.
    /// </summary>
    public const int UprisingFlag = 128;

    public const int DestroyedFlag = 4;

    /// <summary>Three local values, each starting at 25.</summary>
    public int[] LocalValues { get; } = {25, 25, 25};

    /// <summary>
    /// Starts at -1 until a handle is given.
    /// </summary>
    public int CacheHandle { get; set; } = -1;

    public int[] Recorded { get; } = new int[3];
    public int Index { get; init; }
    public string Name { get; init; } = "";
    public int Icon { get; set; }
    public int X { get; init; }
    public int Y { get; init; }
    public int ArrivalCard { get; set; }
    public int EncounterCard { get; set; }
    public int NoticeRange { get; set; }
    public int Danger { get; init; }
    public int Reputation { get; set; }

    public int Flags { get; set; }
    public int Size { get; init; }
    public int Mark { get; set; }
    public byte[] OriginalRecord { get; set; }
    /// <summary>
    /// Indexes 0 to 91 are cities, and CityCount itself is the first index that is not a city.
    /// </summary>
    public bool IsCity => Index < CityCount;
    public MapPosition Position => new(X, Y);
    public const int CityCount = 92;
}
