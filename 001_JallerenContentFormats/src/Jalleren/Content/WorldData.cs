/*
 * Loads the world asset files for cities, locations, the item list and descriptions, and serves
 * lookups over them. The description file is optional; when it is missing, an empty set is used
 * instead. Item records are converted to ItemDefinition once, in the constructor. Location objects
 * are rebuilt on each CreateLocations call. Lookups that get an out-of-range index return a
 * placeholder rather than throwing. CityFileBytes rebuilds any byte range of the city file as a
 * count byte followed by 622-byte records.
 */
using Jalleren.Core.Items;
using Jalleren.Core.World;
using Jalleren.Content.Formats.World;

namespace Jalleren.Content;

public sealed class WorldData : IGameData
{
    private WorldData(DarklandCities cities, DarklandLocations locations, DarklandList items, DarklandDescriptions descriptions)
    {
        Cities = cities;
        Descriptions = descriptions;
        LocationRecords = locations;
        Items = items;
        // ToDefinition reads the first four flag bytes of every item unconditionally, so this
        // conversion runs for each item as soon as the object is built.
        ItemDefinitions = items.Items.Select(ToDefinition).ToList();
    }

    public DarklandCities Cities { get; }
    public DarklandLocations LocationRecords { get; }
    public DarklandList Items { get; }
    public DarklandDescriptions Descriptions { get; }
    /// <summary>
    /// A city with no matching description record yields an empty string.
    /// </summary>
    public string CityDescription(int city) => Descriptions.Find(city)?.Text ?? "";

    public IReadOnlyList<ItemDefinition> ItemDefinitions { get; }

    /// <summary>
    /// Only DARKLAND.DSC is checked for existence; the other three files are read unconditionally.
    /// </summary>
    public static WorldData Load(GameFiles files) => new(
        new DarklandCitiesDecoder().Decode(files.Read("DARKLAND.CTY"), "DARKLAND.CTY"),
        new DarklandLocationsDecoder().Decode(files.Read("DARKLAND.LOC"), "DARKLAND.LOC"),
        DarklandListDecoder.DecodeBytes(files.Read("DARKLAND.LST"), "DARKLAND.LST"),
        files.Exists("DARKLAND.DSC") ? new DarklandDescriptionsDecoder().Decode(files.Read("DARKLAND.DSC"), "DARKLAND.DSC") : new("DARKLAND.DSC", Array.Empty<DarklandDescription>()));

    /// <summary>
    /// Each call decodes the records again, so callers get fresh Location objects they can change
    /// independently.
    /// </summary>
    public List<Location> CreateLocations() => LocationRecords.Locations.Select(ToLocation).ToList();

    /// <summary>
    /// The code is used as a list position, not matched against an item's Code. For example, code
    /// 900 in a shorter list returns "item 900".
    /// </summary>
    public string ItemName(int code) => code >= 0 && code < Items.Items.Count ? Items.Items[code].Name : $"item {code}";

    public CityRecord LoadCity(int city)
    {
        var record = Cities.Find(city);
        // An unknown city gets a zero-filled 622-byte record. A known city gets a copy of its raw
        // bytes, so edits to the CityRecord leave the loaded data unchanged.
        return record is null ? new CityRecord(city, new byte[622]) : new CityRecord(city, record.RawBytes.ToArray());
    }

    public byte[] CityFileBytes(long offset, int length)
    {
        // The size is one count byte plus 622 bytes per city. For example, 3 cities give 1867
        // bytes.
        var fileLength = 1 + Cities.Cities.Count * 622L;
        if (offset < 0 || offset >= fileLength) return Array.Empty<byte>();
        // The length is clipped to what remains. With 3 cities, offset 1860 and length 100 return
        // 7 bytes.
        var bytes = new byte[Math.Min(length, fileLength - offset)];
        for (var i = 0; i < bytes.Length; i++)
        {
            var position = offset + i;
            // Position 0 is the city count cast to a byte. Any later position maps to a city and a
            // byte within it: position 623 is city 1, byte 0.
            bytes[i] = position == 0 ? (byte)Cities.Cities.Count : Cities.Cities[(int)((position - 1) / 622)].RawBytes[(int)((position - 1) % 622)];
        }
        return bytes;
    }

    /// <summary>
    /// Flag bytes 0 to 3 are combined little-endian into one uint. A fifth byte is passed
    /// separately when present, otherwise 0.
    /// </summary>
    private static ItemDefinition ToDefinition(DarklandItemDefinition d) => new(
        d.Code, d.Name, d.ShortName, d.Type,
        (uint)(d.Flags[0] | (d.Flags[1] << 8) | (d.Flags[2] << 16) | (d.Flags[3] << 24)),
        d.Weight, d.Quality, d.Value, d.Rarity,
        d.Flags.Count > 4 ? d.Flags[4] : 0);

    /// <summary>
    /// Reputation, CacheHandle and Mark are read as unsigned 16-bit values and reinterpreted as
    /// signed. Size is the signed byte at offset 17.
    /// </summary>
    private static Location ToLocation(DarklandLocation r)
    {
        var location = new Location
        {
            Index = r.Index, Icon = r.ReadUInt16(0), X = r.ReadUInt16(4), Y = r.ReadUInt16(6),
            NoticeRange = r.ReadUInt16(8), Danger = r.ReadUInt16(10), ArrivalCard = r.ReadUInt16(12),
            EncounterCard = r.ReadUInt16(14), Reputation = (short)r.ReadUInt16(18), Flags = r.ReadByte(20),
            Size = (sbyte)r.ReadByte(17), CacheHandle = (short)r.ReadUInt16(24), Mark = (short)r.ReadUInt16(26),
            Name = ReadName(r.RawBytes, 38, 20), OriginalRecord = r.RawBytes.ToArray()
        };
        // There are three slots each: signed bytes at offsets 21 to 23, and 16-bit values at
        // offsets 28, 30 and 32.
        for (var i = 0; i < 3; i++)
        {
            location.LocalValues[i] = (sbyte)r.ReadByte(21 + i);
            location.Recorded[i] = (short)r.ReadUInt16(28 + 2 * i);
        }
        return location;
    }

    /// <summary>
    /// Reading stops at the first zero byte, at the field length, or at the end of the array. Bytes
    /// are decoded as Latin-1.
    /// </summary>
    private static string ReadName(byte[] bytes, int offset, int length)
    {
        var end = offset;
        while (end < offset + length && end < bytes.Length && bytes[end] != 0) end++;
        return System.Text.Encoding.Latin1.GetString(bytes, offset, end - offset);
    }
}
