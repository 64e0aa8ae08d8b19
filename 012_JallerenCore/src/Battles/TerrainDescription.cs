/*
 * Wraps a 196-byte buffer and reads and writes its fields at fixed offsets. There are seven
 * groups, each with a 9-byte name and a 16-byte tile table, and some with an animated-below byte;
 * the varying-furniture count and list follow. The offset tables at the end pick each group's
 * fields by TileKind's integer value. The indexer gives raw access to any byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jalleren.Core.Battles;

/// <summary>The 196-byte layout one terrain set is kept in: its background palette, seven tile-set names,
/// their tiles and the varying furniture.</summary>
public sealed class TerrainDescription
{
    /// <summary>The 196 bytes.</summary>
    public const int Size = 196;

    private const int VaryingCountAt = 180;

    public byte[] Bytes { get; } = new byte[Size];

    /// <summary>Defaults that read as a terrain set: no tiles changed, no background picture.</summary>
    public TerrainDescription()
    {
        // Fills each group's 16 tile entries with 0xFF, which Tile reads back as -1.
        foreach (var at in TilesAt)
            Array.Fill(Bytes, (byte)0xff, at, 16);
        Bytes[35] = 2;
        // These are the animated-below bytes of the groups that have one; offset 163 is also what
        // FirstSightBlockingFurniture returns.
        Bytes[86] = Bytes[137] = Bytes[163] = 8;
    }

    public TerrainDescription(byte[] bytes)
    {
        // Accepts arrays of 195 bytes and up; bytes past 196 are ignored, and a 195-byte array
        // leaves the last byte zero.
        if (bytes.Length < 195) throw new ArgumentException($"A terrain description is 0x{Size:X} bytes.", nameof(bytes));
        bytes.AsSpan(0, Math.Min(bytes.Length, Size)).CopyTo(Bytes);
    }

    public int BackgroundPalette
    {
        get => Bytes[0];
        set => Bytes[0] = (byte)value;
    }

    public string SetName(TileKind kind)
    {
        var field = Bytes.AsSpan(NameAt[(int)kind], 9);
        var zero = field.IndexOf((byte)0);
        return Encoding.ASCII.GetString(zero < 0 ? field : field[..zero]);
    }
    public void SetSetName(TileKind kind, string name)
    {
        // Cuts names to 8 ASCII bytes and ends them with a zero, so the 9-byte field always holds
        // a terminator; non-ASCII characters become '?'.
        var raw = Encoding.ASCII.GetBytes(name); var at = NameAt[(int)kind];
        raw.AsSpan(0, Math.Min(raw.Length, 8)).CopyTo(Bytes.AsSpan(at));
        Bytes[at + Math.Min(raw.Length, 8)] = 0;
    }

    /// <summary>
    /// The sbyte cast makes a stored 0xFF read as -1; numbers 0 to 15 stay inside the group's
    /// table.
    /// </summary>
    public int Tile(TileKind kind, int number) => (sbyte)Bytes[TilesAt[(int)kind] + number];
    public void SetTile(TileKind kind, int number, int setTile) => Bytes[TilesAt[(int)kind] + number] = (byte)setTile;

    public int FirstSightBlockingFurniture => Bytes[163];

    /// <summary>The animated-below index, -1 where the tile group has none.</summary>
    public int AnimatedBelow(TileKind kind)
        => AnimatedAt[(int)kind] is var at && at >= 0 ? Bytes[at] : -1;
    public void SetAnimatedBelow(TileKind kind, int value) => Bytes[AnimatedAt[(int)kind]] = (byte)value;

    /// <summary>The varying furniture tiles: first the count byte, then that many indices.</summary>
    public IReadOnlyList<int> VaryingFurniture
    {
        get
        {
            // Reads the count byte as signed and clamps it to 0..15, so 0xFF gives an empty list
            // and 20 gives 15. The 15 entries at offsets 181 to 195 end at the buffer's last byte.
            var n = Math.Max(0, Math.Min((int)(sbyte)Bytes[VaryingCountAt], 15));
            var list = new List<int>(n);
            list.AddRange(Enumerable.Range(0, n).Select(i => (int)(sbyte)Bytes[181 + i]));
            return list.AsReadOnly();
        }
    }
    public void SetVaryingFurniture(params int[] tiles)
    {
        // At most 15 tiles fit after the count byte; a 16th would index past the 196-byte buffer.
        Bytes[VaryingCountAt] = (byte)tiles.Length;
        for (var i = 0; i < tiles.Length; i++)
            Bytes[181 + i] = (byte)tiles[i];
    }

    public byte this[int offset]
    {
        get => Bytes[offset];
        set => Bytes[offset] = value;
    }

    private static readonly int[] NameAt = { 1, 26, 52, 77, 103, 128, 154 };
    private static readonly int[] TilesAt = { 10, 36, 61, 87, 112, 138, 164 };
    private static readonly int[] AnimatedAt = { -1, 35, -1, 86, -1, 137, 163 };
}
