/*
 * Runs an encounter with the Hunt that is tied to a quest. Run fills in the saint and prey names
 * from the quest's event and enables five menu lines. If the quest's progress fact is below 4, it
 * sends the party straight back to the overland map instead. Offering a deer, outrunning the Hunt
 * and praying can end the encounter without a fight, while failures fall through to Fight, which
 * either drives the Hunt off or has it kill one member. Most exits go through LeaveForTheMap,
 * which clears the current location.
 */
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// The Wild Hunt: the party may offer a deer, try to outrun the Hunt, pray to
/// a saint, fight, or banish it.
/// </summary>
public sealed class WildHunt : Card
{
    private const int HuntPicture = 61;
    private const int HunterPicture = 130;
    private const int DeerPicture = 129;
    private const int RunningPicture = 286;
    private const int OverlandMap = 12;
    private const int HuntQuest = 7;
    private const string DeathForThePrey = "This means death for the Hunt's prey";
    /// <summary>
    /// Item flag tested by DeerChance: a party carrying any such item is shown the DeathForThePrey
    /// text instead of a chance.
    /// </summary>
    private const uint BowFlag = 32u;
    /// <summary>
    /// Shown in place of the outrun chance while RatingTheChoice is set.
    /// </summary>
    private const int PointerHideWord = 576;

    public override int Number => 65;

