/*
 * Reads and writes a saved battle. The file starts with a 42-byte header of 21 little-endian
 * words, followed by imploded blocks in a fixed order: variables, one block per level, then
 * terrain and loot. Parse walks these blocks with a shared cursor, checks that the variables
 * explode to their fixed size, and uses the level count stored in the variables to decide how many
 * level blocks follow. Write packs the blocks in the same order after 42 placeholder bytes, and
 * then overwrites those bytes with the header holding the sizes it collected.
 */
using Jalleren.Core.Battles;

namespace Jalleren.Persistence;

/// <summary>A saved battle: a header of sizes, then the imploded variables, levels, terrain and loot.</summary>
public sealed class BattleSaveFile
{
    public const int HeaderSize = 42, VariablesSize = 6520, MaxLevels = 16;
    public const int InBattleAt = 0, MarchingOrderAt = 5491, LevelCountAt = 5860,
        ClearedLevelsAt = 5875, LastCastleFlagsAt = 6516;
    private const int LootSize = 17, LootPacked = 18, TerrainSize = 19, TerrainPacked = 20;

    /// <summary>
    /// The header has 21 words: word 0 is the packed variables size, and words 1 to 16 are packed
    /// level sizes. Words 17 and 18 are the loot's unpacked and packed sizes, and words 19 and 20
    /// are the terrain's. An unpacked size of 0xFFFF marks the file as absent.
    /// </summary>
    public int[] HeaderWords { get; } = new int[21];
    public byte[] File1164 { get; private set; }
    public byte[] File1162 { get; private set; }
    public byte[] Variables { get; private set; } = [];
    public List<SavedLevel> Levels { get; } = [];

    public bool SavedInBattle => Variables.Length > 0 && Variables[InBattleAt] == 1;
    public int ClearedLevels => RecordBytes.Word(Variables, ClearedLevelsAt);
    public int LastCastleFlags => RecordBytes.Word(Variables, LastCastleFlagsAt);
    public ReadOnlySpan<byte> MarchingOrder => Variables.AsSpan(MarchingOrderAt, 6);

    /// <summary>
    /// Only the listed exception types count as unreadable; any other exception from Parse
    /// propagates to the caller.
    /// </summary>
    public static bool IsReadable(ReadOnlySpan<byte> data)
    {
        try
        {
            Parse(data);
            return true;
        }
        catch (Exception error) when (error is InvalidDataException or ArgumentException
            or IndexOutOfRangeException or InvalidOperationException or OverflowException)
        {
            return false;
        }
    }

