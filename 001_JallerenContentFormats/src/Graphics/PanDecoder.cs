/*
 * Turns a compressed PAN animation into a list of full 320×200 indexed frames that share one
 * embedded palette. Decode first runs Pan0070Decoder over the raw bytes to rebuild a "logical
 * stream". That stream holds a 16-bit magic word, a frame count, a table with one 16-bit length
 * per frame, a 768-byte palette and the frame records. The length table is read twice: once during
 * decompression to learn where the logical stream ends, and again to cut the stream into record
 * boundaries. Records are then replayed in order onto a single framebuffer, so each frame is drawn
 * over the previous frame's pixels.
 */
using System.Buffers.Binary;

namespace Jalleren.Content.Formats.Graphics;

/// <summary>
/// One replayed frame; the three offset properties forward to the record's absolute boundaries
/// inside the logical stream.
/// </summary>
public sealed record PanFrame(
    int Index,
    IndexedImage Image,
    Palette256 Palette,
    TimeSpan Duration,
    PanFrameRecord Record)
{
    public int LogicalRecordStartOffset => Record.LogicalRecordStartOffset;
    public int LogicalRecordEndOffset => Record.LogicalRecordEndOffset;
    public int LogicalRecordLength => Record.LogicalRecordLength;
}

public sealed class PanDecoder
{
    private const int MagicWord = 0x0A5A;
    private const int PaletteByteLength = 768;
    /// <summary>
    /// One byte per pixel at 320×200, so every frame record writes into this 64000-byte area.
    /// </summary>
    private const int FramebufferLength = 320 * 200;
    private static readonly byte[] FrameSignature = [0x42, 0x00, 0x01, 0x00];

