/*
 * Two rebel cards handle a city revolution. Card 184 has the party rally a crowd and march on card
 * 185, or fight the guard. Card 186 has them get the rebels into the fortress, and every success
 * there leads to one shared battle. Each Run shows the picture and sets c.Next to its own number,
 * so an option that picks no destination stays on the card. It then sets option states on a
 * CardMenu and gives menu.Run one MenuLine per option, in index order. A failed talk or bribe at
 * 186 stores a city fact that later visits read back.
 */
using System;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Revolution cards for cities where supporters rebel.
/// </summary>
public sealed class RebelsBeforeTheFortress : Card
{
    private const int Picture = 0;
    private const int GateSaint = 12;
    private const int Rope = 59;
    private const int TownSaint = 114;
    private const int FirePotion = 99;
    private const int AcidPotion = 102;
    /// <summary>
    /// Deserted and SergeantRefused are the fact kinds written through Events.Create and read
    /// through Events.Fact; Deserted is also the first argument of the fortress battle.
    /// </summary>
    private const int Deserted = 37;
    private const int SergeantRefused = 38;
    /// <summary>
    /// Cards 189 and 190 read facts under the same tag value 2. Kind 37 there matches Deserted, so
    /// a desertion recorded here changes their text.
    /// </summary>
    private const int RebelsTag = 2;

    /// <inheritdoc />
    public override int Number => 186;

    /// <inheritdoc />
    public override int Run(CardContext c)
    {
        Show(c, Picture);
        // This is the default destination: an option that sets no other Next brings the party back
        // to card 186.
        c.Next = Number;

        CardMenu menu = Menu(c);
        // The item popup hint is computed when it is shown, so it uses whichever member is
        // selected in the menu at that moment.
        menu.ItemBox = () => OptionHint.ChanceOf(100, c.MenuMember);
        menu.SaintBox = c.SaintPopupChanceHint;
        // Options 3 and 5 get their state from SaintsUsable and ItemsUsable below.
        menu.Enable(0, 1, 4, 6, 7);
        // The second argument is 1 when location query 33 is a multiple of 5, and 0 otherwise.
        c.RandomName(c.City.Ordinal + GateSaint, c.LocationQuery(c.Here, 33) % 5 == 0 ? 1 : 0);
        c.PartyMaxSkill(15);
        // BestMember is read right after PartyMaxSkill(15) and stored in Chosen[0]. That member's
        // agility sets the climb chance, and the same member is injured when a climb fails.
        c.Variables.Chosen[0] = (byte)c.BestMember;
        // The price uses integer division, so a query result of 40 with side support 85 gives 40 +
        // 85/17 = 45. It is kept in Money[0] so that Bribe deducts the same amount that was priced
        // here.
        var bribe = Jalleren.Core.Economy.Money.From(c.HereQuery(2) + c.SidePercent(1) / 17);
        c.Variables.Money[0] = bribe;
        // A party that can't pay has the bribe option set to Shown rather than left enabled.
        if (c.State.Party.Purse < bribe)
            menu[1] = OptionState.Shown;
        // The fact checked here is written by Refused, so one failed talk or bribe sets both of
        // those options to Shown on every later visit while the fact holds.
        if (c.Events.Fact(RebelsTag, SergeantRefused, c.Here))
            menu[0] = menu[1] = OptionState.Shown;
        if (c.CountItems(-2, Rope) != 0)
            menu[4] = OptionState.Shown;
        // Arriving from card 188 sets the climb and the wait to Shown; the wait is the option that
        // leads back to 188.
        if (c.State.PreviousCard == 188)
            menu[4] = menu[6] = OptionState.Shown;
        c.SetCardItems(FirePotion, AcidPotion);
        // CardItems and CardSaints are filled here and later indexed by MenuSlot and MenuEntrySlot
        // in UseAPotion and the two prayer handlers.
        c.SetCardSaints(GateSaint, TownSaint, 97, 89);
        menu[5] = c.ItemsUsable();
        menu[3] = c.SaintsUsable();
        // Lines map to options 0–9 in order. Options 8 and 9 only call PassHours(0) and keep Next
        // at 186.
        return menu.Run(
            new MenuLine(chance => Persuade(c, menu, chance), () => OptionHint.ChanceOf(TalkChance(c), c.Leader)),
            new MenuLine(() => Bribe(c, menu), () => OptionHint.ChanceOf(BribeChance(c), c.Leader)),
            new MenuLine(() => PrayForTheGate(c), OptionHint.Saying("Select a person and a saint.")),
            new MenuLine(() => Pray(c), OptionHint.Saying("Select a person and a saint."), c.SaintPopupChanceHint),
            new MenuLine(chance => ScaleTheWall(c, chance), () => OptionHint.ChanceOf(ClimbChance(c), c.Variables.Chosen[0])),
            new MenuLine(chance => UseAPotion(c, chance), OptionHint.Saying("Select a person and a potion.")),
            new MenuLine(() =>
            {
                // Waiting costs a full day and moves the party to card 188.
                c.PassHours(24);
                c.Next = 188;
            }, OptionHint.Saying("No risk.")),
            new MenuLine(() => Desert(c), OptionHint.Saying("Coward!")),
            new MenuLine(() => c.PassHours(0)),
            new MenuLine(() => c.PassHours(0)));
    }

