/*
 * Compresses a byte stream in the DCL Implode format, pulling input through a read callback and
 * pushing output through a write callback. Compress builds the literal, length and distance code
 * tables for the chosen type and dictionary size. WriteCompressed then reads the input in 4 KB
 * blocks into a sliding window, indexes every byte pair with SortPairs, and asks FindRepetition
 * for the longest earlier match at each position. OutputBits packs the literals and matches
 * least-significant bit first and flushes them 2 KB at a time; WriteEnd adds the end code and
 * writes what remains. Every working variable, table and buffer sits at a fixed offset in one work
 * area and is read and written as 16-bit little-endian words.
 */
using System;

namespace Jalleren.Persistence;

/// <summary>
/// Compresses data in the DCL Implode format, keeping all of its working state in one
/// byte work area.
/// </summary>
public sealed class Implode
{
    /// <summary>
    /// Holds every table, counter and buffer at the offsets below. The input window at WorkBuffAt
    /// spans 0x2204 bytes: room for a 0x1000-byte dictionary, a 0x1000-byte block and 0x204 bytes
    /// of look-ahead.
    /// </summary>
    private readonly byte[] _w = new byte[WorkSize];

    public Implode() { }

    /// <summary>
    /// Seeds the work area from a given one. A shorter span leaves the remaining bytes zero, and
    /// bytes beyond WorkSize are ignored.
    /// </summary>
    public Implode(ReadOnlySpan<byte> workArea) =>
        workArea[..Math.Min(workArea.Length, WorkSize)].CopyTo(_w);

    public const int WorkSize = 35256;
    private const int Distance = 0x00;   // distance of the repetition found
    private const int OutBytes = 0x02;   // bytes in the output buffer
    private const int OutBits = 0x04;    // bit position within it
    private const int DsizeBits = 0x06;  // size code
    private const int DsizeMask = 0x08;  // 2 ^ DsizeBits - 1
    private const int Ctype = 0x0A;      // 0 binary codes, 1 ASCII codes
    /// <summary>
    /// Dictionary size in bytes, one of 0x400, 0x800 or 0x1000 once Compress accepts it.
    /// </summary>
    private const int DsizeBytes = 0x0C;
    /// <summary>
    /// The distance tables hold 0x40 entries each. The bit-length table spans 0x306 slots up to
    /// ChCodesAt: 0-0xFF for literals, lengths from 0x100, and EndCode last.
    /// </summary>
    private const int DistBitsAt = 0x0E;
    private const int DistCodesAt = 0x4E;
    private const int ChBitsAt = 0x8E;
    private const int ChCodesAt = 0x394;
    /// <summary>
    /// Holds 0x900 word counters, one per pair hash first*8+second, whose largest value 255*8+255 =
    /// 2295 fits below 0x900.
    /// </summary>
    private const int PairHashIndexAt = 0x9A8;
    /// <summary>
    /// Holds 0x802 bytes: a 0x800-byte block plus room for the byte that spills over before a
    /// flush.
    /// </summary>
    private const int OutBuffAt = 0x1BAA;
    private const int WorkBuffAt = 0x23AC;
    /// <summary>
    /// Holds the word-sized position of every indexed pair, grouped by hash.
    /// </summary>
    private const int PairHashOffsetsAt = 0x45B0;
    private const int EndCode = 773;

    /// <summary>
    /// Fills the input buffer and returns the number of bytes read: 0 at the end of the data.
    /// </summary>
    public delegate int ReadBlock(byte[] buffer, int at, int size);

    /// <summary>Writes a block of compressed output.</summary>
    public delegate void WriteBlock(byte[] buffer, int at, int size);

    private ReadBlock _read = (_, _, _) => 0;
    private WriteBlock _write = (_, _, _) => { };

