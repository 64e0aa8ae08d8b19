/*
 * Runs the blizzard card: a three-choice menu sends the party into handlers that either wear it
 * down and pass time before returning to the map, or ask a saint for help. Next is set to this
 * card first, so a handler that changes nothing brings the card back.
 */
using System; // Math.Clamp

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Blizzard! (ordinal 279): the blizzard lands; the party keeps going, prays or waits it out.
/// </summary>
public sealed class Blizzard_MeetB03 : Card
{
    /// <inheritdoc />
    public override int Number => 279;

    /// <inheritdoc />
    public override int Run(CardContext c)
    {
        Show(c, 286);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Set(OptionState.Enabled, 0, 1, 2);
        c.SetCardSaints(22, 38, 60, 130);
        // This overwrites the enabled state just given to option 1 with whatever SaintsUsable
        // reports.
        menu[1] = c.SaintsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();

        return menu.Run(
            new MenuLine(_ => KeepGoing(c), Unknown),
            new MenuLine(_ => Pray(c), () => OptionHint.Say("Select a person and a saint.", -2)),
            new MenuLine(_ => WaitItOut(c), Unknown),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { })
        );
    }

    private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown", -2);

    private static void KeepGoing(CardContext c)
    {
        int battering = c.Random(4) + 2;
        c.Variables.Numbers[0] = battering;

        for (int member = 0; member < 5; member++)
        {
            if (c.Status(member) != default)
            {
                c.AddAttribute(member, 0, -1);
                // Attribute 1 loses twice the battering and is floored back at 1; with battering 3
                // a member at 5 drops to -1 and is set to 1.
                c.AddAttribute(member, 1, -(battering * 2));
                if (c.Attribute(member, 1) <= 0)
                    c.SetAttribute(member, 1, 1);

                var member2 = c.State.Party.Members[member];
                var pack = member2.Pack;
                for (int entry = 0; entry < pack.Count; entry++)
                {
                    uint flags = c.State.Item(pack[entry].Code).Flags;
                    // Flags are compared for equality, so an item whose flags hold this bit along
                    // with others matches neither branch.
                    if (flags == 1024u)
                    {
                        if (c.Random(100) <= 15)
                            c.TakeItemAt(member, entry);
                    }
                    else if (flags == 67108864u)
                    {
                        // The entry is replaced by a copy one quality lower, kept within 1 to 99,
                        // so quality 1 stays 1.
                        pack[entry] = pack[entry] with
                        {
                            Quality = Math.Clamp(pack[entry].Quality - 1, 1, 99),
                        };
                    }
                }
            }
        }

        ShowPicture(c, 286);
        c.Screen.Text(1, TextFrame.OnPicture);
        c.PassHours(battering * 24);
        c.LeaveForTheMap();
    }

    private static void Pray(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int answer = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 leaves Next on this card; 1 leaves for the map, and any other value shows
        // the refusal and stays here.
        if (answer == -1)
            return;

        if (answer == 1)
        {
            ShowPicture(c, 289);
            c.Screen.Text(2, TextFrame.OnPicture);
            c.LeaveForTheMap();
        }
        else
        {
            ShowPicture(c, 16);
            c.Screen.Text(3, TextFrame.OnPicture);
            c.Next = 279;
        }
    }

    private static void WaitItOut(CardContext c)
    {
        int battering = c.Random(4) + 2;
        c.Variables.Numbers[0] = battering;

        for (int member = 0; member < 5; member++)
        {
            if (c.Status(member) != default)
            {
                // Waiting costs more of attribute 0 than keeping going, but only a small random
                // loss of attribute 1, and packs are left alone.
                c.AddAttribute(member, 0, -5);
                c.AddAttribute(member, 1, -c.Random(3));
                if (c.Attribute(member, 1) <= 0)
                    c.SetAttribute(member, 1, 1);
            }
        }

        ShowPicture(c, 287);
        c.Screen.Text(4, TextFrame.OnPicture);
        // Battering 3 gives 84 hours here against 72 for keeping going.
        c.PassHours(battering * 24 + 12);
        c.LeaveForTheMap();
    }
}
