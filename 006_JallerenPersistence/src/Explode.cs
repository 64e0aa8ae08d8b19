namespace Jalleren.Persistence;

/// <summary>
/// Decompresses data in the DCL Implode format that <see cref="Implode"/> writes: a byte for the
/// type (0 binary, 1 text), a byte for the dictionary's size code (4, 5 or 6 for 1024, 2048 or
/// 4096 bytes), then a bit stream, least significant bit first, of literals and repetitions up to
/// the end code, the repetition of length 519.
/// </summary>
public static class Explode
{
    /// <summary>The longest repetition length, whose code ends the stream.</summary>
    const int EndLength = 519;

    /// <summary>
    /// Each table's symbols by the next bits of the stream: every index whose low bits are a
    /// symbol's code names that symbol.
    /// </summary>
    static readonly byte[] Literals = Lookup(DclTables.ChBitsAsc, [.. DclTables.ChCodeAsc.Select(c => (int)c)]),
        Lengths = Lookup(DclTables.LenBits, [.. DclTables.LenCode.Select(c => (int)c)]),
        Distances = Lookup(DclTables.DistBits, [.. DclTables.DistCode.Select(c => (int)c)]);

    /// <summary>Unpacks one block; <paramref name="what"/> names it in the message of a block that cannot be read.</summary>
    public static byte[] Decompress(ReadOnlySpan<byte> packed, string what)
    {
        if (packed.Length < 2) throw new InvalidDataException($"{what}: the packed block has no header");
        int type = packed[0], dictionaryBits = packed[1];
        if (type > 1) throw new InvalidDataException($"{what}: unknown compression type {type}");
        if (dictionaryBits is < 4 or > 6)
            throw new InvalidDataException($"{what}: unknown dictionary size code {dictionaryBits}");

        var input = packed.ToArray();
        var at = 16L; // the bit position, past the two header bytes
        var output = new List<byte>();
        while (true)
        {
            if (Bits(1) == 0)
            {
                output.Add(type == 0 ? (byte)Bits(8) : Decode(Literals, DclTables.ChBitsAsc));
                continue;
            }
            // A length class gives the first of its lengths, and its extra bits the place within it.
            int lengthClass = Decode(Lengths, DclTables.LenBits), length = 2;
            for (var c = 0; c < lengthClass; c++) length += 1 << DclTables.ExLenBits[c];
            length += Bits(DclTables.ExLenBits[lengthClass]);
            if (length == EndLength) return [.. output];
            int low = length == 2 ? 2 : dictionaryBits;
            // The distance is stored less one: 0 repeats the byte just written.
            var distance = (Decode(Distances, DclTables.DistBits) << low | Bits(low)) + 1;
            if (distance > output.Count)
                throw new InvalidDataException($"{what}: a repetition reaches {distance} bytes back, before the start");
            for (var i = 0; i < length; i++) output.Add(output[^distance]);
        }

        // The next count bits as a number, the first bit lowest.
        int Bits(int count)
        {
            if (at + count > input.Length * 8L)
                throw new InvalidDataException($"{what}: the packed block ends before its end code");
            var value = 0;
            for (var i = 0; i < count; i++, at++) value |= (input[at >> 3] >> (int)(at & 7) & 1) << i;
            return value;
        }

        // The symbol whose code comes next: the bits to come pick it, and only its own are taken.
        byte Decode(byte[] table, byte[] bits)
        {
            var width = bits.Max();
            var ahead = 0;
            for (var i = 0; i < width && at + i < input.Length * 8L; i++)
                ahead |= (input[(at + i) >> 3] >> (int)((at + i) & 7) & 1) << i;
            var symbol = table[ahead];
            Bits(bits[symbol]);
            return symbol;
        }
    }

    /// <summary>A table as long as two to its longest code, naming the symbol for each run of bits.</summary>
    static byte[] Lookup(byte[] bits, int[] codes)
    {
        var table = new byte[1 << bits.Max()];
        for (var symbol = 0; symbol < bits.Length; symbol++)
            for (var rest = 0; rest < table.Length >> bits[symbol]; rest++)
                table[codes[symbol] | rest << bits[symbol]] = (byte)symbol;
        return table;
    }
}
