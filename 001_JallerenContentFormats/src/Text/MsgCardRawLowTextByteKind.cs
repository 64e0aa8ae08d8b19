/*
 * Enum values run 0 to 7 in order and are not the byte values in the names.
 */
namespace Jalleren.Content.Formats.Text;

public enum MsgCardRawLowTextByteKind
{
    UnknownBelow20 = 0,
    Byte06 = 1,
    Byte0A = 2,
    Byte10 = 3,
    Byte14 = 4,
    Byte15 = 5,
    Byte16 = 6,
    Byte1D = 7
}
