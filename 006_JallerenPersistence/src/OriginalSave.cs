using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Jalleren.Core;
using Jalleren.Core.Events;

namespace Jalleren.Persistence;

/// The field readers every record of an original file shares: little-endian words and
/// <c>NUL</c>-padded Latin-1 text in fixed columns.
internal static class RecordBytes
{
    /// <summary>
    /// Sign-extended: bytes FF FF read -1 here and 65535 from UWord.
    /// </summary>
    public static int Word(ReadOnlySpan<byte> r, int at) => (short)(r[at] | r[at + 1] << 8);
    public static int UWord(ReadOnlySpan<byte> r, int at) => r[at] | r[at + 1] << 8;

    /// <summary>
    /// Only the low 16 bits are kept. For example, 70000 (0x11170) is stored as 70 11.
    /// </summary>
    public static void PutWord(Span<byte> r, int at, int value)
    {
        r[at] = (byte)value;
        r[at + 1] = (byte)(value >> 8);
    }

    /// Text read to the first <c>NUL</c>, Latin-1.
    public static string Text(ReadOnlySpan<byte> r, int at, int length)
    {
        // Slice throws when the field runs past the span.
        var field = r.Slice(at, length);
        var end = field.IndexOf((byte)0);
        // A field with no NUL is read in full.
        return Encoding.Latin1.GetString(end < 0 ? field : field[..end]);
    }

    /// Writes text padded with <c>NUL</c> — and leaves the field untouched when it already reads as
    /// asked, so a file taken apart and built again stays byte for byte what it was.
    public static void PutText(Span<byte> r, int at, int length, string text)
    {
        // The early return keeps any bytes after the terminator, so an unchanged field stays
        // byte-identical.
        if (Text(r, at, length) == text) return;
        var field = r.Slice(at, length);
        field.Clear();
        var bytes = Encoding.Latin1.GetBytes(text);
        // At most length - 1 bytes are copied, so a field always keeps a NUL. A 4-byte field holds
        // 3 characters.
        bytes.AsSpan(0, Math.Min(bytes.Length, length - 1)).CopyTo(field);
    }
}

/// <summary>
/// The original game's saved-game layout: a fixed <see cref="HeaderSize">239-byte</see> header, the party
/// size, the character count and the five party slots, the five party images and their palettes, the
/// character records, the timed events and the location table, followed by whatever else the file holds.
/// </summary>
public sealed class SaveFile
{
    public const int HeaderSize = 239, PartySlots = 5, ImageSize = 4, PaletteSize = 24;

    /// The sizes of a character record, an event record and a location record, and the table's length.
    public const int CharacterSize = 554, EventSize = 48, LocationSize = 58, LocationCount = 414;

    /// The 239-byte header.
    public byte[] Header { get; set; } = new byte[HeaderSize];
    /// Party size and the five party slots.
    public int PartySize { get; set; }
    /// <summary>
    /// -1 marks an empty slot.
    /// </summary>
    public int[] PartyIds { get; } = [-1, -1, -1, -1, -1];
    /// The five four-letter image names and their <see cref="PaletteSize">24</see>-byte palettes.
    public byte[] Images { get; set; } = new byte[PartySlots * ImageSize];
    public byte[] Palettes { get; set; } = new byte[PartySlots * PaletteSize];
    /// The roster as <see cref="CharacterSize">554-byte records</see>.
    public List<byte[]> Characters { get; } = [];
    /// The character count written to the file; when unset, the number of records is written.
    public int? CharacterCount { get; set; }
    /// The timed events still outstanding, each 48 bytes.
    public List<byte[]> Events { get; } = [];
    /// The location table, 58 bytes a place.
    public List<byte[]> Locations { get; } = [];
    /// Everything after the location table, carried verbatim.
    public byte[] Cache { get; set; } = [];

    /// <summary>
    /// Parses a file. With <paramref name="fixedLocationTable"/> the parse is lenient — a section that runs
    /// past the end takes what remains — and the location table is read at its full length whenever
    /// the file holds enough bytes for it.
    /// </summary>
    public static SaveFile Parse(ReadOnlySpan<byte> data, bool fixedLocationTable = false)
    {
        var at = 0;
        var file = new SaveFile { Header = Take(data, ref at, fixedLocationTable, HeaderSize).ToArray() };
        file.PartySize = Word(data, ref at, fixedLocationTable);
        var characterCount = Word(data, ref at, fixedLocationTable);
        for (var slot = 0; slot < PartySlots; slot++)
            file.PartyIds[slot] = (short)Word(data, ref at, fixedLocationTable);
        file.Images = Take(data, ref at, fixedLocationTable, file.Images.Length).ToArray();
        file.Palettes = Take(data, ref at, fixedLocationTable, file.Palettes.Length).ToArray();
        for (var record = 0; record < characterCount; record++)
            file.Characters.Add(Take(data, ref at, fixedLocationTable, CharacterSize).ToArray());

        {
            var count = Word(data, ref at, fixedLocationTable);
            for (var e = 0; e < count; e++) file.Events.Add(Take(data, ref at, fixedLocationTable, EventSize).ToArray());
        }

        var locations = Word(data, ref at, fixedLocationTable);
        // In a lenient parse with room for the whole table, the stored count is ignored and all
        // 414 places are read.
        if (fixedLocationTable && data.Length - at >= LocationCount * LocationSize)
            locations = LocationCount;
        for (var loc = 0; loc < locations; loc++)
            file.Locations.Add(Take(data, ref at, fixedLocationTable, LocationSize).ToArray());
        // Whatever follows the locations is kept verbatim so ToBytes can write it back.
        file.Cache = at < data.Length ? data.Slice(at).ToArray() : [];
        return file;
    }

