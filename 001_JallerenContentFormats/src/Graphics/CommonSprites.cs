using System.Buffers.Binary;
using Jalleren.Content.Formats.Battles;

namespace Jalleren.Content.Formats.Graphics;

/// <summary>
/// The interface pieces of <c>COMMONSP.IMG</c>, an <see cref="ImageBank"/> of row-run sprites, by
/// name: the window corners, the party panel's bars (plain and lit), the row and column
/// backgrounds, the dead member's shield and the mouse pointer. The bank's image count is what its
/// offset table holds: the file less the length word and the image data, two bytes an image.
/// The names take the bank's images in the order they are listed here.
/// </summary>
public sealed class CommonSprites
{
    private readonly ImageBank _bank;

    private CommonSprites(ImageBank bank) => _bank = bank;

    public static CommonSprites Decode(byte[] commonspImg)
    {
        if (commonspImg.Length < 2)
            throw new InvalidDataException("COMMONSP.IMG is too short to hold its data length.");
        int count = (commonspImg.Length - 2 - BinaryPrimitives.ReadUInt16LittleEndian(commonspImg)) / 2;
        if (count < 14)
            throw new InvalidDataException($"COMMONSP.IMG holds {count} images, fewer than the 14 the screens draw.");
        return new CommonSprites(ImageBank.Decode(commonspImg, count, "COMMONSP.IMG"));
    }

    public RowRunSprite CornerTopLeft => _bank[0];
    public RowRunSprite CornerTopRight => _bank[1];
    public RowRunSprite CornerBottomLeft => _bank[2];
    public RowRunSprite CornerBottomRight => _bank[3];
    public RowRunSprite PanelTop => _bank[4];
    public RowRunSprite PanelTopLit => _bank[5];
    public RowRunSprite PanelSide => _bank[6];
    public RowRunSprite PanelSideLit => _bank[7];
    public RowRunSprite PanelBottom => _bank[8];
    public RowRunSprite PanelBottomLit => _bank[9];
    public RowRunSprite RowBackground => _bank[10];
    public RowRunSprite ColumnBackground => _bank[11];
    public RowRunSprite DeadShield => _bank[12];
    public RowRunSprite Pointer => _bank[13];
}
