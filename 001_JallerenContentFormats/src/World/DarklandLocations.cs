/*
 * Holds every decoded location record together with the complete file bytes.
 */
namespace Jalleren.Content.Formats.World;

public sealed record DarklandLocations(
    string AssetName,
    IReadOnlyList<DarklandLocation> Locations,
    byte[] RawBytes)
{
    /// <summary>
    /// An index outside the list gives null instead of throwing.
    /// </summary>
    public DarklandLocation? Find(int index)
    {
        return index >= 0 && index < Locations.Count ? Locations[index] : null;
    }
}
