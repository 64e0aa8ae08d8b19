namespace Jalleren.Core.World;

/// <summary>
/// The current city's 622-byte record from the cities file, as the rules read and change it:
/// its size, entry and exit, ports, types, contents and shop qualities. The bytes are the
/// record's own, so a save can write it back whole.
/// </summary>
public sealed class CityRecord(int city, byte[] bytes)
{
    /// <summary>The size of one record in the cities file.</summary>
    public const int Size = 622;

    private readonly byte[] _bytes = bytes;

    /// <summary>The city's index in the cities file.</summary>
    public int City { get; } = city;

    /// <summary>The city's number, which picks its name pools, seeds and quest kinds.</summary>
    public int Ordinal => City;

    /// <summary>A byte of the record, 0 to 255.</summary>
    public int Byte(int offset) => _bytes[offset];

    /// <summary>A signed 16-bit word of the record, low byte first (-1 marks a missing port).</summary>
    public int Word(int offset) => (short)(_bytes[offset] | _bytes[offset + 1] << 8);

    private void PutWord(int offset, int value)
    {
        _bytes[offset] = (byte)value;
        _bytes[offset + 1] = (byte)(value >> 8);
    }

    /// <summary>The city's size, 0 to 9.</summary>
    public int CitySize { get => Word(64); set => PutWord(64, value); }

    /// <summary>The x of the map square the party leaves the city by.</summary>
    public int ExitX => Word(70);

    /// <summary>The city's type.</summary>
    public int CityType => Word(88);

    /// <summary>The type of the city's other part, where a place holds two.</summary>
    public int OtherCityType => Word(90);

    /// <summary>The day of the year of the city's festival.</summary>
    public int FestivalDay => Word(92);

    /// <summary>The bits of what the city holds (<see cref="CityContents"/>), stored high byte first.</summary>
    public int Contents => _bytes[94] << 8 | _bytes[95];

    /// <summary>The quality of a listed shop.</summary>
    public int Shop(CityShop shop) => unchecked((sbyte)_bytes[98 + (int)shop]);

    /// <summary>Sets the quality of a listed shop.</summary>
    public void SetShop(CityShop shop, int quality) => _bytes[98 + (int)shop] = (byte)quality;

    /// <summary>A copy of the record's bytes, as the cities file holds them.</summary>
    public byte[] ToArray() => _bytes.ToArray();
}

/// <summary>The nine listed shops, in the order of their quality bytes and of <see cref="Rules.Trading.ShopNames"/>.</summary>
public enum CityShop
{
    Blacksmith, Merchant, Swordsmith, Armorer, UnknownShop, Bowyer, Tinker, UnknownShop2, Clothier,
}

/// <summary>The bits of <see cref="CityRecord.Contents"/>, one for each of location queries 15 to 31.</summary>
[Flags]
public enum CityContents
{
    Fortress = 1 << 0,
    Unknown0 = 1 << 1,
    Unknown3 = 1 << 2,
    Docks = 1 << 3,
    Slums = 1 << 5,
    Mint = 1 << 8,
    TownHall = 1 << 9,
    Barracks = 1 << 11,
    University = 1 << 12,
    Monastery = 1 << 13,
    Cathedral = 1 << 14,
    Pawnshop = 1 << 15,
}
