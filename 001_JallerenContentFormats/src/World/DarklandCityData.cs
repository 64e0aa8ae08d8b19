namespace Jalleren.Content.Formats.World;

/// <summary>
/// Scalar city metadata at record offset 64.
/// </summary>
public sealed record DarklandCityData(
    int Size,
    int EntryX,
    int EntryY,
    int ExitX,
    int ExitY,
    IReadOnlyList<int> DockDestinations,
    int CityType,
    int Contents);
