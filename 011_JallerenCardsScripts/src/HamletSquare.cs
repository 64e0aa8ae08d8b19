/*
 * Runs the hamlet square card: it may first place a village-evil event here, then offers four
 * visits to other cards, a prayer for guidance and an exit to card 12. Whether the evil falls is
 * decided deterministically from the location's coordinates and the party seed, so the same
 * village gives the same answer for the same party. The prayer reports whether the evil is
 * present, naming the saint from the fixed Saints list by menu slot.
 */
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 133 — HAMLET SQUARE.
/// </summary>
public sealed class HamletSquare : Card
{
    public const int CardNumber = 133;

    private const int Picture = 27;

    /// <summary>
    /// The order matters: PrayForGuidance indexes this array by menu slot to name the saint who
    /// answered.
    /// </summary>
    private static readonly int[] Saints = { 37, 66, 67, 93 };

    private const int VillageEvil = 61;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        c.PlayMusic(41);
        Show(c, Picture);
        c.Next = CardNumber;

        // This must run before the menu, so the prayer sees an event created on this same visit.
        MaybeTheVillageFallsUnderEvil(c);

        c.SetCardItems();
        c.SetCardSaints(Saints);
        CardMenu menu = Menu(c, 0);
        menu.Enable(0, 1, 2, 3, 5);
        menu[4] = c.SaintsUsable();

        return menu.Run(
        [
            new MenuLine(() => { c.PassHours(0); c.Next = 134; },
                OptionHint.Saying("Success is assured.")),
            new MenuLine(() => { c.PassHours(0); c.Next = 139; },
                OptionHint.Saying("Success is assured.")),
            new MenuLine(() => { c.PassHours(0); c.Next = 135; },
                OptionHint.Saying("Success is assured.")),
            new MenuLine(() => { c.PassHours(0); c.Next = 137; },
                OptionHint.Saying("Success is assured.")),
            // 5 Pray for Guidance.
            new MenuLine(() => PrayForGuidance(c), OptionHint.Saying("Select a person and a saint."),
                c.SaintPopupHint),
            new MenuLine(() => { c.PassHours(0); c.Next = 12; },
                OptionHint.Saying("Success is assured.")),
        ]);
    }

    /// <summary>
    /// Unless the village is already under evil, it may fall under it for
    /// half a year, depending on its position and the party's seed.
    /// </summary>
    private static void MaybeTheVillageFallsUnderEvil(CardContext c)
    {
        if (c.EventAtHere(VillageEvil))
        {
            return;
        }

        var position = c.State.MapPosition;
        int village = c.NearestLocationOfType(position.X, position.Y, 8);
        int ordinaryOnes = c.NearestLocationOfType(position.X, position.Y, 10);
        // If the nearest type-8 location is also the nearest type-10 one, one village in three is
        // struck. Otherwise one in ten is.
        int share = ordinaryOnes == village ? 3 : 10;
        Location here = c.State.Locations[c.Here];
        // The sum is cast to ushort before the modulo, so the result is never negative. For
        // example, a sum of 63 is struck when share is 3 but not when share is 10.
        if ((ushort)(here.X + here.Y + c.State.Party.Seed) % share == 0)
        {
            c.EventHere(VillageEvil, 26280);
        }
    }

    private static void PrayForGuidance(CardContext c)
    {
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (result == -1)
        {
            return;
        }

        // The chosen member is recorded only after a saint was actually invoked.
        c.Variables.Chosen[0] = (byte)c.MenuMember;
        if (result == 0)
        {
            ShowPicture(c, 16);
            c.Screen.Text(3, TextFrame.OnPicture);
        }
        else
        {
            // The range check keeps the index inside the four-entry Saints array.
            if (c.MenuSlot is >= 0 and <= 3)
            {
                c.NameToSlot(1, Saints[c.MenuSlot]);
            }

            if (c.EventAtHere(VillageEvil))
            {
                ShowPicture(c, 127);
                c.Screen.Text(1, TextFrame.OnPicture);
            }
            else
            {
                c.Screen.Text(2, TextFrame.OnPicture);
            }
        }

        // Every answered prayer returns to the square with the card staying current.
        ShowPicture(c, Picture);
        c.Next = CardNumber;
    }
}
