using Jalleren.Cards;

namespace Jalleren.Presentation;

/// <summary>The option popup's text: its lines and their colours, cut at the line they are served at.</summary>
/// <param name="Text">The popup's own lines from GETOPTEXT, joined, with the trailing colour the first line's own.</param>
/// <param name="States">How each option serves: where it stands, and what the player passed over to see it so.</param>
/// <param name="Width">The widest of the popup's lines, in pixels, before the tail is cut off.</param>
/// <param name="Tail">The popup's ration sentence, if it has one, GETOPTEXT cut off it.</param>
public sealed record OptionPopupText(byte[] Text, OptionState[] States, int Width, byte[] Tail)
{
    /// <summary>The base reads up to this many lines into its fixed array.</summary>
    public const int Lines = 20;
    /// <summary>GETOPTEXT's own markers.</summary>
    const byte Option = 21, Paragraph = 20;
    const byte NameColor = 129;
    const byte DefaultColor = 255;
    const byte LeaderOnlyColor = 135, KnownFormulaColor = 132, NotUsableColor = 131;

    /// <summary>
    /// These arrays are reference types, so record equality compares them by reference: two popups
    /// holding equal bytes in different arrays are not equal.
    /// </summary>
    public byte[] Text { get; init; } = Text;
    public OptionState[] States { get; init; } = States;
    public int Width { get; init; } = Width;
    public byte[] Tail { get; init; } = Tail;

    /// <summary>The text, a zero terminator, and the tail behind it.</summary>
    public byte[] Buffer => [.. Text, 0, .. Tail];

    /// <summary>
    /// Returns the same list, so calls can be chained.
    /// </summary>
    static List<byte> Append(List<byte> line, byte color)
    {
        line.Add(color);
        return line;
    }

    /// <summary>A saint's short name, by index into the world's own table; an unknown index comes out blank.</summary>
    static string SaintName(CardContext c, int saint) =>
        saint >= 0 && saint < c.World.Items.Saints.Count ? c.World.Items.Saints[saint].ShortName : "";
}
