namespace Jalleren.Persistence;

/// <summary>
/// The code tables of the DCL "implode" format, which <see cref="Implode"/> writes with and
/// <see cref="Explode"/> reads with. Every table is a set of prefix codes: the number of bits of
/// each symbol's code, and the code as it goes into the stream, least significant bit first.
/// </summary>
/// <remarks>
/// The format fixes only the code lengths; the codes follow from them canonically: shorter codes
/// first, symbols in order within a length, each code's bits inverted and sent from its top bit
/// down.
/// </remarks>
public static class DclTables
{
    /// <summary>The code length of each byte in the text (ASCII) mode.</summary>
    public static readonly byte[] ChBitsAsc =
    [
        11, 12, 12, 12, 12, 12, 12, 12, 12,  8,  7, 12, 12,  7, 12, 12,
        12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 13, 12, 12, 12, 12, 12,
         4, 10,  8, 12, 10, 12, 10,  8,  7,  7,  8,  9,  7,  6,  7,  8,
         7,  6,  7,  7,  7,  7,  8,  7,  7,  8,  8, 12, 11,  7,  9, 11,
        12,  6,  7,  6,  6,  5,  7,  8,  8,  6, 11,  9,  6,  7,  6,  6,
         7, 11,  6,  6,  6,  7,  9,  8,  9,  9, 11,  8, 11,  9, 12,  8,
        12,  5,  6,  6,  6,  5,  6,  6,  6,  5, 11,  7,  5,  6,  5,  5,
         6, 10,  5,  5,  5,  5,  8,  7,  8,  8, 10, 11, 11, 12, 12, 12,
        13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13,
        13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13,
        13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13,
        12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12,
        12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12,
        12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12,
        13, 12, 13, 13, 13, 12, 13, 13, 13, 12, 13, 13, 13, 13, 12, 13,
        13, 13, 12, 12, 12, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13,
    ];

    /// <summary>The code of each byte in the text mode.</summary>
    public static readonly ushort[] ChCodeAsc = Codes(ChBitsAsc);

    /// <summary>
    /// The repetition lengths come in 16 classes: lengths 2 to 9 one each, then classes of 2, 4, …
    /// 256 lengths, whose place in the class follows the class code as this many extra bits.
    /// </summary>
    public static readonly byte[] ExLenBits = [0, 0, 0, 0, 0, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8];

    /// <summary>The code length of each length class.</summary>
    public static readonly byte[] LenBits = [3, 2, 3, 3, 4, 4, 4, 5, 5, 5, 5, 6, 6, 6, 7, 7];

    /// <summary>The code of each length class.</summary>
    public static readonly byte[] LenCode = [.. Codes(LenBits).Select(code => (byte)code)];

    /// <summary>
    /// The code length of the top bits of a distance, 64 values; the low 2 bits (length 2) or the
    /// dictionary's 4 to 6 bits follow as they are.
    /// </summary>
    public static readonly byte[] DistBits =
    [
        2, 4, 4, 5, 5, 5, 5, 6, 6, 6, 6, 6, 6, 6, 6, 6,
        6, 6, 6, 6, 6, 6, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7,
        7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7,
        8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8,
    ];

    /// <summary>The code of the top bits of each distance.</summary>
    public static readonly byte[] DistCode = [.. Codes(DistBits).Select(code => (byte)code)];

    /// <summary>The canonical codes of a table of code lengths, inverted and bit-reversed for the stream.</summary>
    static ushort[] Codes(byte[] bits)
    {
        var codes = new ushort[bits.Length];
        var next = 0;
        for (var length = 1; length <= 16; length++, next <<= 1)
            for (var symbol = 0; symbol < bits.Length; symbol++)
            {
                if (bits[symbol] != length) continue;
                // For example the single 2-bit length code 00 is inverted to 11 and sent as 0x03.
                int inverted = ~next++ & ((1 << length) - 1), reversed = 0;
                for (var bit = 0; bit < length; bit++)
                    reversed |= (inverted >> bit & 1) << (length - 1 - bit);
                codes[symbol] = (ushort)reversed;
            }
        return codes;
    }
}
