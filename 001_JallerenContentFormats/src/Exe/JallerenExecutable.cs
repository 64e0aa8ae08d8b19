using System.Buffers.Binary;
using System.Text;
using Jalleren.Content.Formats.Characters;

namespace Jalleren.Content.Formats.Exe;

/// <summary>
/// Game-data access into DARKLAND.EXE: the preloaded data section, located through the
/// executable's own segment table. Tables are addressed by segment and offset.
/// </summary>
public sealed class JallerenExecutable
{
    public const int DataGroup = 0x321A;
    private const int DataSection = 0x88;

    private readonly byte[] _data;
    private readonly int _dataStart;
    private readonly int _dataBase;
    private readonly int _dataLength;

    private JallerenExecutable(byte[] data, int dataStart, int dataBase, int dataLength)
    {
        _data = data;
        _dataStart = dataStart;
        _dataBase = dataBase;
        _dataLength = dataLength;
    }

    public static JallerenExecutable Load(GameFiles files) =>
        Decode(files.Read("DARKLAND.EXE"));

    public static JallerenExecutable Decode(byte[] exe)
    {
        // The file offset of the initial code segment is the MZ header size (offset 8) plus the
        // initial CS (offset 22), both in 16-byte paragraphs.
        var borland = BinaryPrimitives.ReadUInt16LittleEndian(exe.AsSpan(8)) * 16
            + BinaryPrimitives.ReadUInt16LittleEndian(exe.AsSpan(22)) * 16;
        int Word(int at) => BinaryPrimitives.ReadUInt16LittleEndian(exe.AsSpan(borland + at));
        var manager = Word(0xB58);
        var manager2 = Word(0xB5A);
        var entrySize = Word(0xB5C);
        var first = Word(manager);
        // Entry 0x88 must lie below the first word of the table, or the section is absent.
        if (DataSection >= first)
        {
            throw new InvalidDataException("DARKLAND.EXE has no preloaded data section (not version 483.07?).");
        }
        var entry = borland + manager2 + (DataSection * entrySize);
        int Field(int relOffset) => BinaryPrimitives.ReadUInt16LittleEndian(exe.AsSpan(entry + 2 * relOffset));
        // This is a 24-bit paragraph count: all of Field(2) plus the low byte of Field(3).
        var fileLength = (Field(2) | ((Field(3) & 0xFF) << 16)) * 16;
        // Section data starts after that, plus four bytes per Field(5), rounded up to 16. For
        // example, 0x1000 + 3 × 4 = 0x100C becomes 0x1010.
        var length = (fileLength + 4 * Field(5) + 15) & ~15;
        var baseAddress = Field(0) * 16;
        var image = Field(8) * 16;
        return new JallerenExecutable(exe, length, baseAddress, image);
    }

    /// <summary>Bytes at a linear (absolute) executable address.</summary>
    public ReadOnlySpan<byte> Linear(int address, int length)
    {
        // This maps a linear address to a file offset: the offset within the section, added to
        // where its data starts in the file.
        var local = address - _dataBase;
        if (local < 0 || local + length > _dataLength)
        {
            throw new ArgumentOutOfRangeException(nameof(address), "Address outside the preloaded data section.");
        }
        return _data.AsSpan(_dataStart + local, length);
    }

    /// <summary>Bytes at an offset within the data group's segment.</summary>
    public ReadOnlySpan<byte> DataSegment(int offset, int length) => Linear(DataGroup * 16 + offset, length);

    /// <summary>A NUL-terminated Latin-1 string in the data segment.</summary>
    public string String(int offset)
    {
        // The whole 200-byte window must lie in the section, even for a shorter string. With no
        // NUL, all 200 bytes are returned.
        var span = DataSegment(offset, 200);
        var end = span.IndexOf((byte)0);
        return Encoding.Latin1.GetString(end < 0 ? span : span[..end]);
    }

    /// <summary>Bytes at a far pointer (segment:offset).</summary>
    public ReadOnlySpan<byte> Far(int segment, int offset, int length) =>
        Linear((segment * 16) + offset, length);
}

/// <summary>
/// The single supported DARKLAND.EXE version, the English 483.07 build.
/// </summary>
public static class ExeVersion
{
    public const string NotSupported = "DARKLAND.EXE is not the English version 483.07 (an older version, or a "
        + "German release?). Only that version is supported: install Jalleren in English (GOG: Configure, Language) "
        + "and choose that folder.";

    /// <summary>
    /// The version test: null if <see cref="CreationDataDecoder"/>, <see cref="PersonalNamesDecoder"/>
    /// and <see cref="CombatTablesReader"/> all read the EXE, else <see cref="NotSupported"/>.
    /// </summary>
    public static string? Problem(byte[] exe)
    {
        // Any exception, including a read past the end of a short file, marks the file as
        // unsupported.
        try
        {
            CreationDataDecoder.Decode(exe);
            PersonalNamesDecoder.Decode(exe);
            CombatTablesReader.Read(JallerenExecutable.Decode(exe));
            return null;
        }
        catch (Exception)
        {
            return NotSupported;
        }
    }
}