    public override int Run(CardContext c)
    {
        c.PlaySong(35);
        Show(c, HuntPicture);
        c.Next = Number;

        var menu = Menu(c, 1);
        menu.Enable(0, 1, 2, 3, 4);

        // When no event matches, seeker is null and both saint and prey fall back to 0.
        var seeker = c.Events[c.Events.Find(8, -1, -1, -1, HuntQuest)];
        var (saint, prey) = (seeker?.Data1 ?? 0, seeker?.Data2 ?? 0);
        c.Variables.Texts[0] = c.SaintName(saint);
        c.Variables.Texts[1] = c.World.ItemName(prey);

        if (!c.KnowsSaint(-2, saint))
            menu[4] = OptionState.Hidden;
        // Saints 47, 57 and 69 fill slots 0, 1 and 2, and Pray maps its slot back to these
        // numbers.
        c.SetCardSaints(47, 57, 69);
        menu[2] = c.SaintsUsable();

        // The menu is set up before this check but never run when progress is below 4.
        if (HuntProgress(c) < 4)
        {
            c.Screen.Text(0);
            c.State.CurrentLocation = -1;
            return c.Next = OverlandMap;
        }

        return menu.Run(
            new MenuLine(
                chance => OfferADeer(c, chance),
                () => DeerChance(c),
                null),
            new MenuLine(
                chance => Outrun(c, chance),
                () => OutrunChance(c),
                null),
            new MenuLine(
                _ => Pray(c),
                OptionHint.Saying("Select a person and a saint."),
                c.SaintPopupHint),
            new MenuLine(
                _ => Fight(c),
                OptionHint.Saying("Enter Combat"),
                null),
            new MenuLine(
                _ => BanishTheHunt(c),
                OptionHint.Saying("Select a person and a saint."),
                null),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up."), null),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up."), null),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up."), null),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up."), null),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up."), null));
    }

    /// <summary>
    /// Value of fact 5 of the hunt quest; both Run and Fight compare it with 4.
    /// </summary>
    private static int HuntProgress(CardContext c) => c.Events.FactValueAnywhere(HuntQuest, 5);

    /// <summary>
    /// With no bow-flagged item, the chance is two thirds of the party's best skill 18, using
    /// integer division: skill 45 gives 90 / 3 = 30.
    /// </summary>
    private static OptionHint DeerChance(CardContext c) => c.CountItemsWithFlags(-2, BowFlag) == 0
        ? new OptionHint((c.PartyMaxSkill(18) << 1) / 3, "", c.BestMember)
        : OptionHint.Say(DeathForThePrey, -2);

    private static OptionHint OutrunChance(CardContext c)
    {
        int chance;
        // When PartyGet(5) is non-zero, the chance is the lowest skill 17 plus the quality of
        // BestMember's items with flag 8192, clamped to 0..99. BestMember is read right after the
        // skill call, and Outrun keeps the same order. Otherwise the chance is the party's lowest
        // effective agility, unclamped.
        if (c.PartyGet(5) != 0)
        {
            var skill = c.PartyMinSkill(17);
            var member = c.BestMember;
            chance = System.Math.Clamp(skill
                + c.ItemQualityByFlags(member, 8192u), 0, 99);
            return new OptionHint(chance, "", member);
        }
        chance = c.PartyMinEffectiveAgility();
        return new OptionHint(c.RatingTheChoice ? PointerHideWord : chance, "", c.BestMember);
    }

    private void OfferADeer(CardContext c, int chance)
    {
        // The roll is drawn before any check, even when the party lacks the needed items.
        var roll = c.Random(100);
        // The result is discarded, but the call still comes before BestMember is read.
        _ = c.PartyMaxSkill(18);
        var member = c.BestMember;
        c.Variables.Chosen[0] = member;

        // Without an item carrying any of these flags, no deer is offered and the party stays on
        // this card without a fight.
        if (c.CountItemsWithFlags(-2, 134217776u) == 0)
        {
            ShowPicture(c, 16);
            c.Screen.Text(2);
            ShowPicture(c, HuntPicture);
            c.Next = Number;
            return;
        }
        else if (roll <= chance)
        {
            ShowPicture(c, DeerPicture);
            c.Screen.Text(3);
            c.WaitUntilHour(5);
            c.PracticeSkill(member, 18, 7, 10);
            LeaveForTheMap(c);
            return;
        }
        else if (chance < roll && c.PartyMaxSkill(18) >= roll)
        {
            // This branch runs when the roll misses the chance but does not exceed the best skill
            // 18. With chance 30 and skill 45, roll 20 succeeds, roll 40 lands here and roll 60
            // takes the last branch.
            ShowPicture(c, HunterPicture);
            c.Screen.Text(4);
            c.PracticeSkill(member, 18, 7, 10);
        }
        else
        {
            ShowPicture(c, DeerPicture);
            c.Screen.Text(5);
            // On a clean miss, the third PracticeSkill argument drops from 7 to 0, and a fight
            // still follows.
            c.PracticeSkill(member, 18, 0, 10);
        }
        Fight(c);
    }

    private static void Outrun(CardContext c, int chance)
    {
        // A successful escape waits until hour 5 and goes to the map. The agility route also
        // raises attribute 0 by Random(10) + 5.
        if (c.Succeeds(chance))
        {
            c.WaitUntilHour(5);
            if (c.PartyGet(5) != 0)
            {
                c.PartyMinSkill(17);
                var member = c.BestMember;
                c.Variables.Chosen[0] = member;
                ShowPicture(c, RunningPicture);
                c.Screen.Text(6);
            }
            else
            {
                c.PartyMinEffectiveAgility();
                var member = c.BestMember;
                c.Variables.Chosen[0] = member;
                ShowPicture(c, 287);
                c.AddAttribute(-2, 0, c.Random(10) + 5);
                c.Screen.Text(7);
            }
            LeaveForTheMap(c);
        }
        else
        {
            // A failed escape lowers attribute 0 by Random(6) + 2 before the fight.
            c.AddAttribute(-2, 0, -(c.Random(6) + 2));
            ShowPicture(c, 131);
            c.Screen.Text(8);
            Fight(c);
        }
    }

    /// <summary>Praying to one of the card's saints.</summary>
    private void Pray(CardContext c)
    {
        var outcome = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // An outcome of -1 ends the handler with nothing changed, leaving Next at this card as set
        // in Run.
        if (outcome == -1)
            return;
        if (outcome == 0)
        {
            ShowPicture(c, RunningPicture);
            c.Screen.Text(11);
            ShowPicture(c, HuntPicture);
            c.Next = Number;
        }
        else if (c.MenuSlot == 1)
        {
            // Saint slot 1 (saint 57) moves the party to the nearest type 8 location from its map
            // position and to card 133.
            ShowPicture(c, 27);
            c.Screen.Text(9);
            c.State.CurrentLocation = c.NearestLocationOfType(
                c.State.MapPosition.X, c.State.MapPosition.Y, 8);
            c.Next = 133;
        }
        else
        {
            // Slots 0 and 2 put the name of saint 47 or 69 into slot 1, wait until hour 5 and
            // leave for the map.
            c.NameToSlot(1, c.MenuSlot == 0 ? 47 : 69, 2);
            c.WaitUntilHour(5);
            ShowPicture(c, HuntPicture);
            c.Screen.Text(10);
            LeaveForTheMap(c);
        }
    }

    private static void BanishTheHunt(CardContext c)
    {
        ShowPicture(c, HunterPicture);
        c.Screen.Text(14);
        // Clears the hunt quest's facts, as TornToPieces also does.
        c.Events.ClearFacts(HuntQuest, -1);
        LeaveForTheMap(c);
    }

    private static void Fight(CardContext c)
    {
        // Below progress 4 the battle uses the hunt picture and Random(5) + 3 as its third value;
        // otherwise it uses a fixed set starting with 60 and 5.
        var result = HuntProgress(c) < 4
            ? c.RunBattle(46, -1, new[] { HuntPicture, 1, c.Random(5) + 3, -1, 0, 0, -1, 0, 0 })
            : c.RunBattle(46, -1, new[] { 60, 5, 1, -1, 0, 0, -1, 0, 0 });
        // Results 0 to 2 drive the Hunt off; any other result costs a party member.
        if (result >= 0 && result <= 2)
        {
            c.DropAway();
            ShowPicture(c, RunningPicture);
            c.Screen.Text(OverlandMap);
        }
        else
            TornToPieces(c);
        LeaveForTheMap(c);
    }

    /// <summary>The Hunt tears apart one member of the party.</summary>
    private static void TornToPieces(CardContext c)
    {
        var victim = c.Random(c.PartySize);
        var status = c.Status(victim);
        // Searches up to 25 steps from a random start, wrapping at PartySize, for an Able member;
        // an Unconscious member stops the search and is taken. In a party of 4 starting at index 3
        // with member 3 dead and member 0 Able, member 0 dies. If no member qualifies within 25
        // steps, the last one looked at dies anyway.
        for (var attempts = 0; status != CharacterStatus.Able && attempts < 25; attempts++)
        {
            if (status == CharacterStatus.Unconscious)
                break;
            if (++victim >= c.PartySize)
                victim = 0;
            status = c.Status(victim);
        }
        c.SetStatus(victim, CharacterStatus.Dead);
        c.Variables.Chosen[0] = victim;

        ShowPicture(c, HunterPicture);
        c.Screen.Text(13);
        // The kill also clears the hunt quest's facts.
        c.Events.ClearFacts(HuntQuest, -1);
    }

    private static void LeaveForTheMap(CardContext c)
    {
        // -1 marks the party as at no location before it moves to the overland map card.
        c.State.CurrentLocation = -1;
        c.Next = OverlandMap;
    }
}