    /// <returns>0 on success, 1 for an unsupported dictionary size, 2 for an unsupported type.</returns>
    public int Compress(ReadBlock read, WriteBlock write, int type, int dictionarySize)
    {
        _read = read; _write = write;
        SetWord(DsizeBytes, dictionarySize);
        SetWord(Ctype, type);
        SetWord(DsizeBits, 4);
        SetWord(DsizeMask, 15);
        // Only the low 16 bits choose the size. The raw low distance bits grow with it: 4 for 1
        // KB, 5 for 2 KB, 6 for 4 KB.
        switch (dictionarySize & 0xFFFF)
        {
            case 0x800:
                SetWord(DsizeBits, 5);
                SetWord(DsizeMask, 31);
                break;
            case 0x1000:
                SetWord(DsizeBits, 6);
                SetWord(DsizeMask, 63);
                break;
            case 0x400:
                break;
            default:
                return 1;
        }
        switch (type & 0xFFFF)
        {
            // In binary mode every literal takes 9 bits: since the code is 2*i, a 0 flag bit is
            // followed by the byte itself.
            case 0:
                for (var i = 0; i < 0x100; i++)
                {
                    _w[ChBitsAt + i] = 9;
                    SetWord(ChCodesAt + 2 * i, 2 * i);
                }
                break;
            // Table codes are shifted up one bit, so the first bit written is again a 0 literal
            // flag and each length grows by one.
            case 1:
                for (var i = 0xFF; i >= 0; i--)
                {
                    _w[ChBitsAt + i] = (byte)(DclTables.ChBitsAsc[i] + 1);
                    SetWord(ChCodesAt + 2 * i, DclTables.ChCodeAsc[i] << 1);
                }
                break;
            default:
                return 2;
        }
        // Fills the length slots from 0x100. Each of the 16 length classes covers 2^ExLenBits
        // lengths, each coded as a 1 flag bit, the class code, then j as extra bits.
        var repeatCode = 0x100;
        for (var i = 0; i < 0x10; i++)
        {
            var count = 1 << DclTables.ExLenBits[i];
            for (var j = 0; j < count; j++)
            {
                _w[ChBitsAt + repeatCode] = (byte)(DclTables.LenBits[i] + 1 + DclTables.ExLenBits[i]);
                SetWord(ChCodesAt + 2 * repeatCode,
                    (((j << DclTables.LenBits[i]) | DclTables.LenCode[i]) << 1) + 1);
                repeatCode++;
            }
        }
        DclTables.DistCode.CopyTo(_w, DistCodesAt);
        DclTables.DistBits.CopyTo(_w, DistBitsAt);
        WriteCompressed();
        return 0;
    }

