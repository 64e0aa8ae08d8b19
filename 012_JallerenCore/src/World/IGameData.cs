using Jalleren.Core.Items;

namespace Jalleren.Core.World;

/// <summary>
/// The game's data files as the rules see them : recorded cities, the standard item table,
/// and the cities file's own bytes.
/// </summary>
public interface IGameData
{
    /// <summary>Loads a recorded city.</summary>
    CityRecord LoadCity(int city);

    /// <summary>The standard item table.</summary>
    IReadOnlyList<ItemDefinition> ItemDefinitions { get; }

    /// <summary>
    /// The cities file's own bytes at an offset.
    /// Null when the file is not available.
    /// </summary>
    byte[] CityFileBytes(long offset, int length) => null;
}

/// <summary>Data files for the tests that never reach the world.</summary>
public sealed class NoGameData : IGameData
{
    /// <summary>
    /// One shared instance serves every caller.
    /// </summary>
    public static readonly NoGameData Instance = new();

    /// <summary>
    /// Each city comes back as a blank 622-byte record carrying its own index.
    /// </summary>
    public CityRecord LoadCity(int city) => new(city, new byte[622]);

    /// <summary>
    /// The item table is empty, so nothing can be looked up in it.
    /// </summary>
    public IReadOnlyList<ItemDefinition> ItemDefinitions { get; } = System.Array.Empty<ItemDefinition>();
}
