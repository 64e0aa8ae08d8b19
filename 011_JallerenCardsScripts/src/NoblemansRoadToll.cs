/*
 * Runs the toll-road stop as a ten-option menu. Run sets the toll in Money[0] from the purse size
 * and gates prayer and potion-throwing on usable saints and items. Most hints are wrapped in
 * Chosen, which reloads Chosen[0] with the leader first. Paying, a granted prayer, and successful
 * talking, riding or throwing all go through OnToTheRoad to card 12. Failures either re-offer
 * later options through menu.Offer or change menu.Block. FightTheGuards turns each battle outcome
 * into time passed, reputation change or item loss.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 355: the nobleman's toll road.</summary>
public sealed class NoblemansRoadToll : Card
{
    private const int Road = 12;

    private static readonly int SpeakCommon = 10;
    private static readonly int Riding = 17;

    public override int Number => 355;

    public override int Run(CardContext c)
    {
        Show(c, 140);
        c.Next = Number;
        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5);
        c.State.SavedCard2 = 0;
        c.Variables.Chosen[0] = c.Leader;

        Money given = c.State.Party.Purse;
        c.Variables.Money[0] = Money.FromPfennigs(
            (ushort)given.TotalPfennigs / 50 + (ushort)c.State.Party.BankNotes.TotalPfennigs / 100);
        // The toll depends on purse size in pfennigs: under 30 gives From(0, 0, 6), under 300
        // gives From(0, 2, 0), and anything else From(0, 20, 0). For example, 150 pfennigs falls
        // in the middle band.
        c.Variables.Money[0] = given.TotalPfennigs < 30
            ? Money.From(0, 0, 6)
            : given.TotalPfennigs < 300
                ? Money.From(0, 2, 0)
                : Money.From(0, 20, 0);
        // The comparison is strict, so a purse exactly equal to the toll leaves option 0 as
        // enabled.
        if (given < c.Variables.Money[0])
            menu[0] = OptionState.Shown;

        c.SetCardItems(101, 102);
        c.SetCardSaints(5, 78);
        menu[5] = c.ItemsUsable();
        menu[1] = c.SaintsUsable();

        // The leader is stored before the wrapped hint runs, so a hint such as PotionChance can
        // still overwrite Chosen[0] with the menu member.
        Func<OptionHint> Chosen(Func<OptionHint> hint) => () =>
        {
            c.Variables.Chosen[0] = c.Leader;
            return hint();
        };
        void LoadChosen() => c.Variables.Chosen[0] = c.Leader;

        Func<OptionHint> sure = Chosen(OptionHint.Saying("Success is assured.", -2));
        Func<OptionHint> combat = Chosen(OptionHint.Saying("Enter Combat", -2));
        Func<OptionHint> potion = Chosen(() => PotionChance(c));
        menu.ItemBox = potion;
        menu.SaintBox = c.SaintPopupChanceHint;
        menu.PopupRatedByItems = true;
        menu.OnChoice = LoadChosen;

        return menu.Run([
            new(_ => PayTheToll(c), sure),
            new(_ => Pray(c, menu), sure, potion),
            new(chance => TalkThemOutOfIt(c, menu, chance),
                Chosen(() => TalkChance(c))),
            new(_ => menu.Offer(4, 6, 7),
                Chosen(OptionHint.Saying("You can always encounter the unknown", -2))),
            new(chance => RideOff(c, menu, chance),
                Chosen(() => RideChance(c))),
            new(chance => ThrowAPotion(c, menu, chance),
                Chosen(OptionHint.Saying("Select a person and a potion.", -2)), potion),
            new(_ => Submit(c), sure),
            new(_ => FightTheGuards(c), combat),
            new(_ => FightTheGuards(c), combat),
            new(_ => { }, sure),
        ]);
    }

    private static OptionHint TalkChance(CardContext c) => OptionHint.ChanceOf(
        Math.Clamp(c.PartyGet(4) + c.Skill(-1, SpeakCommon), 1, 99), c.Leader);

    private static OptionHint RideChance(CardContext c)
    {
        // Half the best member's Riding is added to the lowest mounted agility, e.g. 40 + 30 / 2 =
        // 55. A zero PartyGet(5) makes the chance 0, which RideOff handles without rolling.
        int mounted = c.PartyMinMountedAgility() + c.Skill(c.BestMember, Riding) / 2;
        if (c.PartyGet(5) == 0) mounted = 0;
        return OptionHint.ChanceOf(Math.Clamp(mounted, 0, 99), mounted > 99 ? 99 : 0);
    }

    private static OptionHint PotionChance(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int ThrowQuality() =>
            c.ItemQuality(c.Variables.Chosen[0], c.CardItems[c.MenuEntrySlot]);
        // Slot 0 adds 1 and is clamped to 1 to 99, while other slots add 10 and are clamped to 10
        // to 95. A nonzero PartyGet(5) uses the upper bound outright. For example, slot 1 with
        // agility 30 and quality 20 gives 60.
        int first = c.MenuSlot == 0
            ? c.PartyGet(5) != 0 ? 99 : Math.Clamp(
                c.PartyMinMountedAgility() + ThrowQuality() + 1, 1, 99)
            : c.PartyGet(5) != 0 ? 95 : Math.Clamp(
                c.PartyMinMountedAgility() + ThrowQuality() + 10, 10, 95);
        return OptionHint.ChanceOf(first, c.MenuMember);
    }

    private void Pray(CardContext c, CardMenu menu)
    {
        c.Variables.Chosen[0] = c.MenuMember;

        int outcome = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (outcome == -1) return;

        if (outcome == 1)
        {
            c.Screen.Text(2, TextFrame.OnPicture);
            OnToTheRoad(c);
            return;
        }

        menu[1] = OptionState.Shown;
        c.Next = Number;
    }

    private static void TalkThemOutOfIt(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(13, TextFrame.OnPicture);
            c.PracticeSkill(c.Leader, SpeakCommon, 7, 10, 0);
            OnToTheRoad(c);
            return;
        }

        menu[2] = OptionState.Shown;
        c.Screen.Text(14, TextFrame.OnPicture);
    }

    private static void RideOff(CardContext c, CardMenu menu, int chance)
    {
        // The options are offered before any roll. A zero chance then sets Block to 7, and a
        // failed roll sets it to 6 and still practises Riding with 0 in place of 1.
        menu.Offer(menu.Block, 6, 7);
        if (chance == 0)
        {
            menu.Block = 7;
            return;
        }

        if (c.Random(100) <= chance)
        {
            c.Screen.Text(5, TextFrame.OnPicture);
            c.PracticeSkill(-2, Riding, 1, 10, 0);
            OnToTheRoad(c);
        }
        else
        {
            menu.Block = 6;
            c.PracticeSkill(-2, Riding, 0, 10, 0);
        }
    }

    private static void ThrowAPotion(CardContext c, CardMenu menu, int chance)
    {
        // The potion is taken before the roll, so a failed throw still uses it up and leads to
        // menu.Offer(10, 6, 7).
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);

        if (c.Random(100) <= chance)
        {
            c.Screen.Text(9, TextFrame.OnPicture);
            OnToTheRoad(c);
            return;
        }

        menu.Offer(10, 6, 7);
    }

    private static void OnToTheRoad(CardContext c)
    {
        // Every move through this helper sets CurrentLocation to -1 first; Submit sets Next to
        // Road without it.
        c.State.CurrentLocation = -1;
        c.Next = Road;
    }

    private static void PayTheToll(CardContext c)
    {
        c.State.Party.Purse = c.State.Party.Purse.Subtract(c.Variables.Money[0]);
        c.Screen.Text(1, TextFrame.OnPicture);
        OnToTheRoad(c);
    }

    private static void Submit(CardContext c)
    {
        c.LoseItems(-2);
        c.Screen.Text(8, TextFrame.OnPicture);
        c.PassHours(2);
        c.Next = Road;
    }

    private static void FightTheGuards(CardContext c)
    {
        // The battle grows with PartyLoreLevel. Above 6 it adds a second group, and infantry is
        // Random(3) plus a quarter of the level plus 1; for example, level 8 with a roll of 1
        // gives 4.
        int groups = c.PartyLoreLevel() > 6 ? 2 : 1;
        int first = c.Random(3) + 3;
        int infantry = c.Random(3) + c.PartyLoreLevel() / 4 + 1;

        int outcome = c.RunBattle(46, -1, [3, infantry, first, 33, groups, 3, -1, 0, 0]);

        switch (outcome)
        {
            case 0:
                c.PassHours(1);
                c.AdjustReputation(c.NearestCity(c.State.MapPosition.X, c.State.MapPosition.Y),
                    -20, -30);
                c.Screen.Text(11, TextFrame.OnPicture);
                OnToTheRoad(c);
                break;
            case 1 or 2:
                // Unconscious members are set able and lose their items; others keep theirs.
                for (int member = 0; member < c.PartySize; member++)
                    if (c.Status(member) == CharacterStatus.Unconscious)
                    {
                        c.SetStatus(member, CharacterStatus.Able);
                        c.LoseItems(member);
                    }
                c.Screen.Text(15, TextFrame.OnPicture);
                OnToTheRoad(c);
                break;
            // Outcome 3 costs Random(3) + 3 hours and items, and shows text slot 12 through the
            // Road constant.
            case 3:
                c.PassHours(c.Random(3) + 3);
                c.LoseItems(-2);
                c.Screen.Text(Road, TextFrame.OnPicture);
                OnToTheRoad(c);
                break;
            case 4:
                c.PassHours(1);
                c.LoseItems(-2);
                c.Screen.Text(8, TextFrame.OnPicture);
                OnToTheRoad(c);
                break;
        }
    }
}
