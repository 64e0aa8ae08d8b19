/*
 * Runs card 312, a demon guarding a sealed book. Once a demon-fought fact exists anywhere, Run
 * skips the menu and BreakTheSeal gives the reward and opens a neighbouring location. Otherwise a
 * menu offers a saint, a potion, fighting or leaving. The saint, potion and fight lines all go
 * through Fight, which records that fact, so a later run of this card breaks the seal.
 */
using System;
using LocationType = Jalleren.Core.World.Location;

namespace Jalleren.Cards.Scripts;

public sealed class DemonPrinceAndTheSealedBook : Card
{
    private const int DemonPicture = 137;
    private const int BookPicture = 134;
    private const int FactTag = 1;
    private const int DemonFoughtFact = 29;

    public override int Number => 312;

    public override int Run(CardContext c)
    {
        // Fight records DemonFoughtFact under FactTag, so this check is true only after a fight
        // has been chosen on an earlier run.
        if (c.Events.FactAnywhere(FactTag, DemonFoughtFact))
            return BreakTheSeal(c);

        Show(c, DemonPicture);

        c.Next = Number;
        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3);
        c.SetCardItems(95, 103, 100, 98);
        c.SetCardSaints(9, 23, 40);
        // The saint and potion lines are enabled above, then replaced with whether the party
        // actually has a usable item or saint from the lists just set.
        menu[1] = c.ItemsUsable();
        menu[0] = c.SaintsUsable();

        Func<OptionHint> stranger = OptionHint.Saying("You can always encounter the unknown");
        MenuLine wrongChoice = new(_ => ShowTheDemonAgain(c), stranger);
        return menu.Run(
            new MenuLine(_ => CallASaint(c),
                OptionHint.Saying("Select a person and a saint."), c.SaintPopupChanceHint),
            new MenuLine(_ => ThrowAPotion(c),
                OptionHint.Saying("Select a person and a potion."),
                () => c.MemberPopupHint("You can always encounter the unknown")),
            new MenuLine(_ => Fight(c, 99), stranger),
            new MenuLine(_ =>
            {
                c.BattleMode = BattleMode.Retreat;
                c.Next = CardEventClear.DoNothing;
            }, stranger),
            wrongChoice, wrongChoice, wrongChoice, wrongChoice, wrongChoice, wrongChoice);
    }

    private int BreakTheSeal(CardContext c)
    {
        // A second event with FactTag in the fact position is recorded here, distinct from the
        // demon-fought fact that Run tests for.
        c.Events.Create(CardEventClear.DoNothing, c.Here, 0, 28, FactTag, 0, 0, 9999, 0, FactTag);
        c.GiveReward(4);

        LocationType? current = c.HerePlace;
        if (current is not null)
        {
            current.Icon = 4;
            current.ArrivalCard = 98;
        }

        // East is tried first, then north only if east does not qualify, so at most one neighbour
        // opens. Neighbours are checked by icon 4, the same icon just given to the current place.
        LocationType? east = LocationAt(c, c.Here + 1);
        if (east?.Icon == 4)
        {
            OpenAsWayOut(east);
        }
        else
        {
            // With Here 2, north is index -2, so LocationAt returns null and the null-conditional
            // comparison is false.
            LocationType? north = LocationAt(c, c.Here - 4);
            if (north?.Icon == 4)
                OpenAsWayOut(north);
        }

        c.PassHours(2);
        Show(c, BookPicture);
        c.Screen.Text(1, TextFrame.OnPicture);
        return 12;
    }

    private static LocationType? LocationAt(CardContext c, int index)
    {
        // Indexes outside the location list yield null instead of throwing, so callers can test
        // neighbours near either end.
        if (index < 0 || index >= c.State.Locations.Count)
            return null;
        return c.State.Locations[index];
    }

    private static void OpenAsWayOut(LocationType place)
    {
        place.Icon = 22;
        place.ArrivalCard = 298;
        place.EncounterCard = 98;
    }

    private static void CallASaint(CardContext c)
    {
        // A result of -1 returns without any effect. Any other result leads to the fight, with
        // text 2 when the saint acts and text 3 when it does not.
        int saintEffect = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (saintEffect == -1)
            return;

        c.Screen.Text(saintEffect != 0 ? 2 : 3, TextFrame.OnPicture);
        Fight(c, 9999);
    }

    private static void ThrowAPotion(CardContext c)
    {
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        // The item in slot 3 gets its own text, 5; the other three slots share text 4.
        c.Screen.Text(c.MenuSlot == 3 ? 5 : 4, TextFrame.OnPicture);
        Fight(c, 99);
    }

    private static void Fight(CardContext c, int hours)
    {
        // The hours argument is the only thing that differs between callers: 9999 after a saint,
        // 99 after a potion or a plain fight.
        c.Events.Create(CardEventClear.DoNothing, c.Here, 0, 28, DemonFoughtFact, 0, 0, hours, 0, FactTag);
        c.PassHours(1);
        c.CombatFlags |= CombatFlags.NoMessage;
        c.BattleMode = BattleMode.Retreat;
        c.Next = -3;
    }

    private static void ShowTheDemonAgain(CardContext c)
    {
        c.Screen.Text(0, TextFrame.OnPicture);
        c.PassHours(0);
        c.Next = 98;
    }
}
