/*
 * Shows a city news card for the current location, passes one hour and then returns to the card
 * saved in State.SavedCard2. The first text comes from bits 1 and 2 of the location's query 32
 * value. A second text is picked in priority order: bit 128 of that value, then an event at this
 * location, then a quest at this location, and otherwise a band of the query 33 value.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

public sealed class CityNewsAndGossip : Card
{
    /// <summary>
    /// cs room 174 - City news and gossip.
    /// </summary>
    public const int CardNumber = 174;
    private const int Picture = 0;

    /// <inheritdoc />
    public override int Number => CardNumber;

    /// <inheritdoc />
    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = CardNumber;
        // Bit 1 is checked before bit 2 in an else-if chain, so at most one of texts 1 and 2
        // appears.
        if ((c.HereQuery(32) & 1) != 0)
        {
            c.Screen.Text(1, TextFrame.BlankPage);
        }
        else if ((c.HereQuery(32) & 2) != 0)
        {
            c.Screen.Text(2, TextFrame.BlankPage);
        }

        if ((c.HereQuery(32) & 128) != 0)
        {
            c.Screen.Text(9, TextFrame.BlankPage);
        }
        else if (c.EventAtHere(66))
        {
            c.Screen.Text(8, TextFrame.BlankPage);
        }
        else if (c.Events.QuestAt(2, c.Here))
        {
            c.Screen.Text(3, TextFrame.BlankPage);
        }
        else
        {
            // The modulo keeps a non-negative value in 0 to 19. For example, 37 gives 17, which
            // falls in the band above 14 and shows text 5.
            int report = c.HereQuery(33) % 20;
            if (report == 20)
            {
                c.Screen.Text(4, TextFrame.BlankPage);
            }
            else if (report > 14)
            {
                c.Screen.Text(5, TextFrame.BlankPage);
            }
            else if (report > 9)
            {
                c.Screen.Text(6, TextFrame.BlankPage);
            }
            else if (report > 4)
            {
                c.Screen.Text(7, TextFrame.BlankPage);
            }
            else
            {
                c.Screen.Text(0, TextFrame.BlankPage);
            }
        }

        c.PassHours(1);
        c.Next = c.State.SavedCard2;
        return c.Next;
    }
}
