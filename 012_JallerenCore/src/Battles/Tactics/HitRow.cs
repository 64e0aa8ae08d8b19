namespace Jalleren.Core.Battles.Tactics;

/// <summary>A frames-table row: the animation frames followed by the three
/// defence timing bytes, the sequence flags and the aiming length.</summary>
public sealed record HitRow(byte[] Frames, byte A, byte B, byte C, byte Flags, byte Aim)
{
    /// <summary>
    /// The 30-byte sequence row: the first ten frames, then twenty bytes
    /// built from the three defence timing bytes.
    /// </summary>
    public byte[] Sequences()
    {
        // Frames must hold at least ten bytes, or AsSpan throws; any frames past the tenth never
        // reach the row.
        var sequences = new byte[30];
        Frames.AsSpan(0, 10).CopyTo(sequences);
        byte[] defences =
        [
            B, B, C,  A, B, C,  A, B, C,  B,
            A, C, C,  B, B, C,  B, A, B, C,
        ];
        // The twenty timing bytes fill positions 10 to 29, right after the copied frames.
        defences.CopyTo(sequences, 10);
        return sequences;
    }
}