    /// Whether a save's section counts say it would not load: a fixed part, character records, events or
    /// locations running past the end of the file.
    public static bool RunsPastTheEnd(ReadOnlySpan<byte> data)
    {
        // 239 + 4 + 5 × (2 + 4 + 24) = 393 bytes before the first character record.
        var fixedPart = HeaderSize + 4 + PartySlots * (2 + ImageSize + PaletteSize);
        if (data.Length < fixedPart) return true;
        // The character count is the word at offset 241. long keeps the offset arithmetic from
        // wrapping.
        long at = fixedPart + (long)BinaryPrimitives.ReadUInt16LittleEndian(data[(HeaderSize + 2)..]) * CharacterSize;
        // Two bytes must remain for the event count.
        if (at + 2 > data.Length) return true;
        at += 2 + (long)BinaryPrimitives.ReadUInt16LittleEndian(data[(int)at..]) * EventSize;
        if (at + 2 > data.Length) return true;
        long places = BinaryPrimitives.ReadUInt16LittleEndian(data[(int)at..]);
        at += 2;
        // This mirrors the lenient Parse: a file with room for a full table is measured as 414
        // places.
        if (data.Length - at >= LocationCount * LocationSize)
            places = LocationCount;
        return at + places * LocationSize > data.Length;
    }

    /// The first header value out of range — the month, the day, the hour, the number of places or the
    /// location — or <see langword="null"/> when none is.
    public static string? ImpossibleValue(ReadOnlySpan<byte> data, int places)
    {
        // A file shorter than the header reports nothing here and is left to RunsPastTheEnd.
        if (data.Length < HeaderSize) return null;
        var month = BinaryPrimitives.ReadInt16LittleEndian(data[106..]);
        var day = BinaryPrimitives.ReadInt16LittleEndian(data[108..]);
        var hour = BinaryPrimitives.ReadInt16LittleEndian(data[110..]);
        var location = BinaryPrimitives.ReadInt16LittleEndian(data[124..]);
        // Months are checked as 0 to 11 and days as 0 to 31.
        if (month is < 0 or > 11) return $"the month {month}";
        if (day is < 0 or > 31) return $"the day {day}";
        if (hour is > 23) return $"the hour {hour}";
        // The table is counted the same lenient way the game reads it, 414 when there is room.
        var table = Parse(data, true).Locations.Count;
        if (table != places) return $"{table} places, not the game's {places}";
        // -1 is accepted as a location, and anything else must be below places.
        return location >= -1 && location < places ? null : $"the location {location}";
    }

    /// The file as it goes back out: exactly these sections, in this order, and nothing else.
    public byte[] ToBytes()
    {
        using var stream = new MemoryStream();
        // The sections go out in the order Parse reads them, and Fixed refuses any section of the
        // wrong length.
        stream.Write(Fixed(Header, HeaderSize));
        PutWord(stream, PartySize);
        // An explicit CharacterCount is written even when it differs from the number of records.
        PutWord(stream, CharacterCount ?? Characters.Count);
        foreach (var slot in PartyIds) PutWord(stream, slot);
        stream.Write(Fixed(Images, PartySlots * ImageSize));
        stream.Write(Fixed(Palettes, PartySlots * PaletteSize));
        foreach (var record in Characters) stream.Write(Fixed(record, CharacterSize));
        PutWord(stream, Events.Count);
        foreach (var scheduled in Events) stream.Write(Fixed(scheduled, EventSize));
        PutWord(stream, Locations.Count);
        foreach (var location in Locations) stream.Write(Fixed(location, LocationSize));
        stream.Write(Cache);
        return stream.ToArray();
    }

    /// Reads the next <paramref name="length"/> bytes — or, for a lenient file, whatever is left of them,
    /// padded with zeros. A file that is not lenient and cannot hold the section is refused.
    static ReadOnlySpan<byte> Take(ReadOnlySpan<byte> data, ref int at, bool lenient, int length)
    {
        if (at + length <= data.Length)
        {
            var slice = data.Slice(at, length);
            at += length;
            return slice;
        }
        // A strict parse stops here. A lenient one returns zeros and still moves at, so every
        // later section reads as zeros.
        if (!lenient) throw new InvalidDataException($"the saved game ends at {data.Length} bytes, inside a section that needs {at + length}");
        var rest = new byte[length];
        // When at is already past the end, slicing would throw, so the padding stays all zeros.
        if (at < data.Length) data.Slice(at).CopyTo(rest);
        at += length;
        return rest;
    }

    /// <summary>
    /// Counts are unsigned, from 0 to 65535.
    /// </summary>
    static int Word(ReadOnlySpan<byte> data, ref int at, bool lenient)
        => BinaryPrimitives.ReadUInt16LittleEndian(Take(data, ref at, lenient, 2));

    static void PutWord(Stream s, int value)
    {
        s.WriteByte((byte)value);
        s.WriteByte((byte)(value >> 8));
    }

    /// A section written back must be the length the file has.
    static byte[] Fixed(byte[] bytes, int length)
    {
        if (bytes.Length != length)
            throw new InvalidDataException($"a section of {bytes.Length} bytes where the file has {length}");
        return bytes;
    }
}
