namespace Jalleren.Content.Formats.World;

/// <summary>
/// One typed DARKLAND.CTY city or tribe record.
/// </summary>
public sealed record DarklandCity(
    int Index,
    IReadOnlyList<byte> RawBytes,
    string ShortName,
    string FullName,
    DarklandCityData Data,
    string LeaderName,
    string RulerName,
    string PoliticalCenterName,
    string TownHallName,
    string FortressName,
    string CathedralName,
    string ChurchName,
    string MarketName,
    string ImperialMintName,
    string SlumName,
    string CityBarracksName,
    string PawnshopName,
    string MonasteryName,
    string InnName,
    string UniversityName)
{
    /// <summary>
    /// Reads one unsigned byte from this typed city record.
    /// </summary>
    /// <param name="offset">Absolute offset within this 622-byte city record.</param>
    /// <returns>A value from 0 through 255.</returns>
    public int ReadByte(int offset)
    {
        // RawBytes holds one whole record, 622 bytes when built by the decoder, so valid offsets
        // run 0 through 621.
        if (offset < 0 || offset >= RawBytes.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        return RawBytes[offset];
    }

    /// <summary>
    /// Reads one unsigned 16-bit value from this typed city record.
    /// </summary>
    /// <param name="offset">Absolute offset within this 622-byte city record.</param>
    /// <returns>A value from 0 through 65535.</returns>
    public int ReadUInt16(int offset)
    {
        // Both bytes must lie inside the record, so the last valid offset is the one before the
        // final byte.
        if (offset < 0 || offset + 1 >= RawBytes.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        // Little-endian, low byte first: bytes 0x34, 0x12 give 0x1234.
        return RawBytes[offset] | (RawBytes[offset + 1] << 8);
    }
}