    private void WriteCompressed()
    {
        // Coding of the first block starts right after the dictionary and look-ahead room, where
        // fresh input is read.
        var memMaxBuf = WorkBuffAt + Word(DsizeBytes) + 0x204;
        // The two header bytes are the type and the dictionary bit count.
        _w[OutBuffAt] = _w[Ctype];
        _w[OutBuffAt + 1] = _w[DsizeBits];
        SetWord(OutBytes, 2);
        // OutputBits ORs bits into place, so the buffer must start cleared.
        Array.Clear(_w, OutBuffAt + 2, 0x800);
        // Counts blocks until the full dictionary history precedes the coding start, and picks
        // where SortPairs begins.
        var deferredFill = 0;
        var atEnd = false;
        SetWord(OutBits, 0);
        while (true)
        {
            var size = 0x1000;
            var bytesRead = 0;
            do
            {
                // Keeps reading until a full 0x1000-byte block is in or the reader returns 0.
                var got = _read(_w, WorkBuffAt + Word(DsizeBytes) + 0x204 + bytesRead, size);
                if (got == 0)
                {
                    // Empty input yields just the header and the end code.
                    if (bytesRead == 0 && deferredFill == 0) { WriteEnd(); return; }
                    atEnd = true;
                    break;
                }
                bytesRead += got;
                size -= got;
            } while (size != 0);

            // Until the input ends, the last 0x204 bytes read are held back as look-ahead, so a
            // 516-byte match never runs past the data; they are coded after the next shift.
            var bufEnd = WorkBuffAt + Word(DsizeBytes) + bytesRead + (atEnd ? 0x204 : 0);
            switch (deferredFill)
            {
                case 0:
                    if (Word(DsizeBytes) != 0x1000) deferredFill++;
                    // The pair index runs up to bufEnd and reads one byte beyond it for the last
                    // pair.
                    SortPairs(memMaxBuf, bufEnd + 1);
                    deferredFill++;
                    break;
                case 1:
                    SortPairs(memMaxBuf + 0x204 - Word(DsizeBytes), bufEnd + 1);
                    deferredFill++;
                    break;
                default:
                    SortPairs(memMaxBuf - Word(DsizeBytes), bufEnd + 1);
                    break;
            }
            var current = memMaxBuf;
            while (bufEnd > current)
            {
                var len = FindRepetition(current);
                var emitLiteral = false;
                while (true)
                {
                    // Two-byte matches carry only 8 distance bits, so a stored distance of 0x100
                    // or more goes out as a literal.
                    if (len == 0 || len == 2 && Word(Distance) >= 0x100) { emitLiteral = true; break; }
                    if (atEnd && current + len > bufEnd)
                    {
                        // At the end of the input, a match is cut to the bytes that remain.
                        len = bufEnd - current;
                        if (len < 2 || len == 2 && Word(Distance) >= 0x100) emitLiteral = true;
                        break;
                    }
                    // A match of 8 or more is taken at once, without looking one byte ahead.
                    if (len >= 8 || current + 1 >= bufEnd) break;
                    // Deferred parsing: a literal followed by a strictly longer match is cheaper.
                    var repLength = len;
                    var upcomingDistance = Word(Distance);
                    var nextLength = FindRepetition(current + 1);
                    // The current match stays unless the next one is longer, and a one-byte gain
                    // is not taken when the current distance is 128 or less. Distance is restored
                    // because the second search overwrote it.
                    if (nextLength <= repLength || repLength + 1 >= nextLength && upcomingDistance <= 128)
                    {
                        len = repLength;
                        SetWord(Distance, upcomingDistance);
                        break;
                    }
                    OutputBits(_w[ChBitsAt + _w[current]], Word(ChCodesAt + 2 * _w[current]));
                    current++;
                    // Distance now holds the next position's match, and the checks run again from
                    // there.
                    len = nextLength;
                }
                if (emitLiteral)
                {
                    OutputBits(_w[ChBitsAt + _w[current]], Word(ChCodesAt + 2 * _w[current]));
                    current++;
                    continue;
                }

                // The length slot is len + 0xFE, so length 2 uses slot 0x100.
                OutputBits(_w[ChBitsAt + len + 0xFE], Word(ChCodesAt + 2 * (len + 0xFE)));
                if (len == 2)
                {
                    // The upper distance bits pick a table code and the low 2 bits follow raw. For
                    // example, stored distance 37 sends code 9, then bits 01.
                    var d = Word(Distance) >> 2;
                    OutputBits(_w[DistBitsAt + d], _w[DistCodesAt + d]);
                    OutputBits(2, _w[Distance] & 3);
                }
                else
                {
                    // With a 4 KB dictionary, distance 1000 sends code 15 (1000 >> 6) and then
                    // 1000 & 63 = 40 in 6 bits.
                    var d = Word(Distance) >> (_w[DsizeBits] & 0x1F);
                    OutputBits(_w[DistBitsAt + d], _w[DistCodesAt + d]);
                    OutputBits(Word(DsizeBits), Word(DsizeMask) & Word(Distance));
                }
                current += len;
            }
            if (!atEnd)
            {
                // Slides the window down by one block, keeping the last dictionary bytes as
                // history plus the held-back look-ahead. current moves with it and may already sit
                // inside that look-ahead after a long match.
                Array.Copy(_w, WorkBuffAt + 0x1000, _w, WorkBuffAt, Word(DsizeBytes) + 0x204);
                current -= 0x1000;
            }
            memMaxBuf = current;
            if (atEnd) break;
        }
        WriteEnd();
    }

    private void WriteEnd()
    {
        OutputBits(_w[ChBitsAt + EndCode], Word(ChCodesAt + 2 * EndCode));
        // A partly filled last byte is counted so that it is written too.
        if (Word(OutBits) != 0) SetWord(OutBytes, Word(OutBytes) + 1);
        _write(_w, OutBuffAt, Word(OutBytes));
    }

    /// <summary>
    /// Counting sort of the positions in the range by their byte-pair hash, so that each
    /// hash lists its positions in ascending order.
    /// </summary>
    private void SortPairs(int begin, int end)
    {
        Array.Clear(_w, PairHashIndexAt, 0x900 * 2);
        // Indexes positions begin to end - 1, each by the pair it starts. The counters step by 2
        // because they hold byte offsets into a word table.
        var pairCount = unchecked((ushort)(end - begin));
        var wordCount = pairCount;
        var atEnd = false;
        var inpp = begin;
        while (!atEnd)
        {
            var at = PairHashIndexAt + 2 * (_w[inpp] * 8 + _w[inpp + 1]);
            SetWord(at, Word(at) + 2);
            if (wordCount == 1) atEnd = true;
            else wordCount--;
            inpp++;
        }
        var offset = PairHashOffsetsAt;
        // Running sums turn each counter into the end of its bucket in the position table.
        for (var i = 0; i < 0x900; i++)
        {
            offset += Word(PairHashIndexAt + 2 * i);
            SetWord(PairHashIndexAt + 2 * i, offset);
        }
        atEnd = false;
        wordCount = pairCount;
        var p = end;
        // Walking back from the end and pre-decrementing each bucket stores its positions in
        // ascending order, leaving each counter at its bucket's first entry.
        while (!atEnd)
        {
            var second = _w[p--];
            var first = _w[p];
            var at = PairHashIndexAt + 2 * (first * 8 + second);
            SetWord(at, Word(at) - 2);
            // Positions are absolute work-area indices stored as 16-bit words.
            SetWord(Word(at), p);
            if (wordCount == 1) atEnd = true;
            else wordCount--;
        }
    }

