using System.Buffers.Binary;

namespace Jalleren.Content.Formats.Battles;

/// <summary>
/// A bank of row-run images: a word giving the image data's length, one
/// word per image holding its offset in sixteen-byte paragraphs, then the
/// image data. An image whose offset lies past the data is empty.
/// </summary>
public sealed class ImageBank
{
    private ImageBank(RowRunSprite[] images)
    {
        Images = images;
    }

    public IReadOnlyList<RowRunSprite> Images { get; }

    public RowRunSprite this[int index] => Images[index];

    public static ImageBank Decode(byte[] file, int count, string? assetName = null)
    {
        var length = BinaryPrimitives.ReadUInt16LittleEndian(file);
        // The body begins after the offset table. The declared length is capped by what the file
        // actually holds.
        var body = file.AsSpan(2 + 2 * count, Math.Min(length, file.Length - 2 - 2 * count));
        var images = new RowRunSprite[count];
        for (var i = 0; i < count; i++)
        {
            // Offsets are in 16-byte paragraphs, so a word of 3 means byte 48 of the body. An
            // offset at or past the body's end yields Empty instead of throwing.
            var offset = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(2 + 2 * i)) * 16;
            images[i] = offset < body.Length
                ? RowRunSprite.Decode(body, offset, assetName is null ? null : $"{assetName}#{i}")
                : RowRunSprite.Empty;
        }
        return new ImageBank(images);
    }
}
