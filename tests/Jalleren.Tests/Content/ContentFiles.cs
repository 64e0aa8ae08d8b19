using System.Text;

namespace Jalleren.Tests.Content;

/// <summary>Small files in the game's formats, made by the tests, and a game folder to hold them.</summary>
internal sealed class ContentFiles : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("jalleren-content-").FullName;

    /// <summary>Writes a file; folders in the name (slash-separated) are made as needed.</summary>
    public ContentFiles With(string name, byte[] bytes)
    {
        string path = Path.Combine(Folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return this;
    }

    public void Dispose() => Directory.Delete(Folder, true);

    public static byte[] Word(int value) => [(byte)value, (byte)(value >> 8)];
    public static byte[] Dword(int value) => [(byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24)];
    public static byte[] Text(string text, int size) { var b = new byte[size]; Encoding.Latin1.GetBytes(text).CopyTo(b, 0); return b; }
    public static byte[] Join(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    /// <summary>
    /// Packs bytes the way PIC pixels and cabinet members are packed: run-length escapes for 0x90,
    /// then every byte as a 9-bit LZW literal (enough for fewer than 256 bytes), mode 11.
    /// </summary>
    public static byte[] Lzw(byte[] data)
    {
        var escaped = data.SelectMany(b => b == 0x90 ? new byte[] { 0x90, 0 } : [b]).ToArray();
        var packed = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (byte b in escaped)
        {
            buffer |= b << bits;
            for (bits += 9; bits >= 8; bits -= 8, buffer >>= 8) packed.Add((byte)buffer);
        }
        if (bits > 0) packed.Add((byte)buffer);
        return packed.ToArray();
    }

    /// <summary>A cabinet member, packed: the mode byte, then the codes.</summary>
    public static byte[] Member(byte[] data) => [11, .. Lzw(data)];

    /// <summary>A .CAT cabinet holding the members as given.</summary>
    public static byte[] Cat(params (string Name, byte[] Stored)[] members)
    {
        var directory = new List<byte>(Word(members.Length));
        int at = 2 + 24 * members.Length;
        foreach (var (name, stored) in members)
        {
            directory.AddRange(Join(Text(name, 12), Dword(0), Dword(stored.Length), Dword(at)));
            at += stored.Length;
        }
        return [.. directory, .. members.SelectMany(m => m.Stored)];
    }

    /// <summary>
    /// An MZ program whose data object (entry 0x88 of its object table, the preloaded data section)
    /// runs from segment 0x20A5 (the generator's palettes, the weapon table) through segment 0x290E
    /// to the data group 0x321A, with the strings given placed at offsets of 0x290E and the
    /// far-pointer tables given pointing at them; all else is zero.
    /// </summary>
    public static byte[] Exe(IDictionary<int, string> strings, IDictionary<int, (int Count, int First, int Other)> tables)
    {
        const int imageBase = 32, start = 0x2000, body = start + (0x290E - 0x20A5) * 16, length = 0x13C00;
        var exe = new byte[start + length];
        void Put(int at, byte[] bytes) => bytes.CopyTo(exe, at);
        Put(0, [(byte)'M', (byte)'Z']);
        Put(8, Word(2));
        Put(imageBase + 0xB58, Word(0xB60));
        Put(imageBase + 0xB5A, Word(0xB70));
        Put(imageBase + 0xB5C, Word(18));
        Put(imageBase + 0xB60, Word(0x89));
        int h = imageBase + 0xB70 + 0x88 * 18;
        Put(h, Word(0x20A5)); Put(h + 4, Word(start >> 4)); Put(h + 8, Word(0x1800));
        Put(h + 12, Word(0xFFFF)); Put(h + 16, Word(length >> 4));
        foreach (var (offset, text) in strings) Put(body + offset, Encoding.Latin1.GetBytes(text + "\0"));
        foreach (var (offset, (count, first, other)) in tables)
            for (int i = 0; i < count; i++)
                Put(body + offset + 4 * i, Join(Word(i == 0 ? first : other), Word(0x290E)));
        return exe;
    }
}