    /// <summary>
    /// Length of the longest earlier repetition of the bytes at the position, 0 when there is
    /// none of at least two bytes; its distance is left in Distance.
    /// </summary>
    private int FindRepetition(int input)
    {
        var lastLength = 1;
        // Different pairs can share a hash: (0,8) and (1,0) both give 8. Candidates are therefore
        // rechecked at the first byte.
        var listAt = PairHashIndexAt + 2 * (_w[input] * 8 + _w[input + 1]);
        var at = Word(listAt);
        // Candidates older than the dictionary size are skipped, and the bucket head is moved past
        // them for good, since later calls use only larger positions.
        var limit = unchecked((ushort)(input - Word(DsizeBytes) + 1));
        if (Word(at) < limit)
        {
            do { at += 2; } while (Word(at) < limit);
            SetWord(listAt, at);
        }
        var lastPos = unchecked((ushort)(input - 1));
        var curPos = Word(at);
        // Buckets are ascending, so a first candidate at input - 1 or later means there is no
        // usable match.
        if (curPos >= lastPos) return 0;
        while (true)
        {
            // A candidate can beat the best only if it agrees at the best's last byte, which is a
            // cheap test before the full compare.
            if (_w[lastLength - 1 + curPos] == _w[lastLength - 1 + input] && _w[input] == _w[curPos])
            {
                var inpp = input + 2;
                curPos += 2;
                // Compares up to 514 more bytes after the known pair; length = 516 minus the bytes
                // left, with a mismatched byte counted back in. A mismatch on the first compared
                // byte leaves 513, plus 1 gives 514, so the length is 2; all equal gives 516.
                var max = RepeatCompare(ref inpp, ref curPos, 514, out var allEqual);
                if (!allEqual) max++;
                // ~(x - 517) & 0xFFFF equals 516 - x.
                max = ~(max - 517) & 0xFFFF;
                // Ties go to the later candidate, which has the smaller distance.
                if (lastLength <= max)
                {
                    // The stored distance is one less than the gap between the two starts.
                    SetWord(Distance, inpp - 1 - curPos);
                    lastLength = max;
                    // From length 14 on, the search stops at the 516 maximum, returns when no
                    // candidate is left, and switches to the link search when at least two
                    // candidates remain.
                    if (max >= 14)
                    {
                        if (max == 516) return max;
                        if (Word(at + 2) >= lastPos) return lastLength;
                        if (Word(at + 4) < lastPos) break;
                    }
                }
            }
            at += 2;
            curPos = Word(at);
            if (curPos >= lastPos) return lastLength < 2 ? 0 : lastLength;
        }

        // Failure links over the best match, so that later starts resume where it left off.
        var link = 0;
        // Builds Knuth-Morris-Pratt failure links over the best match's bytes; 0xFFFF at index 0
        // ends the fall-back chain.
        _next[1] = 0;
        _next[0] = 0xFFFF;
        var j = 1;
        var p = lastLength;
        do
        {
            var ch = _w[input + j];
            while (_w[input + link] != ch)
            {
                link = _next[link];
                if (link >= 0x8000) break;
            }
            link = (link + 1) & 0xFFFF;
            j++;
            _next[j] = (ushort)link;
        } while (p > j);
        var savedLink = link;
        var savedJ = j;
        // rest marks where the next candidate must reach; candidates whose start plus the link
        // falls short of it are skipped.
        var rest = Word(at) + p + 1;
        while (true)
        {
            rest--;
            link = _next[p];
            if (link == 0xFFFF) link = 0;
            do
            {
                at += 2;
                curPos = Word(at);
                if (curPos >= lastPos) return lastLength;
            } while (((curPos + link) & 0xFFFF) < rest);

            // If the candidate agrees at the best's last pair, comparison resumes at the link
            // offset when that lines up with rest, and otherwise from offset 0.
            if (Pair(curPos + lastLength - 2) == Pair(input + lastLength - 2))
            {
                p = link;
                if (((curPos + p) & 0xFFFF) != rest)
                {
                    p = 0; rest = curPos;
                }
            }
            else
            {
                // Otherwise finds the next candidate matching both that pair and the first byte,
                // and compares from offset 2.
                do
                {
                    at += 2;
                    rest = Word(at);
                    if (rest >= lastPos) return lastLength;
                } while (Pair(lastLength - 2 + rest) != Pair(lastLength - 2 + input) || _w[input] != _w[rest]);
                p = 2; rest += 2;
            }
            var inpp = input + p;
            // Offset p becomes a count of 516 - p bytes left to compare, and the result converts
            // back to a length as in the first loop.
            p = ~(p - 517) & 0xFFFF;
            p = RepeatCompare(ref inpp, ref rest, p, out var allEqual);
            if (!allEqual) p++;
            p = ~(p - 517) & 0xFFFF;
            if (lastLength <= p)
            {
                SetWord(Distance, inpp - 1 - rest);
                if (lastLength < p)
                {
                    if (p == 516) return p;
                    lastLength = p;
                    // A longer best extends the failure links up to its new length, continuing
                    // from the saved state.
                    do
                    {
                        var ch = _w[input + savedJ];
                        while (_w[input + savedLink] != ch)
                        {
                            savedLink = _next[savedLink];
                            if (savedLink >= 0x8000) break;
                        }
                        savedLink = (savedLink + 1) & 0xFFFF;
                        savedJ++;
                        _next[savedJ] = (ushort)savedLink;
                    } while (p > savedJ);
                }
            }
        }
    }

