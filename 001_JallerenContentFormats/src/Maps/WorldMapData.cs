using System.Buffers.Binary;

namespace Jalleren.Content.Formats.Maps;

/// <summary>
/// The overland map (<c>DARKLAND.MAP</c>): two words giving its width and height in cells, then one
/// 4-byte little-endian file offset per row from byte 4, then the rows, each run-length coded: a
/// byte's top three bits are a run (0 to 7 cells) and its low five the cell value.
/// </summary>
public sealed class WorldMapData
{
    private readonly byte[] _file;

    private WorldMapData(byte[] file, int width, int height)
    {
        _file = file;
        Width = width;
        Height = height;
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>Reads the header and checks that the row table lies in the file.</summary>
    public static WorldMapData Decode(byte[] file)
    {
        if (file.Length < 4)
            throw new InvalidDataException("DARKLAND.MAP is too short to hold its size.");
        int width = BinaryPrimitives.ReadUInt16LittleEndian(file);
        int height = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(2));
        if (4 + 4 * height > file.Length)
            throw new InvalidDataException($"DARKLAND.MAP row table of {height} rows runs past the end of the file.");
        return new WorldMapData(file, width, height);
    }

    /// <summary>One byte of the file as stored (the row buffer reads the coded rows this way).</summary>
    public int FileByte(int offset) => _file[offset];

    /// <summary>The cell value at a column of a row, found by running through the row's runs.</summary>
    public int ReadTile(int col, int row)
    {
        int position = BinaryPrimitives.ReadInt32LittleEndian(_file.AsSpan(4 + 4 * row));
        for (int column = 0; ; position++)
        {
            column += _file[position] >> 5;
            if (column > col) return _file[position] & 0x1F;
        }
    }
}
