/*
 * Converts between one 58-byte location record and a Location, reading and writing the same fixed
 * offsets. Write starts from the copy kept when the record was read, so bytes not mapped to any
 * field survive a round trip unchanged.
 */
using System;
using Jalleren.Core.World;

namespace Jalleren.Persistence;

/// <summary>
/// One 58-byte record of the save's location table.
/// </summary>
public static class LocationRecords
{
    public const int Size = 58;
    private const int NameAt = 38;
    private const int NameLength = 20;

    public static Location Read(int index, ReadOnlySpan<byte> r)
    {
        // Keeps a copy of the first 58 bytes as OriginalRecord, so the span must hold at least
        // that many.
        var location = new Location
        {
            Index = index, OriginalRecord = r[..Size].ToArray(), Icon = RecordBytes.UWord(r, 0x00),
            X = RecordBytes.UWord(r, 0x04), Y = RecordBytes.UWord(r, 0x06),
            NoticeRange = RecordBytes.UWord(r, 0x08), Danger = RecordBytes.UWord(r, 0x0A),
            ArrivalCard = RecordBytes.UWord(r, 0x0C), EncounterCard = RecordBytes.UWord(r, 0x0E),
            Size = unchecked((sbyte)r[0x11]), Reputation = RecordBytes.Word(r, 0x12),
            Flags = r[0x14], CacheHandle = RecordBytes.Word(r, 0x18), Mark = RecordBytes.Word(r, 0x1A),
            Name = RecordBytes.Text(r, NameAt, NameLength),
        };
        // Three signed single-byte local values sit at 0x15-0x17, and three words at 0x1C-0x21.
        for (var i = 0; i < 3; i++)
        {
            location.LocalValues[i] = unchecked((sbyte)r[0x15 + i]);
            location.Recorded[i] = RecordBytes.Word(r, 0x1C + 2 * i);
        }
        return location;
    }

    /// <summary>
    /// A new record is the one read out, with the location's fields written back over it.
    /// </summary>
    public static byte[] Write(Location l)
    {
        // A missing or wrongly sized original is replaced by zeros, so unmapped bytes such as
        // 0x02-0x03, 0x10 and 0x22-0x25 then start as zero.
        var r = l.OriginalRecord is { Length: Size } original ? (byte[])original.Clone() : new byte[Size];
        RecordBytes.PutWord(r, 0x00, l.Icon); RecordBytes.PutWord(r, 0x04, l.X);
        RecordBytes.PutWord(r, 0x06, l.Y); RecordBytes.PutWord(r, 0x08, l.NoticeRange);
        RecordBytes.PutWord(r, 0x0A, l.Danger); RecordBytes.PutWord(r, 0x0C, l.ArrivalCard);
        // Signed values are stored as their two's-complement byte.
        RecordBytes.PutWord(r, 0x0E, l.EncounterCard); r[0x11] = unchecked((byte)l.Size);
        RecordBytes.PutWord(r, 0x12, l.Reputation); r[0x14] = unchecked((byte)l.Flags);
        for (var i = 0; i < 3; i++) { r[0x15 + i] = unchecked((byte)l.LocalValues[i]); RecordBytes.PutWord(r, 0x1C + 2 * i, l.Recorded[i]); }
        RecordBytes.PutWord(r, 0x18, l.CacheHandle); RecordBytes.PutWord(r, 0x1A, l.Mark);
        RecordBytes.PutText(r, NameAt, NameLength, l.Name);
        return r;
    }
}