    /// <summary>
    /// The roll passes when it is at or below the chance, so a roll equal to the chance counts as a
    /// success.
    /// </summary>
    private static bool Succeeds(CardContext c, int chance) => c.Random(100) <= chance;

    /// <summary>
    /// Example: attribute 60, side 50 and skill 40 give (150 − 85) / 3 = 21; a total below 85
    /// clamps to 0.
    /// </summary>
    private static int TalkChance(CardContext c) =>
        Math.Clamp((c.Attribute(-1, 5) + c.SidePercent(-1) + c.Skill(-1, 10) - 85) / 3, 0, 99);

    /// <summary>
    /// Example: skill 40 and attribute 30 give 20 + (50 &lt;&lt; 1) = 120, which clamps to 99.
    /// </summary>
    private static int BribeChance(CardContext c) =>
        Math.Clamp(c.Skill(-1, 10) / 2 + ((c.Attribute(-1, 5) + 20) << 1), 0, 99);

    /// <summary>
    /// Doubles the effective agility of the member stored in Chosen[0]; agility 30 gives 60.
    /// </summary>
    private static int ClimbChance(CardContext c) =>
        Math.Clamp(c.EffectiveAgility(c.Variables.Chosen[0]) << 1, 0, 99);

    /// <summary>
    /// Shared failure path for talking and bribing: it records the refusal, sets both options to
    /// Shown for the rest of this visit and costs an hour.
    /// </summary>
    private static void Refused(CardContext c, CardMenu menu)
    {
        // Writes the SergeantRefused fact that Run checks with Events.Fact on later visits.
        c.Events.Create(-2, c.Here, 90, 28, SergeantRefused, 0, 0, 48, 0, RebelsTag);
        menu[0] = menu[1] = OptionState.Shown;
        c.Screen.Text(2, TextFrame.OnPicture);
        c.PassHours(1);
    }

    private static void Persuade(CardContext c, CardMenu menu, int chance)
    {
        if (Succeeds(c, chance))
        {
            c.PassHours(1);
            c.Screen.Text(1, TextFrame.OnPicture);
            StormTheFortress(c);
        }
        else
        {
            Refused(c, menu);
        }
    }

    private static void Bribe(CardContext c, CardMenu menu)
    {
        // The menu does not pass a chance to this line, so BribeChance is computed again. The
        // purse is charged only when the roll succeeds.
        if (Succeeds(c, BribeChance(c)))
        {
            c.State.Party.Purse = c.State.Party.Purse.Subtract(c.Variables.Money[0]);
            c.PassHours(1);
            c.Screen.Text(3, TextFrame.OnPicture);
            StormTheFortress(c);
        }
        else
        {
            Refused(c, menu);
        }
    }

    private static void PrayForTheGate(CardContext c)
    {
        // Chosen[1] records who prayed; the gate prayer and the general prayer both set it.
        c.Variables.Chosen[1] = c.MenuMember;
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 returns before any time passes, and Next stays at 186.
        if (result == -1)
            return;
        c.PassHours(1);
        if (result == 1)
        {
            c.Screen.Text(4, TextFrame.OnPicture);
            StormTheFortress(c);
        }
        else
        {
            c.Screen.Text(6, TextFrame.OnPicture);
            // A failed prayer keeps the party at the fortress so they can choose again.
            c.Next = 186;
        }
    }

