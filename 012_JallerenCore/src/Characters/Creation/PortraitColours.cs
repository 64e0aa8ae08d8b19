namespace Jalleren.Core.Characters.Creation;

/// <summary>
/// The colours of a portrait being dressed at the inn: eight colours of three 6-bit bytes, which
/// the screen pushes into the figure's palette entries. Keys 1 to 3 cycle a group of colours
/// through the colour sets of the game's own default party.
/// </summary>
public sealed class PortraitColours
{
    /// <summary>
    /// The leading shade a new member's portrait starts with at the inn: the skin tone of the
    /// first default palette.
    /// </summary>
    public static IReadOnlyList<byte> InnStartPalette { get; } = DefaultParty.Colours[0][..3];

    /// <summary>The colours shown: eight colours, three bytes each.</summary>
    public byte[] Palette { get; } = new byte[24];

    /// <summary>Which colour set each of the three groups shows.</summary>
    private readonly int[] _sets = new int[3];

    /// <summary>Shows a member's own colours.</summary>
    public void Load(byte[] palette) => palette.AsSpan(0, Math.Min(palette.Length, Palette.Length)).CopyTo(Palette);

    /// <summary>
    /// Key 1, 2 or 3 moves its group of colours (colours 0-2, 3-5, 6-7) on to the next colour set,
    /// into both the member's palette and the one shown. Other keys change nothing.
    /// </summary>
    public void Cycle(int key, string image, byte[] palette)
    {
        if (key is < 1 or > 3) return;
        int group = key - 1, from = group * 9, length = Math.Min(9, Palette.Length - from);
        var sets = DefaultParty.Colours;
        _sets[group] = (_sets[group] + 1) % sets.Count;
        sets[_sets[group]].AsSpan(from, length).CopyTo(palette.AsSpan(from, length));
        Load(palette);
    }
}
