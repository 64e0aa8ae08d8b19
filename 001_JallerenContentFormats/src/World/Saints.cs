/*
 * Names the source asset and lists its saint descriptions in file order.
 */
namespace Jalleren.Content.Formats.World;

public sealed record Saints(
    string AssetName,
    IReadOnlyList<SaintDescription> Descriptions);