    private static void Pray(CardContext c)
    {
        c.Variables.Chosen[1] = c.MenuMember;
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (result == -1)
            return;

        if (result == 1)
        {
            c.Screen.Text(5, TextFrame.OnPicture);
            int selected = c.CardSaints[c.MenuEntrySlot];
            // Only the gate saint costs an extra hour and shows text 4 before the battle.
            if (selected == GateSaint)
            {
                c.PassHours(1);
                c.Screen.Text(4, TextFrame.OnPicture);
                StormTheFortress(c);
            }
            else
            {
                // The town saint also raises reputation by 20 and 20 before the battle.
                if (selected == TownSaint)
                    c.AdjustReputation(c.Here, 20, 20);
                StormTheFortress(c);
            }
        }
        else
        {
            // A refused prayer costs a little reputation and an hour, and the party stays on card
            // 186.
            c.AdjustReputation(c.Here, -2, -1);
            c.PassHours(1);
            c.Screen.Text(6, TextFrame.OnPicture);
            c.Next = 186;
        }
    }

    private static void ScaleTheWall(CardContext c, int chance)
    {
        if (Succeeds(c, chance))
        {
            c.Screen.Text(8, TextFrame.OnPicture);
            c.PassHours(1);
            StormTheFortress(c);
        }
        else
        {
            // The injury goes to the climber in Chosen[0], not to the member picked in the menu.
            c.Injure(c.Variables.Chosen[0], 2, 3, 10);
            c.Screen.Text(9, TextFrame.OnPicture);
            c.PassHours(1);
            c.Next = 186;
        }
    }

    private static void UseAPotion(CardContext c, int chance)
    {
        int item = c.CardItems[c.MenuSlot];
        // The potion is taken before the roll, so it is used up whether or not the attempt works.
        c.TakeItem(c.MenuMember, item);
        if (Succeeds(c, chance))
        {
            // The text depends on which potion was used: 10 for the acid potion, 11 for any other.
            c.Screen.Text(item == AcidPotion ? 10 : 11, TextFrame.OnPicture);
            c.PassHours(1);
            StormTheFortress(c);
        }
        else
        {
            c.Screen.Text(12, TextFrame.OnPicture);
            c.PassHours(1);
            c.Next = 186;
        }
    }

    private static void Desert(CardContext c)
    {
        // Writes the Deserted fact. It differs from the refusal fact only in the 1440 passed where
        // Refused passes 48.
        c.Events.Create(-2, c.Here, 90, 28, Deserted, 0, 0, 1440, 0, RebelsTag);
        c.ConflictOutcome(-1, -1, 1);
        c.Screen.Text(15, TextFrame.OnPicture);
        // Card 9 is chosen in daylight and card 10 otherwise; this same pair is used across the
        // rebel cards.
        c.Next = c.IsDaylight ? 9 : 10;
    }

