namespace Jalleren.Content.Formats.World;

/// <summary>
/// Typed contents of a human-readable Jalleren description asset.
/// </summary>
public sealed record DarklandDescriptions(
    string AssetName,
    IReadOnlyList<DarklandDescription> Records)
{
    /// <summary>
    /// Finds the description for a zero-based record index.
    /// </summary>
    /// <param name="index">Zero-based record index.</param>
    /// <returns>The matching description, or null when the index is invalid.</returns>
    public DarklandDescription? Find(int index)
    {
        // Out-of-range indexes, including any index on an empty list, return null rather than
        // throw.
        return index < 0 || index >= Records.Count
            ? null
            : Records[index];
    }
}
