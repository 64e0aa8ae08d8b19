namespace Jalleren.Core.World;

/// <summary>
/// Reads a city's record from the cities file, as the game does on entering a city, on loading a
/// game and after a battle has used the memory the record was held in.
/// </summary>
public static class CityFile
{
    /// <summary>
    /// The record of a city, read at its place in the file (a count byte, then 622 bytes a city).
    /// When the file gives no whole record there, the current record is kept.
    /// </summary>
    public static CityRecord? Read(IGameData data, int city, CityRecord? current)
    {
        var bytes = data.CityFileBytes(1 + (long)city * CityRecord.Size, CityRecord.Size);
        return bytes is { Length: CityRecord.Size } ? new CityRecord(city, bytes) : current;
    }

    /// <summary>Reads the current city's record again after a battle.</summary>
    public static void ReloadAfterBattle(GameState state) =>
        state.City = Read(state.Data, state.CurrentLocation, state.City) ?? state.City;
}