    public static BattleSaveFile Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize) throw new InvalidDataException("EOF-Vars");
        var file = new BattleSaveFile();
        for (int i = 0; i < file.HeaderWords.Length; i++)
            file.HeaderWords[i] = RecordBytes.UWord(data, 2 * i);

        // The cursor starts after the header, and each Block call moves it past the bytes it
        // consumed, so the blocks must be read in their file order.
        int at = HeaderSize;
        file.Variables = Block(data, ref at, file.HeaderWords[0], "Vars", "Vars");
        if (file.Variables.Length != VariablesSize)
            throw new InvalidDataException($"the battle variables are {file.Variables.Length} bytes, not 0x1978");
        int levelCount = file.Variables[LevelCountAt];
        for (int i = 0; i < levelCount; i++)
            file.Levels.Add(SavedLevel.Split(Block(data, ref at,
                i < MaxLevels ? file.HeaderWords[1 + i] : 0, "Lv", $"Lv{i}")));

        // Terrain is read before loot because Write appends them in that order, even though their
        // header words come the other way round.
        if (file.HeaderWords[TerrainSize] is not (0 or 0xFFFF))
            file.File1164 = Sized(Block(data, ref at, file.HeaderWords[TerrainPacked], "terrf", "terrnf"),
                file.HeaderWords[TerrainSize]);
        if (file.HeaderWords[LootSize] is not (0 or 0xFFFF))
            file.File1162 = Sized(Block(data, ref at, file.HeaderWords[LootPacked], "cf", "cache"),
                file.HeaderWords[LootSize]);
        return file;
    }

    public BattleFile ToBattleFile(bool keepEmptyFiles = false)
    {
        var file = new BattleFile
        {
            Variables = (byte[])Variables.Clone(),
            Terrain = File1164 ?? (keepEmptyFiles && HeaderWords[TerrainSize] == 0 ? Array.Empty<byte>() : null),
            Loot = File1162 ?? (keepEmptyFiles && HeaderWords[LootSize] == 0 ? Array.Empty<byte>() : null),
        };
        for (int i = 0; i < HeaderWords.Length; i++)
            file.Header[i] = (ushort)HeaderWords[i];
        foreach (var level in Levels)
            file.Levels.Add(new LevelFiles(level.Floor.Image, level.Activations, level.Enemies));
        return file;
    }

    /// Re-packs the whole file, header and all.
    public static byte[] Write(BattleFile file)
    {
        // The compressor is stored back on the file, so later writes of the same file reuse it.
        var implode = file.Compressor as Implode ?? new Implode();
        file.Compressor = implode;
        // This list begins with 42 zero bytes that reserve room for the header, and every packed
        // block is then appended after them.
        var distances = new List<byte>(new byte[HeaderSize]);
        // This is the file's own header array, so writing changes file.Header in place.
        var header = file.Header;
        header[0] = Pack(implode, file.Variables, 2048, distances);
        int levelCount = file.Variables[LevelCountAt];
        for (int i = 0; i < levelCount; i++)
        {
            // Writing fails if there are fewer levels than the count in the variables, while any
            // extra levels are ignored.
            if (i >= file.Levels.Count)
                throw new InvalidOperationException($"the battle file has {file.Levels.Count} levels, not {levelCount}");
            var level = file.Levels[i];
            var word = Pack(implode,
                [.. level.Floor, .. level.Activations, .. level.Enemies], 2048, distances);
            if (1 + i < header.Length) header[1 + i] = word;
        }
        header[TerrainSize] = 0xFFFF;
        if (file.Terrain is { } terrain)
        {
            header[TerrainSize] = (ushort)terrain.Length;
            // A zero-length file writes size 0 and no block, and its packed-size word keeps
            // whatever value the header already had.
            if (terrain.Length > 0)
                header[TerrainPacked] = Pack(implode, terrain, 1024, distances);
        }
        header[LootSize] = 0xFFFF;
        if (file.Loot is { } loot)
        {
            header[LootSize] = (ushort)loot.Length;
            if (loot.Length > 0)
                header[LootPacked] = Pack(implode, loot, 1024, distances);
        }

        var result = distances.ToArray();
        // Each word is stored low byte first over the reserved bytes; for example, 0x1234 becomes
        // 0x34, 0x12.
        for (int i = 0; i < header.Length; i++)
        {
            result[2 * i] = (byte)header[i];
            result[2 * i + 1] = (byte)(header[i] >> 8);
        }
        return result;
    }

    // ---- packing and unpacking ----

    private static ushort Pack(Implode compressor, byte[] data, int dictionary, List<byte> output)
    {
        int read = 0, written = 0;
        // The reader callback hands out at most size bytes per call and returns 0 once the data is
        // used up. The writer callback appends to the shared output and counts only this block's
        // bytes.
        compressor.Compress((buffer, at, size) =>
        {
            int count = Math.Min(size, data.Length - read);
            Array.Copy(data, read, buffer, at, count);
            read += count;
            return count;
        }, (buffer, at, size) =>
        {
            output.AddRange(buffer.AsSpan(at, size));
            written += size;
        }, 0, dictionary);
        return (ushort)written;
    }

    private static byte[] Block(ReadOnlySpan<byte> data, ref int at, int packed, string eofName, string what)
    {
        // The bounds are checked before slicing, so a truncated file raises InvalidDataException
        // and not a range error.
        if (at + packed > data.Length)
            throw new InvalidDataException($"EOF-{eofName}");
        var result = Explode.Decompress(data.Slice(at, packed), what);
        at += packed;
        return result;
    }

    /// <summary>
    /// The exploded data is cut or zero-padded to the size in the header. For example, 100 bytes
    /// with a size of 120 gain 20 zeros, and with a size of 80 they keep the first 80.
    /// </summary>
    private static byte[] Sized(byte[] data, int size)
        => data.Length == size ? data
            : data[..Math.Min(size, data.Length)].Concat(new byte[Math.Max(0, size - data.Length)]).ToArray();
}

public sealed record SavedLevel(BattlefieldLevel Floor, byte[] Activations, byte[] Enemies)
{
    private const int FloorSize = 13308;

    /// <summary>Floor image, then the activations (30 each), then the enemies (290 each).</summary>
    public static SavedLevel Split(byte[] level)
    {
        if (level.Length < FloorSize + 2)
            throw new InvalidDataException("a saved level is shorter than its floor image");
        // Each part starts with a count byte and is included in its own length. A count of 2 gives
        // 2 * 30 + 1 = 61 bytes, at offsets 13308 to 13368.
        int activations = level[FloorSize] * 30 + 1;
        // If no byte follows the activations, the enemies part is empty. Otherwise a count of 1
        // gives 291 bytes, and anything after the enemies is dropped.
        int enemies = level.Length > FloorSize + activations
            ? level[FloorSize + activations] * 290 + 1 : 0;
        if (FloorSize + activations + enemies > level.Length)
            throw new InvalidDataException("a saved level is shorter than its parts");
        return new SavedLevel(
            new BattlefieldLevel(level[..FloorSize]),
            level[FloorSize..(FloorSize + activations)],
            level[(FloorSize + activations)
                ..(FloorSize + activations + enemies)]);
    }
}
