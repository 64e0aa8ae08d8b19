namespace Jalleren.Content.Formats.Text;

/// <summary>
/// The card scanner's limit on a text position: the word is read as signed, so a value of 0x8000
/// or more counts as negative and is raised to the lower bound.
/// </summary>
public static class MsgScannerBounds
{
    /// <summary>The word, read as signed, held within <paramref name="lower"/>..<paramref name="upper"/>.</summary>
    public static ushort ClampSignedWord(ushort value, ushort lower, ushort upper)
        => (ushort)Math.Clamp((short)value, (short)lower, (short)upper);
}
