using Jalleren.Cards;
using Jalleren.Core.Rules;
using Jalleren.Presentation.Graphics;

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
    /// Builds the popup for an item or saint line: for each member who has a listed entry, the
    /// member's name, then one option per card slot (four a member, member-major, so option
    /// <c>member * 4 + slot</c> is the one <see cref="CardContext.PopupStates"/> rates; a hidden
    /// option's line is dropped by the layout). An entry the member only knows the formula of,
    /// one only the leader is shown at Basic, and one of a member who cannot act take their own
    /// colours. The width is the widest line's with three pixels of margin each side, where the
    /// popup draws its text. The card's picture being a dark one changes nothing here; the caller
    /// draws in its own text colour.
    /// </summary>
    public static OptionPopupText Build(CardContext c, bool saints, TextPainter painter, bool darkPicture)
    {
        var states = c.PopupStates(saints);
        int[] list = saints ? c.CardSaints : c.CardItems;
        var party = c.State.Party.Members;
        var text = new List<byte>();
        var width = 0;
        void Line(List<byte> line, bool shown)
        {
            if (text.Count > 0) text.Add(10);
            text.AddRange(line);
            // Markers and colour codes take no room.
            if (shown) width = Math.Max(width, painter.Measure([.. line.Where(b => b >= 32)]));
        }
        for (int member = 0; member < party.Count && member < 5; member++)
        {
            bool any = states.Skip(member * 4).Take(4).Any(s => s != OptionState.Hidden);
            if (any)
            {
                var name = Append(text.Count == 0 ? [] : [Paragraph], NameColor);
                name.AddRange(TextPainter.Encode(party[member].ShortName));
                Line(Append(name, DefaultColor), true);
            }
            for (int slot = 0; slot < 4; slot++)
            {
                // Every slot keeps its marker, even a hidden one, so the options after keep their numbers.
                int entry = list[slot];
                var state = states[member * 4 + slot];
                byte color = state == OptionState.Shown && !saints && Inventory.Has(c.State, member, entry) == 2 ? KnownFormulaColor
                    : state == OptionState.Shown ? LeaderOnlyColor
                    : !party[member].IsAble ? NotUsableColor
                    : DefaultColor;
                var line = Append([Option], color);
                if (entry != -1) line.AddRange(TextPainter.Encode(saints ? SaintName(c, entry) : c.World.ItemName(entry)));
                Line(Append(line, DefaultColor), state != OptionState.Hidden);
            }
        }
        return new([.. text], states, width + 6, []);
    }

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
