using System.Buffers.Binary;
using System.Text;

namespace Jalleren.Content.Formats.Graphics;

/// <summary>
/// A <c>.CAT</c> cabinet (IMAPS.CAT, LCASTLE, the creature cabinets, EINFO.CAT, the tile sets in
/// BC): a word giving the number of members, then one 24-byte entry per member (a 12-byte name,
/// padded with zeros, a 4-byte stamp, the member's length and its offset in the file, both
/// 4-byte little-endian), then the members as stored. Members are found by name without regard
/// to case and handed out still packed; <see cref="CatMemberDecoder"/> unpacks them.
/// </summary>
public sealed class CatArchive
{
    private const int EntrySize = 24;
    private const int NameLength = 12;

    private readonly byte[] _file;

    private CatArchive(byte[] file, IReadOnlyList<Entry> entries)
    {
        _file = file;
        Entries = entries;
    }

    /// <summary>One member: its name and where its stored bytes lie in the cabinet.</summary>
    public sealed record Entry(string Name, int Offset, int Length);

    public IReadOnlyList<Entry> Entries { get; }

    /// <summary>
    /// Reads the directory. A directory or member running past the end of the file is refused.
    /// </summary>
    public static CatArchive Decode(byte[] file)
    {
        if (file.Length < 2)
            throw new InvalidDataException("CAT file is too short to hold its member count.");
        int count = BinaryPrimitives.ReadUInt16LittleEndian(file);
        if (2 + count * EntrySize > file.Length)
            throw new InvalidDataException($"CAT directory of {count} members runs past the end of the file.");
        var entries = new Entry[count];
        for (int i = 0; i < count; i++)
        {
            var at = file.AsSpan(2 + i * EntrySize, EntrySize);
            var name = at[..NameLength];
            int end = name.IndexOf((byte)0);
            int length = BinaryPrimitives.ReadInt32LittleEndian(at[16..]);
            int offset = BinaryPrimitives.ReadInt32LittleEndian(at[20..]);
            entries[i] = new Entry(Encoding.Latin1.GetString(end < 0 ? name : name[..end]), offset, length);
            if (offset < 0 || length < 0 || (long)offset + length > file.Length)
                throw new InvalidDataException($"CAT member {entries[i].Name} lies outside the file.");
        }
        return new CatArchive(file, entries);
    }

    /// <summary>The member's bytes as stored, still packed. A name not in the cabinet throws.</summary>
    public byte[] ReadStored(string member)
    {
        var entry = Entries.FirstOrDefault(e => e.Name.Equals(member, StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"{member} is not in the cabinet.", member);
        return _file.AsSpan(entry.Offset, entry.Length).ToArray();
    }
}
