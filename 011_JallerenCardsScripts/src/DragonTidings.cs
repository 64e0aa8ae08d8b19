/*
 * Shows news of the dragon quest and sends the party back to the card it came from. Before the
 * quest is resolved, it returns at once if the quest already exists. Otherwise most branches start
 * the quest and show a random text picked by the previous card. After resolution, except when
 * coming from 134, it fills Chosen with the able members and offers menu entries that empty a
 * party slot. The number of hirelings, or of non-hireling members, decides which of those entries
 * stay visible.
 */
namespace Jalleren.Cards.Scripts;

using Jalleren.Core.Characters;
using Jalleren.Core.Events;

/// <summary>Dragon Tidings</summary>
public sealed class DragonTidings : Card
{
    public const int CardNumber = 150;

    private const int DragonQuest = 4;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, 128);
        c.Next = CardNumber;
        var menu = Menu(c, 0);
        menu.Enable(0, 1, 2, 3, 4);
        var previous = c.State.PreviousCard;
        // This block is the default; at cards 43 and 44 with a count of 2 to 4, it becomes 15.
        int block = 12;
        if (!c.Events.ResolvedQuestExists(DragonQuest))
        {
            if (c.Events.QuestExists(DragonQuest))
            {
                // The quest exists but is not resolved, so the card goes straight back with no
                // text.
                return c.Next = previous;
            }

            switch (previous)
            {
                case 134:
                    c.StartDragonQuest();
                    c.Screen.Text(c.Random(3), TextFrame.BlankPage);
                    c.Next = 134;
                    break;
                case 43:
                case 44:
                    c.StartDragonQuest();
                    c.Screen.Text(c.Random(3) + 6, TextFrame.BlankPage);
                    // Returns to 43 by day and 44 by night, whichever of the two the party came
                    // from.
                    c.Next = c.IsDaylight ? 43 : 44;
                    break;
                case 137:
                    c.Screen.Text(9, TextFrame.BlankPage);
                    c.Next = 137;
                    break;
                case 29:
                case 30:
                    c.Screen.Text(10, TextFrame.BlankPage);
                    c.Next = c.IsDaylight ? 29 : 30;
                    break;
                default:
                    c.StartDragonQuest();
                    c.Screen.Text(c.Random(3) + 3, TextFrame.BlankPage);
                    c.Next = previous;
                    break;
            }
        }
        else if (previous == 134)
        {
            c.Screen.Text(11, TextFrame.BlankPage);
            c.Next = previous;
        }
        else
        {
            NameTheCandidates(c);
            int count;
            int text;
            if (previous == 43 || previous == 44)
            {
                var security = c.HereQuery(0);
                // Raises location value 0 by 50, kept within 0 to 100, so 70 becomes 100.
                c.LocationSet(c.Here, 0, System.Math.Clamp(security + 50, 0, 100));
                count = c.HirelingCount;
                text = 14;
            }
            else
            {
                count = c.PartySize - c.HirelingCount;
                text = 13;
            }

            // A count of 1 only shows the text. A count of 2 hides entries 2 and 3, and a count of
            // 3 hides entry 2. Any other count, 0 or above 4 included, keeps every entry and block
            // 12.
            switch (count)
            {
                case 1:
                    c.Screen.Text(text, TextFrame.BlankPage);
                    break;
                case 2:
                    menu[3] = OptionState.Hidden;
                    menu[2] = OptionState.Hidden;
                    block = text == 13 ? 12 : 15;
                    break;
                case 3:
                    menu[2] = OptionState.Hidden;
                    block = text == 13 ? 12 : 15;
                    break;
                case 4:
                    block = text == 13 ? 12 : 15;
                    break;
            }
        }

        c.SetCardSaints([]);
        c.SetCardItems([]);

        if (c.Next != CardNumber)
        {
            return c.Next;
        }

        menu.Block = block;
        return menu.Run(
        [
            ConfirmSlot(0),
            ConfirmSlot(1),
            ConfirmSlot(2),
            ConfirmSlot(3),
            new MenuLine(() => c.Next = previous, OptionHint.Saying("Success is assured."))
        ]);

        // Each slot entry empties that party slot when it lies below PartySize, then returns to
        // the previous card. Only slot 0's hint names Chosen[0]; the other slots pass -2.
        MenuLine ConfirmSlot(int slot) =>
            new(() =>
                {
                    if (slot < c.PartySize)
                    {
                        c.SetStatus(slot, CharacterStatus.Empty);
                    }
                    c.Next = previous;
                },
                () => OptionHint.Say("Success is assured.", slot == 0 ? c.Variables.Chosen[0] : -2));
    }

    /// <summary>
    /// Slots 1 to 3 hold their own index when that member is Able and 0 otherwise, so a member who
    /// isn't able falls back to slot 0 in the texts.
    /// </summary>
    private static void NameTheCandidates(CardContext c)
    {
        var chosen = c.Variables.Chosen;
        chosen[0] = 0;
        chosen[1] = c.Status(1) == CharacterStatus.Able ? 1 : 0;
        chosen[2] = c.Status(2) == CharacterStatus.Able ? 2 : 0;
        chosen[3] = c.Status(3) == CharacterStatus.Able ? 3 : 0;
    }
}