    /// <summary>
    /// Compares up to count byte pairs, moving both positions past the last one compared,
    /// and returns how many were left uncompared.
    /// </summary>
    private int RepeatCompare(ref int si, ref int di, int count, out bool equal)
    {
        // equal stays false when count is 0. Otherwise it reports the last comparison, so a run
        // that uses up count with every byte equal returns 0 with equal true.
        equal = false;
        while (count != 0)
        {
            equal = _w[si] == _w[di];
            si++; di++; count--;
            if (!equal) break;
        }
        return count;
    }

    /// <summary>
    /// Reads two bytes as one little-endian value, so a pair is compared in one test.
    /// </summary>
    private int Pair(int at) => _w[at] | (_w[at + 1] << 8);

    private void OutputBits(int count, int bits)
    {
        // More than 8 bits go out as the low 8, then the rest.
        bits &= 0xFFFF;
        if (count > 8)
        {
            OutputBits(8, bits);
            count -= 8;
            bits >>= 8;
        }
        var r = Word(OutBits);
        var ob = Word(OutBytes);
        // For example, at bit 6 a 4-bit code puts its low two bits in bits 6-7; combined is 10,
        // above 8, so bits >> 2 starts the next byte and the position becomes 2.
        _w[OutBuffAt + ob] |= (byte)(bits << r);
        var combined = r + count;
        SetWord(OutBits, combined);
        if (combined > 8)
        {
            ob++;
            bits >>= 8 - r;
            _w[OutBuffAt + ob] = (byte)bits;
            SetWord(OutBits, combined & 7);
        }
        else
        {
            SetWord(OutBits, combined & 7);
            // Exactly filling the byte moves on to a fresh one.
            if ((combined & 7) == 0) ob++;
        }
        SetWord(OutBytes, ob);
        if (ob >= 0x800) FlushOutput();
    }

    private void FlushOutput()
    {
        // OutBytes is 0x800 here, because each step advances it by at most one before checking.
        // The partly filled byte there is moved to the front of the cleared buffer so packing
        // carries on.
        _write(_w, OutBuffAt, 0x800);
        var carry = _w[OutBuffAt + Word(OutBytes)];
        var retained = _w[OutBuffAt + 0x800];
        SetWord(OutBytes, Word(OutBytes) - 0x800);
        Array.Clear(_w, OutBuffAt, 0x802);
        if (Word(OutBytes) != 0) _w[OutBuffAt] = retained;
        if (Word(OutBits) != 0) _w[OutBuffAt + Word(OutBytes)] = carry;
    }

    /// <summary>DCL's working variables are stored least-significant byte first.</summary>
    private int Word(int at) => _w[at] | (_w[at + 1] << 8);
    /// <summary>
    /// Keeps only the low 16 bits of the value.
    /// </summary>
    private void SetWord(int at, int value)
    {
        _w[at] = (byte)value;
        _w[at + 1] = (byte)(value >> 8);
    }

    /// <summary>
    /// Failure-link table for FindRepetition, one entry per offset within a match.
    /// </summary>
    private readonly ushort[] _next = new ushort[0x204];
}
