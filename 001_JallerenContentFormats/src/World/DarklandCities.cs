using System.Collections.Generic;

namespace Jalleren.Content.Formats.World;

/// <summary>
/// Raw DARKLAND.CTY model. byte 0 is the city count, followed by
/// fixed 622-byte city records.
/// </summary>
public sealed record DarklandCities(string AssetName, IReadOnlyList<DarklandCity> Cities)
{
    /// <summary>
    /// An out-of-range index returns null instead of throwing.
    /// </summary>
    public DarklandCity? Find(int index) => index >= 0 && index < Cities.Count ? Cities[index] : null;
}