    private static void StormTheFortress(CardContext c)
    {
        // Random offsets are added to base values of 3, and both go into the battle parameter
        // array.
        int enemies = c.Random(4) + 3;
        int losses = c.Random(5) + 3;
        // The result is stored in c.BattleResult as well as the local, so later code can read it
        // too.
        int battle = c.BattleResult = c.RunBattle(
            Deserted,
            c.Here + 112,
            new[] { 3, 2, losses, 0, 2, enemies, -1, 0, 0 });
        // A result outside 0–4 leaves Next at its current value, 186.
        switch (battle)
        {
            case 0:
                c.PassHours(0);
                c.Next = 96;
                break;

            case 1:
            // Results 1 and 2 are handled the same way: the party rejoins, spends an hour and
            // moves to card 130.
            case 2:
                c.RejoinAway();
                c.PassHours(1);
                c.ConflictOutcome(-1, -1, 1);
                c.Next = 130;
                break;

            // Results 3 and 4 both lose items and go to card 13; only 4 also injures with the -2
            // target.
            case 3:
                c.ConflictOutcome(-1, -1, 1);
                c.LoseItems(-2);
                c.Screen.Text(13, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = 13;
                break;

            case 4:
                c.ConflictOutcome(-1, -1, 1);
                c.LoseItems(-2);
                c.Injure(-2, 2, 2, 4);
                c.Screen.Text(14, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = 13;
                break;
        }
    }
}

/// <summary>
/// Rebels try to rally a crowd before marching on the town.
/// </summary>
public sealed class RebelsRallyTheCrowd : Card
{
    private const int Picture = 0;
    /// <summary>
    /// Both a successful rally and a won guard fight go to this card.
    /// </summary>
    private const int MarchOnTheTown = 185;

    /// <inheritdoc />
    public override int Number => 184;

    /// <inheritdoc />
    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;

        // The flag is true when HereQuery(41) equals 2. It sets the Block below, and when false,
        // the speech and rally chances each gain 15.
        bool free = c.HereQuery(41) == 2;
        CardMenu menu = Menu(c);
        menu.Enable(0, 1, 3, 6);
        // At side support of 150 or more the speech option is hidden and Block is 3 or 2. Below
        // that the guard fight is hidden and Block is 1 or 0.
        if (c.SidePercent(1) >= 150)
        {
            menu.Block = free ? 3 : 2;
            menu[0] = OptionState.Hidden;
        }
        else
        {
            menu.Block = free ? 1 : 0;
            menu[3] = OptionState.Hidden;
        }
        c.SetCardSaints(12, 126, 54, 61);
        menu[2] = c.SaintsUsable();
        // Option 0's hint calls InspireChance, which also stores the speaker in Chosen[0], so
        // Speak depends on that hint having been computed first.
        return menu.Run(
            new MenuLine(chance => Speak(c, chance, menu), () => OptionHint.ChanceOf(InspireChance(c), c.Variables.Chosen[0])),
            new MenuLine(chance => WaitForTheCrowd(c, chance), () => OptionHint.ChanceOf(RallyChance(c), -2)),
            new MenuLine(() => Pray(c), OptionHint.Saying("Select a person and a saint."), c.SaintPopupMemberHint),
            new MenuLine(() => FightTheGuard(c), OptionHint.Saying("Enter Combat")),
            new MenuLine(() => c.PassHours(0)),
            new MenuLine(() => c.PassHours(0)),
            new MenuLine(() => LeaveTheRebels(c)));
    }

    private static int InspireChance(CardContext c)
    {
        // This is the part of InspireChance that has a side effect: it runs PartyMaxAttribute(5)
        // and writes the best member into Chosen[0].
        c.PartyMaxAttribute(5);
        int member = c.Variables.Chosen[0] = (byte)c.BestMember;
        // Example: attribute 50, reputation 20, side 60 and skill 40 give 170 / 5 = 34, which
        // becomes 49 once the +15 below applies.
        int chance = (c.Attribute(member, 5) + c.ReputationHere + c.SidePercent(-1) +
                      c.Skill(member, 10)) / 5;
        if (c.HereQuery(41) != 2)
            chance += 15;
        return Math.Clamp(chance, 0, 99);
    }

    private static int RallyChance(CardContext c)
    {
        // Example: side 120 gives 60 − 40 = 20, or 35 with the bonus. Side below 80 with query 41
        // equal to 2 clamps to 0.
        int chance = c.SidePercent(-1) / 2 - 40;
        if (c.HereQuery(41) != 2)
            chance += 15;
        return Math.Clamp(chance, 0, 99);
    }

    private static void Speak(CardContext c, int chance, CardMenu menu)
    {
        int member = c.Variables.Chosen[0];
        if (c.Random(100) <= chance)
        {
            c.AdjustReputation(c.Here, 10, 10);
            // Success practises the skill with a third argument of 1; the failure branch passes 0.
            c.PracticeSkill(member, 10, 1, 10, -1);
            c.PassHours(1);
            c.Screen.Text(4, TextFrame.OnPicture);
            c.Next = MarchOnTheTown;
            return;
        }

        c.AdjustReputation(c.Here, -5, -5);
        // After a failed speech, option 0 is set to Shown.
        menu[0] = OptionState.Shown;
        c.PracticeSkill(member, 10, 0, 10, -1);
        c.PassHours(1);
        c.Screen.Text(5, TextFrame.BlankPage);
        // When HereQuery(41) isn't 2, the march goes ahead even after a failed speech.
        if (c.HereQuery(41) != 2)
        {
            c.Screen.Text(6, TextFrame.OnPicture);
            c.Next = MarchOnTheTown;
            return;
        }

        int roll = c.Random(100);
        // There is a second roll. Example: side 100 gives 50 − 20 = 30, so the crowd follows on a
        // roll of 30 or less.
        if (c.SidePercent(-1) / 2 - 20 >= roll)
        {
            c.Screen.Text(7, TextFrame.BlankPage);
            c.Next = MarchOnTheTown;
        }
        else
        {
            CrowdDriftsAway(c);
        }
    }

    private static void WaitForTheCrowd(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            if (c.HereQuery(41) != 2)
                c.Screen.Text(6, TextFrame.OnPicture);
            else
                c.Screen.Text(7, TextFrame.BlankPage);
            c.PassHours(1);
            c.Next = MarchOnTheTown;
            return;
        }

        c.ConflictOutcome(-1, -1, 1);
        c.Screen.Text(8, TextFrame.OnPicture);
        c.PassHours(1);
        c.Next = c.IsDaylight ? 9 : 10;
    }

