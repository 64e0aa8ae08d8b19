using System.Buffers.Binary;
using System.IO;

namespace Jalleren.Audio.Machine;

/// <summary>
/// An MZ driver executable: the header's page count, relocation count, header size and
/// relocation table pointer, the body behind the header, and the relocations that have to be
/// adjusted for the segment the body is loaded at. The body holds the driver's entry table.
/// </summary>
internal sealed class DriverImage
{
    private DriverImage(byte[] body, IReadOnlyList<int> relocations)
    {
        Body = body;
        Relocations = relocations;
    }

    public byte[] Body { get; }
    public IReadOnlyList<int> Relocations { get; }

    /// <summary>The first slot the driver's entry table covers.</summary>
    public int FirstSlot => BinaryPrimitives.ReadUInt16LittleEndian(Body.AsSpan(46));

    /// <summary>The entry offset for <paramref name="slot"/>, from the table at byte 50 of the body.</summary>
    public ushort EntryPoint(int slot)
    {
        int index = slot - FirstSlot;
        ushort count = BinaryPrimitives.ReadUInt16LittleEndian(Body.AsSpan(48));
        if (index < 0 || index >= count)
            throw new ArgumentOutOfRangeException(nameof(slot), $"driver has no slot {slot}");
        return BinaryPrimitives.ReadUInt16LittleEndian(Body.AsSpan(50 + 2 * index));
    }

    public static DriverImage Parse(byte[] file)
    {
        if (file.Length < 64 || file[0] != 'M' || file[1] != 'Z')
            throw new InvalidDataException("not an MZ driver image");
        ushort lastPage = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(2));
        ushort pages = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(4));
        ushort relocationCount = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(6));
        ushort paragraphs = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(8));
        ushort linkPointer = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(24));

        // Page count times 512, less the unused tail of the last page; a last-page count of 0
        // means the last page is full. Example: 3 pages with 100 bytes in the last gives 1536 -
        // 412 = 1124 bytes.
        int imageSize = pages * 512 - (lastPage == 0 ? 0 : 512 - lastPage);
        // A header that claims more pages than the file holds is cut back to the file's length.
        imageSize = Math.Min(imageSize, file.Length);
        int bodyStart = paragraphs * 16;
        // The body starts after the header's paragraphs, so its offsets are relative to the load
        // address rather than the file.
        byte[] body = file.AsSpan(bodyStart, imageSize - bodyStart).ToArray();

        var relocations = new List<int>();
        for (int i = 0; i < relocationCount; i++)
        {
            var record = file.AsSpan(linkPointer + 4 * i);
            ushort offset = BinaryPrimitives.ReadUInt16LittleEndian(record);
            ushort segment = BinaryPrimitives.ReadUInt16LittleEndian(record[2..]);
            // Each record is offset then segment, relative to the body. Example: segment 1, offset
            // 4 gives byte 20.
            relocations.Add(segment * 16 + offset);
        }
        return new DriverImage(body, relocations);
    }

    /// <summary>Bytes 16-35 of the driver's body as ASCII, or empty if the file is not an MZ image.</summary>
    public static string Signature(byte[] file)
    {
        try
        {
            var image = Parse(file);
            return System.Text.Encoding.ASCII.GetString(image.Body, 16, 20);
        }
        catch (InvalidDataException)
        {
            return "";
        }
    }

    public void LoadInto(byte[] memory, ushort segment)
    {
        int baseAddress = segment * 16;
        // Clears the body's area plus 4096 bytes after it, cut off at the end of memory, so
        // nothing from an earlier load shows through.
        Array.Clear(memory, baseAddress, Math.Min(memory.Length - baseAddress, Body.Length + 4096));
        Body.CopyTo(memory, baseAddress);
        foreach (int position in Relocations)
        {
            int at = baseAddress + position;
            ushort value = (ushort)(memory[at] | memory[at + 1] << 8);
            // The stored word is a segment relative to the image; adding the load segment makes it
            // absolute, wrapping at 16 bits. Example: 0010h loaded at 1000h becomes 1010h.
            value += segment;
            memory[at] = (byte)value;
            memory[at + 1] = (byte)(value >> 8);
        }
    }
}