    public Pan Decode(string assetName, Stream stream)
    {
        if (string.IsNullOrWhiteSpace(assetName))
        {
            throw new ArgumentException("Asset name is required.", nameof(assetName));
        }

        if (stream is null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        // The whole input stream is buffered here and decoding works on the array; this method
        // does not dispose the caller's stream.
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return Decode(assetName, memory.ToArray());
    }

    public Pan Decode(string assetName, ReadOnlySpan<byte> bytes)
    {
        if (string.IsNullOrWhiteSpace(assetName))
        {
            throw new ArgumentException("Asset name is required.", nameof(assetName));
        }

        // Decompression must come first, because the magic word, frame count and table only exist
        // in the decoded logical stream.
        var logical = DecodeLogicalStream(bytes);
        if (logical.Length < 4)
        {
            throw new InvalidDataException("PAN logical stream is too short to contain a header.");
        }

        var magic = ReadUInt16(logical, 0);
        var observedFrameCount = ReadUInt16(logical, 2);
        if (magic != MagicWord)
        {
            throw new InvalidDataException(
                $"PAN logical stream magic mismatch. Expected 0x{MagicWord:X4}, got 0x{magic:X4}.");
        }

        // With 3 frames the header takes 4 + 3·2 = 10 bytes, the palette occupies 10..777 and the
        // first record starts at 778; checked arithmetic turns an overflow into an
        // OverflowException.
        var headerByteLength = checked(4 + observedFrameCount * 2);
        var paletteByteOffset = checked(headerByteLength + PaletteByteLength);
        if (paletteByteOffset > logical.Length)
        {
            throw new InvalidDataException("PAN logical stream ends before the embedded palette is complete.");
        }

        var header = new PanHeader(
            (int)magic,
            observedFrameCount,
            RecordTableOffset: 4,
            PaletteOffset: headerByteLength,
            FirstRecordOffset: paletteByteOffset,
            LogicalStreamLength: logical.Length);

        // The records are validated before the palette is read, so a table that runs past the
        // stream is reported first.
        var records = ReadFrameRecords(logical, observedFrameCount, paletteByteOffset);
        var palette = ReadPalette(logical.AsSpan(headerByteLength, PaletteByteLength));
        var frames = ReplayFrames(assetName, logical, records, palette);
        return new Pan(assetName, header, palette, frames);
    }

    private static byte[] DecodeLogicalStream(ReadOnlySpan<byte> bytes)
    {
        var decoder = new Pan0070Decoder(bytes);
        var output = new List<byte>(bytes.Length * 2);
        // This stays null until enough output exists to read the whole length table, and after
        // that it is computed only once.
        int? expectedLogicalLength = null;
        // SETPANRAW sizes its granular fill as frame_count * 2.  The
        // table-implied source length, not the first 64 KiB callback result,
        // determines the suspension point.
        for (var callback = 0; callback < 256; callback++)
        {
            var before = output.Count;
            decoder.DecodeSpan(output);
            // The expected length can only be found after the span that decodes the table, so it
            // is retried after each span until it succeeds.
            expectedLogicalLength ??= TryGetExpectedLogicalLength(output);
            if (expectedLogicalLength is { } expected && output.Count >= expected)
            {
                return output.Take(expected).ToArray();
            }

            // A span that adds no bytes means the decoder has nothing more to give, so the loop
            // stops and the method throws.
            if (output.Count == before)
            {
                break;
            }
        }

        throw new InvalidDataException("PAN stream did not produce a complete logical stream.");
    }

    private static int? TryGetExpectedLogicalLength(List<byte> output)
    {
        // Returning null here leaves the caller waiting for more output; the magic test stops a
        // wrong stream from being treated as a length table.
        if (output.Count < 4
            || (output[0] | (output[1] << 8)) != MagicWord)
        {
            return null;
        }

        var frameCount = output[2] | (output[3] << 8);
        // A frame count of zero never gives a length, so such a stream runs through all spans and
        // ends with the incomplete-stream exception.
        if (frameCount is <= 0 or > 4096)
        {
            return null;
        }

        var headerLength = checked(4 + frameCount * 2);
        if (output.Count < headerLength)
        {
            return null;
        }

        // The table entries add up to the full logical length, header and palette included.
        // Entries 0x400 and 0x100 give 1280; if every entry is zero the result is 0, and Decode
        // then rejects the empty stream as too short.
        var recordBytes = 0;
        for (var index = 0; index < frameCount; index++)
        {
            var offset = 4 + index * 2;
            recordBytes += output[offset] | (output[offset + 1] << 8);
        }

        return recordBytes;
    }

    private static PanFrameRecord[] ReadFrameRecords(
        byte[] logical,
        int frameCount,
        int firstRecordOffset)
    {
        var records = new PanFrameRecord[frameCount];
        // Record i ends at the running sum of entries 0..i, counted from the start of the stream,
        // and record 0 starts after the palette. With 3 frames and entries 0x400, 0x100, 0x100,
        // the records are 778..1024, 1024..1280 and 1280..1536.
        var start = firstRecordOffset;
        var sum = 0;
        for (var index = 0; index < frameCount; index++)
        {
            sum = checked(sum + ReadUInt16(logical, 4 + index * 2));
            records[index] = new PanFrameRecord(index, start, sum);
            start = sum;
        }

        // Ends only increase, so checking the last record covers the whole table; a first entry
        // smaller than the palette end is caught later in ReplayFrames as an invalid boundary.
        if (records.Length > 0 && records[^1].LogicalRecordEndOffset > logical.Length)
        {
            throw new InvalidDataException(
                "PAN record table points beyond the decoded logical stream.");
        }

        return records;
    }

    private static Palette256 ReadPalette(ReadOnlySpan<byte> rawPalette)
    {
        if (rawPalette.Length != PaletteByteLength)
        {
            throw new InvalidDataException("PAN palette must contain exactly 768 bytes.");
        }

        var colors = new Rgb24[256];
        for (var index = 0; index < colors.Length; index++)
        {
            var offset = index * 3;
            colors[index] = new Rgb24(
                Vga6ToRgb8(rawPalette[offset]),
                Vga6ToRgb8(rawPalette[offset + 1]),
                Vga6ToRgb8(rawPalette[offset + 2]));
        }

        return new Palette256(colors);
    }

    private static List<PanFrame> ReplayFrames(
        string assetName,
        byte[] logical,
        IReadOnlyList<PanFrameRecord> records,
        Palette256 palette)
    {
        // One framebuffer is reused for all frames and is never cleared, so skipped pixels keep
        // the colour that earlier frames gave them.
        var framebuffer = new byte[FramebufferLength];
        var frames = new List<PanFrame>(records.Count);
        // The image label is the upper-cased name, with ".PAN" added when the name has no
        // extension, so "intro" labels frame 0 "INTRO.PAN#0".
        var fileName = assetName.ToUpperInvariant() + (Path.HasExtension(assetName) ? string.Empty : ".PAN");
        for (var frameIndex = 0; frameIndex < records.Count; frameIndex++)
        {
            var record = records[frameIndex];
            var start = record.LogicalRecordStartOffset;
            var end = record.LogicalRecordEndOffset;
            if (end < start || end > logical.Length)
            {
                throw new InvalidDataException(
                    $"{assetName} frame {frameIndex} has an invalid record boundary.");
            }

            DecodeFrameRecord(
                assetName,
                frameIndex,
                logical.AsSpan(start, end - start),
                framebuffer);

            frames.Add(new PanFrame(
                frameIndex,
                new IndexedImage(320, 200, framebuffer, $"{fileName}#{frameIndex}"),
                palette,
                TimeSpan.Zero,
                record));
        }

        return frames;
    }

    private static void DecodeFrameRecord(
        string assetName,
        int frameIndex,
        ReadOnlySpan<byte> record,
        Span<byte> framebuffer)
    {
        if (record.Length < FrameSignature.Length
            || !record[..FrameSignature.Length].SequenceEqual(FrameSignature))
        {
            throw new InvalidDataException(
                $"{assetName} frame {frameIndex} does not begin with the expected 42/1 signature.");
        }

        // Decoding starts right after the signature. Destination is a linear pixel position; skips
        // only move it forward, and the buffer bounds are checked only when a fill or copy writes.
        var source = FrameSignature.Length;
        var destination = 0;
        while (source < record.Length)
        {
            var marker = record[source++];
            // A marker with the high bit set is a skip: 0x85 skips 5 pixels, while 0x80 brings in
            // a 16-bit control word.
            if ((marker & 0x80) != 0)
            {
                var index = marker - 0x80;
                if (index == 0)
                {
                    var control = ReadUInt16(record, source);
                    source += 2;
                    // A zero control word ends the frame, and it must end exactly at the record
                    // boundary taken from the table.
                    if (control == 0)
                    {
                        if (source != record.Length)
                        {
                            throw new InvalidDataException(
                                $"{assetName} frame {frameIndex} ended before its table boundary.");
                        }

                        return;
                    }

                    // With bit 15 clear the whole word is a skip, so 0x0140 moves forward 320
                    // pixels, which is one row.
                    if ((control & 0x8000) == 0)
                    {
                        destination = checked(destination + control);
                        continue;
                    }

                    // With bits 15 and 14 both set, the low 14 bits are a run length followed by
                    // one fill byte: 0xC010 fills 16 pixels.
                    if ((control & 0x4000) != 0)
                    {
                        var count = control - 49152;
                        var value = record[source++];
                        Fill(framebuffer, destination, count, value, assetName, frameIndex);
                        destination = checked(destination + count);
                    }
                    else
                    {
                        // With bit 15 set and bit 14 clear, the low 14 bits count the literal
                        // bytes that follow.
                        var count = control - 32768;
                        CopyLiteral(record, ref source, framebuffer, destination, count, assetName, frameIndex);
                        destination = checked(destination + count);
                    }

                    continue;
                }

                destination = checked(destination + index);
                continue;
            }

            if (marker == 0)
            {
                // Marker 0 is a short run. The first byte read is passed as Fill's count and the
                // second as its value, so the pair 05 07 writes five pixels of 7.
                var offset = record[source++];
                var count = record[source++];
                Fill(framebuffer, destination, offset, count, assetName, frameIndex);
                destination = checked(destination + offset);
                continue;
            }

            // Markers 1..0x7F copy that many literal bytes that follow the marker.
            CopyLiteral(record, ref source, framebuffer, destination, marker, assetName, frameIndex);
            destination = checked(destination + marker);
        }

        // Running out of record bytes without the zero control word is treated as a corrupt frame.
        throw new InvalidDataException(
            $"{assetName} frame {frameIndex} did not terminate with end16.");
    }

    private static void CopyLiteral(
        ReadOnlySpan<byte> sourceBytes,
        ref int source,
        Span<byte> framebuffer,
        int destination,
        int count,
        string assetName,
        int frameIndex)
    {
        EnsureRange(sourceBytes.Length, source, count,
            $"{assetName} frame {frameIndex} literal source");
        EnsureRange(framebuffer.Length, destination, count,
            $"{assetName} frame {frameIndex} literal destination");
        sourceBytes.Slice(source, count).CopyTo(framebuffer.Slice(destination, count));
        source += count;
    }

    private static void Fill(
        Span<byte> framebuffer,
        int destination,
        int count,
        byte value,
        string assetName,
        int frameIndex)
    {
        EnsureRange(framebuffer.Length, destination, count,
            $"{assetName} frame {frameIndex} fill destination");
        framebuffer.Slice(destination, count).Fill(value);
    }

    private static void EnsureRange(int length, int offset, int count, string label)
    {
        // Comparing count with length minus offset avoids computing offset plus count, which could
        // overflow; offset 10 and count 2 in a 12-byte buffer pass, while count 3 fails.
        if (offset < 0 || count < 0 || offset > length || count > length - offset)
        {
            throw new InvalidDataException(label + " range is outside the expected buffer.");
        }
    }

    private static ushort ReadUInt16(ReadOnlySpan<byte> bytes, int offset)
    {
        EnsureRange(bytes.Length, offset, 2, "u16 read");
        return (ushort)(bytes[offset] | (bytes[offset + 1] << 8));
    }

    private static byte Vga6ToRgb8(byte value)
    {
        value &= 0x3F;
        // The 6-bit value is widened to 8 bits by copying its top bits into the low bits, so 63
        // becomes 252 | 3 = 255 and 0 stays 0.
        return (byte)((value << 2) | (value >> 4));
    }

    /// <summary>
    /// Models an LZ decompressor in 16-bit register terms. Control bits are drawn from _bp, with
    /// _dx counting down the bits left and _carry holding the bit just shifted out. Input bytes are
    /// read through _si from a sparse 64 KiB address space that is filled in blocks of 0x1000.
    /// </summary>
    private sealed class Pan0070Decoder
    {
        private const int BufferBase = 0xA897;
        private const int BufferEnd = 0xB896;
        private const int InitialSi = 0xB897;

        private readonly ReadOnlyMemory<byte> _raw;
        private int _rawOffset;
        private int _bp;
        private int _dx;
        private bool _carry;
        /// <summary>
        /// Maps each 16-bit address to the byte stored there; an address that was never written
        /// reads as zero.
        /// </summary>
        private readonly Dictionary<int, byte> _memory = new();
        /// <summary>
        /// The read pointer starts one past BufferEnd, so the first EnsureWord triggers a Refill
        /// before any byte is read.
        /// </summary>
        private int _si = InitialSi;

        public Pan0070Decoder(ReadOnlySpan<byte> raw) => _raw = raw.ToArray();

        public int DecodeSpan(List<byte> output)
        {
            var before = output.Count;
            // _dx is zero only before the first call; once the decoder is running NextControlBit
            // resets it to 16, so later calls resume with the control word they already hold.
            if (_dx == 0)
            {
                InitialControlWord();
            }

            for (;;)
            {
                // Control bit 1 means a literal byte.
                if (NextControlBit())
                {
                    EnsureByte();
                    output.Add(LoadByte());
                    continue;
                }

                int referenceLength;
                if (NextControlBit())
                {
                    EnsureWord();
                    var encoded = LoadWord();
                    // The top 5 bits of the high byte, with 0xE0 OR-ed above them, form a 13-bit
                    // negative distance. The word 0x1234 gives 0xE234, which is −7628, and its low
                    // 3 bits (2) give a length of 4.
                    var index = (((encoded >> 8 >> 3) | 0xE0) << 8) | (encoded & 0xFF);
                    index &= 0xFFFF;
                    var encodedLength = (encoded >> 8) & 0x07;
                    if (encodedLength != 0)
                    {
                        referenceLength = encodedLength + 2;
                    }
                    else
                    {
                        EnsureByte();
                        var extended = LoadByte();
                        // An extended length byte of 0 or 1 ends this span, leaving the decoder
                        // state ready for the next DecodeSpan call.
                        if (extended <= 1)
                        {
                            return output.Count - before;
                        }

                        referenceLength = extended + 1;
                    }

                    CopyFromBackReference(output, index, referenceLength);
                    continue;
                }

                referenceLength = 0;
                // Bits 0,0 mean a short reference: two more control bits give a length of 2..5,
                // and the next byte is an offset inside the last 256 bytes, so 0xF0 reads from 16
                // bytes back. Clearing the carry after each bit makes the next rotation shift a
                // zero into bit 15 of _bp.
                for (var bit = 0; bit < 2; bit++)
                {
                    referenceLength = ((referenceLength << 1) | (NextControlBit() ? 1 : 0)) & 0xFFFF;
                    _carry = false;
                }

                referenceLength += 2;
                EnsureByte();
                CopyFromBackReference(output, 0xFF00 | LoadByte(), referenceLength);
            }
        }

        private void InitialControlWord()
        {
            EnsureWord();
            _bp = LoadWord();
            // The following explicit RCR consumes a real bit.  Do not add an
            // extra sentinel rotation here.
            _dx = 16;
        }

        private void RefreshControlWord()
        {
            EnsureWord();
            _bp = Shr(_bp);
            var fresh = LoadWord();
            _dx = 16;
            _bp = Rcl(fresh);
        }

        private bool NextControlBit()
        {
            // The count wraps at 16 bits. After a refresh it is 16, so each control word yields
            // one bit per call until the count reaches zero again.
            _dx = (_dx - 1) & 0xFFFF;
            if (_dx == 0)
            {
                RefreshControlWord();
            }

            _bp = Rcr(_bp);
            return _carry;
        }

        private int Rcr(int value)
        {
            var oldCarry = _carry;
            _carry = (value & 1) != 0;
            var result = value >> 1;
            if (oldCarry)
            {
                result |= 0x8000;
            }

            return result & 0xFFFF;
        }

        private int Rcl(int value)
        {
            var oldCarry = _carry;
            _carry = (value & 0x8000) != 0;
            var result = (value << 1) & 0xFFFF;
            if (oldCarry)
            {
                result |= 1;
            }

            return result;
        }

        private int Shr(int value)
        {
            _carry = (value & 1) != 0;
            return (value >> 1) & 0xFFFF;
        }

        private void EnsureWord()
        {
            if (_si >= BufferEnd)
            {
                Refill();
            }
        }

        private void EnsureByte()
        {
            if (_si > BufferEnd)
            {
                Refill();
            }
        }

        private void Refill()
        {
            // Bytes below the refill source remain in their previous ring
            // positions; Dictionary keeps that persistence without allocating
            // the whole work buffer.
            var source = _memory.GetValueOrDefault(_si);
            _si = (_si - 0x1000) & 0xFFFF;
            _memory[_si] = source;

            var raw = _raw.Span;
            // At end of input count is zero and the compressed data is reported as truncated.
            var count = Math.Min(0x1000, raw.Length - _rawOffset);
            if (count <= 0)
            {
                throw new InvalidDataException("PAN compressed data ended before an end marker.");
            }

            for (var index = 0; index < count; index++)
            {
                _memory[BufferBase + index] = raw[_rawOffset + index];
            }

            _rawOffset += count;
        }

        private byte LoadByte()
        {
            var value = _memory.GetValueOrDefault(_si);
            _si = (_si + 1) & 0xFFFF;
            return value;
        }

        private int LoadWord()
        {
            var low = LoadByte();
            var high = LoadByte();
            return low | (high << 8);
        }

        private static void CopyFromBackReference(
            List<byte> output,
            int bx,
            int count)
        {
            // MOVLWDECO sign-extends the 16-bit BX back-distance.  Positions
            // that fall outside the decoded output yield zero bytes.
            var signed = ((bx & 0x8000) != 0) ? bx - 0x10000 : bx;
            // Bytes are appended one at a time, so a reference may overlap its own output:
            // distance −1 with length 5 repeats the last byte five times.
            for (var index = 0; index < count; index++)
            {
                var sourceIndex = output.Count + signed;
                output.Add(sourceIndex >= 0 && sourceIndex < output.Count
                    ? output[sourceIndex] : (byte)0);
            }
        }
    }
}