    /// <summary>
    /// No PassHours here, because Speak has already spent the hour before calling this.
    /// </summary>
    private static void CrowdDriftsAway(CardContext c)
    {
        c.ConflictOutcome(-1, -1, 1);
        c.Screen.Text(8, TextFrame.OnPicture);
        c.Next = c.IsDaylight ? 9 : 10;
    }

    private static void Pray(CardContext c)
    {
        // Chosen[0] changes only when the prayer came from a popup; otherwise it keeps the member
        // set by InspireChance.
        if (c.MenuPopup)
            c.Variables.Chosen[0] = c.MenuMember;
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (result == -1)
            return;

        // A prayer that fails but wasn't cancelled leads straight into the guard fight.
        if (result != 1)
        {
            c.Screen.Text(10, TextFrame.OnPicture);
            FightTheGuard(c);
            return;
        }

        c.AdjustReputation(c.Here, 5, 5);
        // Saint slots 0 and 1 end the scene, and slots 2 and 3 march on the town; any other slot
        // leaves Next at 184.
        switch (c.MenuSlot)
        {
            case 0:
            case 1:
                c.Screen.Text(9, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = c.IsDaylight ? 9 : 10;
                break;
            case 2:
            case 3:
                c.Screen.Text(17, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = MarchOnTheTown;
                break;
        }
    }

    private static void FightTheGuard(CardContext c)
    {
        // The battle setup matches the fortress battle on card 186, including the first argument
        // 37.
        int enemies = c.Random(4) + 3;
        int losses = c.Random(5) + 3;
        int battle = c.BattleResult = c.RunBattle(
            37,
            c.Here + 112,
            new[] { 3, 2, losses, 0, 2, enemies, -1, 0, 0 });
        switch (battle)
        {
            // Winning shows text 11 and marches on the town.
            case 0:
                c.Screen.Text(11, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = MarchOnTheTown;
                break;

            case 1:
            case 2:
                c.RejoinAway();
                c.AdjustReputation(
                    c.Here,
                    -3,
                    -5);
                c.ConflictOutcome(-1, -1, 1);
                // Either text 12 or text 13 is picked at random.
                c.Screen.Text(c.Random(2) != 0 ? 12 : 13, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = c.IsDaylight ? 9 : 10;
                break;

            case 3:
                c.ConflictOutcome(-1, -1, 1);
                c.Screen.Text(15, TextFrame.OnPicture);
                c.PassHours(3);
                c.LoseItems(-2);
                c.Next = c.IsDaylight ? 9 : 10;
                break;

            // Only result 4 goes to card 13; results 1–3 end on card 9 or 10 depending on
            // daylight.
            case 4:
                c.AdjustReputation(
                    c.Here,
                    -3,
                    -4);
                c.ConflictOutcome(-1, -1, 1);
                c.Screen.Text(14, TextFrame.OnPicture);
                c.PassHours(2);
                c.LoseItems(-2);
                c.Next = 13;
                break;
        }
    }

    private static void LeaveTheRebels(CardContext c)
    {
        // Leaving costs 5 and 5 reputation, and no time passes.
        c.AdjustReputation(c.Here, -5, -5);
        c.Next = c.IsDaylight ? 9 : 10;
    }
}
