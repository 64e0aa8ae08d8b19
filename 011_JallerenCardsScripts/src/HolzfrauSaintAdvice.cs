/*
 * Plays music, shows the card picture and looks up the event found with the quarry tag, which
 * supplies a saint and an item for text slots 0 and 1. It then shows one of four texts and sends
 * play to card 12 with no current location.
 */
using System;
using Jalleren.Cards;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

public sealed class HolzfrauSaintAdvice : Card
{
    /// <summary>
    /// cs room 169 - Holzfrau saint advice.
    /// </summary>
    public const int CardNumber = 169;
    private const int Picture = 130;
    private const int QuarryTag = 7;

    /// <inheritdoc />
    public override int Number => CardNumber;

    /// <inheritdoc />
    public override int Run(CardContext c)
    {
        c.PlayMusic(36);
        Show(c, Picture);
        int index = c.Events.Find(8, -1, -1, -1, QuarryTag);
        // When the indexed event is null, both the saint and the item fall back to 0.
        int saint = c.Events[index]?.Data1 ?? 0;
        int item = c.Events[index]?.Data2 ?? 0;
        // The saint index is range-checked against the saint list, so an out-of-range value gives
        // no saint name.
        c.Variables.Texts[0] = saint >= 0 && saint < c.World.Items.Saints.Count ? c.World.Items.Saints[saint].FullName : "";
        c.Variables.Texts[1] = c.World.ItemName(item);
        if (c.KnowsSaint(-2, saint))
        {
            c.Screen.Text(3, TextFrame.OnPicture);
        }
        else if (!c.Events.FactAnywhere(QuarryTag, 3))
        {
            // Creating this type 3 quarry fact means later visits show text 2 unless the saint is
            // known. The text index chosen here is 1 when no type 1 quarry fact exists, and 0
            // otherwise.
            c.Events.Create(-2, c.Here, 0, 28, 3, 0, 0, 9999, 0, QuarryTag);
            c.Screen.Text(!c.Events.FactAnywhere(QuarryTag, 1) ? 1 : 0, TextFrame.OnPicture);
        }
        else
        {
            c.Screen.Text(2, TextFrame.OnPicture);
        }

        c.State.CurrentLocation = -1;
        c.Next = 12;
        return c.Next;
    }

    internal static void ClearOptionTable(CardContext c)
    {
        c.SetCardSaints(Array.Empty<int>());
        c.SetCardItems(Array.Empty<int>());
    }

    internal static OptionHint DefaultHint() => OptionHint.Say("screwed up.", -2);
}
