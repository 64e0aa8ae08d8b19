/*
 * Three card scripts share one pattern: Run draws a picture, makes the card's own number the
 * default next card, enables a set of menu options and pairs each option with an action and a
 * chance or hint provider. The actions roll against the chance, show texts and change c.Next to
 * choose what follows. The guild card records what the party has done as bits in quest facts
 * through Events.Update with Or, and Run reads those bits on the next visit to change which
 * options are shown. The pit card keeps the current trap in menu.Block, and SetUpTheTrap rewires
 * the options whenever that value changes.
 */
using System;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

public sealed class ArtificersGuildAtNight : Card
{
    /// <summary>
    /// The card reports ThisCard, which is also the value KnockToBuy and BreakIn use when it is not
    /// daylight.
    /// </summary>
    public override int Number => ThisCard;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        // Defaults to staying on this card; an action only needs to assign c.Next when it leaves.
        c.Next = Number;
        var menu = Menu(c);
        // Only slots 0 to 3 and 9 are enabled, so the MenuLine entries at positions 4 to 8 below
        // only keep the slot numbers aligned.
        menu.Enable(0, 1, 2, 3, 9);
        // Bit 32 of fact 3 is set by both knock actions, so on later visits options 0 to 2 are put
        // in the Shown state instead of their normal state.
        if ((Fact(c, 3) & Guild) != 0) menu[0] = menu[1] = menu[2] = OptionState.Shown;
        if ((Fact(c, 5) & Guild) != 0) menu[3] = OptionState.Shown;
        // The quest checks run after the fact-bit checks, so Hidden overrides Shown; when fact 23
        // holds Guild and fact 0 is not 1, the master option stays while watching and breaking in
        // are hidden.
        if (!c.Events.QuestAt(PoliticsQuest, c.Here)) menu[1] = menu[2] = menu[3] = OptionState.Hidden;
        else if (c.Events.FactValue(PoliticsQuest, 23, c.Here) == Guild
                 && c.Events.FactValue(PoliticsQuest, 0, c.Here) != 1) menu[2] = menu[3] = OptionState.Hidden;
        // Both knock closures capture this local, and KnockToBuy takes it by ref, so each purchase
        // attempt lowers the chance shown for later choices in the same menu.
        var standing = c.HereQuery(0);
        return menu.Run(
            new MenuLine(chance => KnockToBuy(c, ref standing, chance), () => KnockChance(c, standing)),
            new MenuLine(chance => KnockForTheMaster(c, chance), () => MasterChance(c, standing)),
            new MenuLine(_ => WatchTheGuildhouse(c), OptionHint.Saying("You can always encounter the unknown", -2)),
            new MenuLine(chance => BreakIn(c, menu, chance), () => BreakInChance(c)),
            new MenuLine(_ => { }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.", -2)),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.", -2)),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.", -2)),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.", -2)),
            new MenuLine(_ => c.Next = CityStreets, OptionHint.Saying("Success is assured.", -2)));
    }

    /// <summary>
    /// The sbyte cast makes fact values above 127 negative; the bit tests against Guild still see
    /// the same low bits.
    /// </summary>
    private static int Fact(CardContext c, int type) => (sbyte)c.Events.FactValue(PoliticsQuest, type, c.Here);
    /// <summary>
    /// Only the skill is halved, because of precedence. Example: attribute 40, skill 31 and
    /// standing 5 give 40 + 15 + 5 = 60; the result is then kept within 0 to 90.
    /// </summary>
    private static int Persuasion(CardContext c, int standing) =>
        Math.Clamp(c.Attribute(c.Leader, 5) + c.Skill(c.Leader, 10) / 2 + standing, 0, 90);

    private static OptionHint KnockChance(CardContext c, int standing) => new(Persuasion(c, standing), "", c.Leader);

    /// <summary>
    /// Success opens shop 6 and moves to the day or night version of the guildhouse; failure only
    /// costs an hour. In both cases the knock bit is set and standing drops by one, both in the
    /// caller's local and in location value 0.
    /// </summary>
    private static void KnockToBuy(CardContext c, ref int standing, int chance)
    {
        if (c.Succeeds(chance))
        {
            c.Screen.Text(1);
            c.OpenShop(6, null, 32782);
            // The picture is drawn again after the shop has been used.
            Card.ShowPicture(c, Picture);
            c.PassHours(1);
            c.Next = c.IsDaylight ? GuildByDay : ThisCard;
        }
        else
        {
            c.PassHours(1);
            c.Screen.Text(2, TextFrame.BlankPage);
        }

        // Setting the Guild bit in fact 3 is what makes Run put options 0 to 2 in the Shown state
        // on the next visit.
        c.Events.Update(-2, c.Here, FactKind, 3, Guild, 2, Jalleren.Core.Events.EventUpdate.Or);
        standing--;
        c.LocationSet(c.Here, 0, standing);
    }

    /// <summary>
    /// Mirrors the condition in Run: where the master option is the only quest option left, it is
    /// reported as certain. Otherwise the persuasion chance applies, dropped to 0 once the knock
    /// bit is set.
    /// </summary>
    private static OptionHint MasterChance(CardContext c, int standing)
    {
        if (c.Events.FactValue(PoliticsQuest, 23, c.Here) == Guild && c.Events.FactValue(PoliticsQuest, 0, c.Here) != 1)
            return OptionHint.Say("Success is assured.", -2);
        var chance = Persuasion(c, standing);
        if ((Fact(c, 3) & Guild) != 0) chance = 0;
        return new OptionHint(chance, "", c.Leader);
    }

    /// <summary>
    /// Fact 0 picks the branch: -1 and 0 jump straight to cards 121 and 116 with streets saved as
    /// the return card, and any other value costs reputation and requires a roll to reach card 106.
    /// </summary>
    private static void KnockForTheMaster(CardContext c, int chance)
    {
        var result = c.Events.FactValue(PoliticsQuest, 0, c.Here);
        if (result == -1) { c.SavedCard = CityStreets; c.GuildCode = 0; c.Next = 121; return; }
        if (result == 0) { c.Events.Update(-2, c.Here, FactKind, 3, Guild, 2, Jalleren.Core.Events.EventUpdate.Or); c.GuildCode = 0; c.SavedCard = CityStreets; c.Next = 116; return; }
        c.Events.Update(-2, c.Here, FactKind, 3, Guild, 2, Jalleren.Core.Events.EventUpdate.Or);
        c.AdjustReputation(c.Here, -1, -3);
        if (c.Succeeds(chance)) { c.Screen.Text(1); c.PassHours(1); c.Next = 106; }
        else { c.PassHours(1); c.Screen.Text(2, TextFrame.BlankPage); }
    }

    private static void WatchTheGuildhouse(CardContext c)
    {
        // Success when the roll does not exceed the sum of the party's average skills 15 and 16.
        if (c.Random(100) <= c.PartyAverageSkill(16) + c.PartyAverageSkill(15))
        {
            // Location value 33 offset by Guild and reduced mod 7 chooses the scene. Example: a
            // value of 5 gives 37 % 7 = 2, the minor reputation scene. Each scene also needs its
            // own check on c.Random(1000), and a kind of 6 or a failed check falls through to text
            // 3.
            var kind = (c.LocationQuery(c.Here, 33) + Guild) % 7;
            if (kind == 0 && c.Random(1000) % 2 != 0) Witnessed(c, 4, 120, 8);
            else if (kind == 1 && c.Random(1000) % 5 == 0) Witnessed(c, 8, 121, 9);
            else if (kind == 2 && c.Random(1000) % 10 == 0)
            {
                // Same result as Witnessed except that no evidence item is given and the
                // reputation values differ.
                c.AdjustReputation(c.Here, 1, 2);
                NoteWitnessed(c);
                c.Screen.Text(10);
                c.Screen.Text(11, TextFrame.BlankPage);
                c.Next = CityStreets;
            }
            else if (kind == 3 && c.Random(1000) % 4 == 0)
            {
                c.AdjustReputation(c.Here, 4, 4);
                c.AddItem(-1, 124);
                NoteWitnessed(c);
                c.Screen.Text(10);
                c.Screen.Text(12, TextFrame.BlankPage);
                c.Next = CityStreets;
            }
            else if (kind == 4 && c.Random(1000) % 5 == 0)
            {
                c.AdjustReputation(c.Here, 8, 8);
                NoteWitnessed(c);
                c.Screen.Text(13);
                c.Next = c.PreviousCard;
            }
            else if (kind == 5 && c.Random(1000) % 5 == 0) Witnessed(c, 4, 127, 14);
            else { c.Screen.Text(3, TextFrame.BlankPage); c.Next = c.PreviousCard; }
        }
        else
        {
            // Failed watch: the party waits the smaller of the roll and the value
            // TimeOfDay.HoursUntil gives for hour 5, forced into 2 to 12. Even when that value is
            // 0 or 1, two hours pass.
            var hours = c.Random(4) + 1;
            hours = Math.Clamp(Math.Min(hours, Jalleren.Core.Time.TimeOfDay.HoursUntil((int)c.State.Date.Hour, 5)), 2, 12);
            // The hour count is stored in Variables.Numbers[0] before text 7 is shown.
            c.Variables.Numbers[0] = hours;
            c.PassHours(hours);
            c.Screen.Text(7, TextFrame.BlankPage);
            // Whether it is daylight after the wait decides between card 9 and card 10.
            c.Next = c.IsDaylight ? 9 : 10;
        }
    }

    /// <summary>
    /// Shared ending for scenes that give an evidence item: the same amount goes into both
    /// reputation arguments, then the sighting is recorded and the party returns to the streets.
    /// </summary>
    private static void Witnessed(CardContext c, int reputation, int evidence, int text)
    {
        c.AdjustReputation(c.Here, reputation, reputation);
        c.AddItem(-1, evidence);
        NoteWitnessed(c);
        c.Screen.Text(text);
        c.Next = CityStreets;
    }

    /// <summary>
    /// Sets the Guild bit in fact 9 to record that the party has seen something at this guildhouse.
    /// </summary>
    private static void NoteWitnessed(CardContext c) => c.Events.Update(-2, c.Here, FactKind, 9, Guild, 2, Jalleren.Core.Events.EventUpdate.Or);

    /// <summary>
    /// The chance is the weaker of the party's average skill 15 and its best skill 14. Without item
    /// 64 the latter is quartered. Example: average 40 and best 60 with no item 64 give min(40, 15)
    /// = 15.
    /// </summary>
    private static OptionHint BreakInChance(CardContext c)
    {
        var skill = c.PartyAverageSkill(15);
        var lock_ = c.PartyMaxSkill(14);
        if (c.CountItems(-2, 64) == 0) lock_ /= 4;
        return new OptionHint(Math.Min(skill, lock_), "", -2);
    }

    private static void BreakIn(CardContext c, CardMenu menu, int chance)
    {
        // Rolls directly instead of calling c.Succeeds.
        var roll = c.Random(100);
        // Records the attempt in fact 5 whatever the outcome. The next line applies the same Shown
        // state to option 3 in the menu that is already open.
        c.Events.Update(-2, c.Here, FactKind, 5, Guild, 2, Jalleren.Core.Events.EventUpdate.Or);
        menu[3] = OptionState.Shown;
        if (roll <= chance)
        {
            c.PracticeSkill(-2, 15, 7, 10, 0);
            c.PassHours(1);
            c.SavedCard = c.IsDaylight ? GuildByDay : ThisCard;
            c.Screen.Text(6, TextFrame.BlankPage);
            // When fact 23 holds Guild, the Guild code is passed on and play goes to card 95;
            // otherwise it goes to card 108. Either way the party returns to the streets
            // afterwards.
            if (c.Events.FactValue(PoliticsQuest, 23, c.Here) == Guild)
            {
                c.SavedCard = CityStreets; c.GuildCode = Guild; c.Next = 95;
            }
            else
            {
                c.SavedCard = CityStreets; c.Next = 108;
            }
        }
        else
        {
            var average = c.PartyAverageSkill(15);
            // Failure trains whichever skill is weaker: skill 14 when the best skill 14 is below
            // the party's average skill 15, otherwise skill 15.
            if (c.PartyMaxSkill(14) < average)
            {
                // c.BestMember is read right after a party query, so the query just before it
                // decides which member is chosen and trained.
                c.Variables.Chosen[0] = c.BestMember;
                c.PracticeSkill(c.BestMember, 14, 0, 10, 0);
                c.Screen.Text(5);
            }
            else
            {
                // The result is discarded; the call is kept for its effect on c.BestMember read
                // next.
                c.PartyMinSkill(15);
                c.Variables.Chosen[0] = c.BestMember;
                c.PracticeSkill(c.BestMember, 15, 0, 10, 0);
                c.Screen.Text(4, TextFrame.BlankPage);
            }
            c.PassHours(2);
            c.Next = 20;
        }
    }

    /// <summary>
    /// A single bit (value 32), combined with Or into quest facts and tested with And.
    /// </summary>
    private const int Guild = 32;
    private const int PoliticsQuest = 2;
    private const int FactKind = 28;
    private const int Picture = 347;
    private const int CityStreets = 26;
    private const int GuildByDay = 87;
    private const int ThisCard = 88;
}

/// <summary>
/// Five traps take turns in one pit. menu.Block holds the current trap from 0 to 4, and the escape,
/// prayer, potion, blocking and bargaining options all branch on it.
/// </summary>
public sealed class DwarfsPitTraps : Card
{
    public override int Number => 91;

    public override int Run(CardContext c)
    {
        Show(c, PitPicture);
        c.Next = Number;
        var menu = Menu(c);
        menu.Enable(0, 1, 2, 3, 4);
        // The first trap is random; SetUpTheTrap reduces it mod 5.
        menu.Block = c.Random(5);
        SetUpTheTrap(c, menu);
        return menu.Run(
            new MenuLine(chance => ClimbOut(c, menu, chance), () => ClimbChance(c, menu.Block)),
            new MenuLine(_ => Pray(c, menu), OptionHint.Saying("Select a person and a saint.", -2), c.SaintPopupHint),
            new MenuLine(_ => UseAPotion(c, menu), OptionHint.Saying("Select a person and a potion.", -2), PotionHint(c)),
            new MenuLine(chance => BlockTheTrap(c, menu, chance), () => BlockChance(c)),
            new MenuLine(chance => Bargain(c, menu, chance), () => BargainChance(c)));
    }

    /// <summary>
    /// Sets up the saints, the potion and the visible options for the current trap. No case sets an
    /// option back to visible, so a Hidden state carries over when NextTrap advances. Example: trap
    /// 2 hides option 3, which stays hidden in trap 3.
    /// </summary>
    private static void SetUpTheTrap(CardContext c, CardMenu menu)
    {
        menu.Block %= 5;
        switch (menu.Block)
        {
            // Default covers trap 4 and any other value left after the mod.
            default:
                menu[2] = OptionState.Hidden;
                c.CardSaints[0] = 13;
                c.CardSaints[1] = 79;
                menu[1] = c.SaintsUsable();
                break;
            case 0:
                menu[2] = OptionState.Hidden;
                c.CardSaints[0] = 18;
                break;
            case 1:
                menu[3] = OptionState.Hidden;
                c.CardItems[0] = 116;
                c.CardSaints[0] = 20;
                c.CardSaints[1] = 90;
                c.CardSaints[2] = 103;
                c.CardSaints[3] = 110;
                menu[2] = c.ItemsUsable();
                menu[1] = c.SaintsUsable();
                break;
            case 2:
                menu[2] = menu[3] = OptionState.Hidden;
                c.CardSaints[0] = 3;
                c.CardSaints[1] = 74;
                c.CardSaints[2] = 107;
                c.CardSaints[3] = 121;
                menu[1] = c.SaintsUsable();
                break;
            case 3:
                menu[3] = OptionState.Hidden;
                c.CardItems[0] = 99;
                c.CardSaints[0] = 34;
                c.CardSaints[1] = 84;
                menu[2] = c.ItemsUsable();
                menu[1] = c.SaintsUsable();
                break;
        }
    }

    /// <summary>
    /// Both Battle.Mode = 1 and Next = -2 are assigned every time the pit ends in a fight.
    /// </summary>
    private static void ToTheFight(CardContext c)
    {
        c.Memory.Battle.Mode = 1;
        c.Next = -2;
    }

    /// <summary>
    /// Shows the outcome text over the trap picture, then the running picture and text, then starts
    /// the fight.
    /// </summary>
    private static void OutAndFight(CardContext c, int text)
    {
        Card.ShowPicture(c, TrapPicture);
        c.Screen.Text(text);
        Card.ShowPicture(c, RunPicture);
        c.Screen.Text(TextSlowRunning);
        ToTheFight(c);
    }

    /// <summary>
    /// Used when a trap is survived but not escaped. The block value steps from 2 to 3 or from 3 to
    /// 4, and the options are rebuilt for the new trap.
    /// </summary>
    private static void NextTrap(CardContext c, CardMenu menu, int text,
        TextFrame gloatFrame = TextFrame.OnPicture)
    {
        Card.ShowPicture(c, TrapPicture);
        c.Screen.Text(text);
        Card.ShowPicture(c, PitPicture);
        c.Screen.Text(TextTheyAreGloating, gloatFrame);
        menu.Block++;
        SetUpTheTrap(c, menu);
    }

    /// <summary>
    /// c.PartyMinAttribute is followed by a read of c.BestMember, so the member picked by that
    /// query is the one marked dead, recorded in Chosen[0] and then removed.
    /// </summary>
    private static void OneDies(CardContext c, int attribute)
    {
        c.PartyMinAttribute(attribute);
        var victim = c.BestMember;
        c.Variables.Chosen[0] = victim;
        c.SetStatus(victim, CharacterStatus.Dead);
        c.DeleteMember(victim);
    }

    private static void Weaken(CardContext c, int attribute, int loss) => c.AddAttribute(-2, attribute, -loss);

    /// <summary>
    /// Traps 0, 2 and 3 each use their own stat, and traps 1 and 4 use the average of attribute 1.
    /// Example for trap 2: a best weapon skill of 60 gives 60 * 2 / 3 = 40.
    /// </summary>
    private static OptionHint ClimbChance(CardContext c, int trap) => trap switch
    {
        0 => new OptionHint(c.PartyAverageAttribute(2), "", -2),
        2 => new OptionHint(c.PartyBestHandWeaponSkill() * 2 / 3, "", -2),
        3 => new OptionHint(c.PartyAverageSkill(7), "", -2),
        _ => new OptionHint(c.PartyAverageAttribute(1), "", -2),
    };

    private void ClimbOut(CardContext c, CardMenu menu, int chance)
    {
        if (c.Succeeds(chance))
        {
            switch (menu.Block)
            {
                case 0:
                    // The mask sets bits 26 and 6 (0x04000040); party items with these flags are
                    // removed in trap 0 whether the climb succeeds or fails.
                    c.RemoveItemsWithFlags(-2, 1u << 26 | 1u << 6);
                    OutAndFight(c, 5);
                    break;
                case 1:
                    Weaken(c, 1, c.Random(8) + 8);
                    OutAndFight(c, 6);
                    break;
                case 2:
                    Weaken(c, 1, c.Random(4) + 3);
                    NextTrap(c, menu, 7);
                    c.Next = Number;
                    break;
                case 3:
                    Weaken(c, 1, c.Random(4) + 3);
                    Weaken(c, 0, c.Random(8) + 8);
                    NextTrap(c, menu, 8);
                    c.Next = Number;
                    break;
                case 4:
                    OutAndFight(c, 9);
                    break;
            }
        }
        else
        {
            // On failure, traps 0, 1 and 4 kill the member with the lowest attribute and still end
            // in a fight, while traps 2 and 3 deal heavier losses and move on to the next trap.
            switch (menu.Block)
            {
                case 0:
                    c.RemoveItemsWithFlags(-2, 1u << 26 | 1u << 6);
                    OneDies(c, 2);
                    c.PassHours(0);
                    OutAndFight(c, 11);
                    break;
                case 1:
                    OneDies(c, 1);
                    Weaken(c, 1, c.Random(10) + 1);
                    c.PassHours(0);
                    OutAndFight(c, 12);
                    break;
                case 2:
                    Weaken(c, 1, c.Random(8) + 8);
                    NextTrap(c, menu, 7);
                    break;
                case 3:
                    Weaken(c, 1, c.Random(5) + 6);
                    Weaken(c, 0, c.Random(20) + 1);
                    NextTrap(c, menu, 8);
                    break;
                case 4:
                    OneDies(c, 2);
                    c.PassHours(0);
                    OutAndFight(c, 13);
                    break;
            }
        }
    }

    private void Pray(CardContext c, CardMenu menu)
    {
        // The saint is taken from the slot the player picked, and the person from the menu choice.
        var result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 leaves everything unchanged; 0 means the prayer failed and shows text 18
        // while the trap stays.
        if (result == -1) return;
        if (result == 0)
        {
            Card.ShowPicture(c, TrapPicture);
            c.Screen.Text(18);
            Card.ShowPicture(c, PitPicture);
        }
        else
        {
            switch (menu.Block)
            {
                case 0: OutAndFight(c, 14); break;
                case 1: OutAndFight(c, 15); break;
                case 2: OutAndFight(c, 16); break;
                // Trap 3 is the only one where a successful prayer does not lead to a fight.
                case 3:
                    Card.ShowPicture(c, TrapPicture);
                    c.Screen.Text(17);
                    Card.ShowPicture(c, PitPicture);
                    c.Next = Number;
                    break;
                case 4: OutAndFight(c, 22); break;
            }
        }
    }

    /// <summary>
    /// Returns a provider that records the selected member in Chosen[0] every time the hint is
    /// asked for, and reports the potion as certain.
    /// </summary>
    private static Func<OptionHint> PotionHint(CardContext c) =>
        () => { c.Variables.Chosen[0] = c.MenuMember; return new OptionHint(-1, "Of course the potion will work!", c.MenuMember); };

    private static void UseAPotion(CardContext c, CardMenu menu)
    {
        // Uses c.MenuSlot to index CardItems, while Pray uses c.MenuEntrySlot for saints.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        Card.ShowPicture(c, TrapPicture);
        // A potion is only offered in trap 1 (item 116) and trap 3 (item 99), so any trap other
        // than 1 gets the lime text.
        c.Screen.Text(menu.Block == 1 ? TextPotionEffective : TextPotionWithLime);
        ToTheFight(c);
    }

    /// <summary>
    /// The member with the best skill 14 is both stored in Chosen[0] and shown as the one who acts.
    /// </summary>
    private static OptionHint BlockChance(CardContext c)
    {
        var chance = c.PartyMaxSkill(14);
        c.Variables.Chosen[0] = c.BestMember;
        return new OptionHint(chance, "", c.BestMember);
    }

    /// <summary>
    /// Traps 1 to 3 hide this option in SetUpTheTrap, so the failure branch only handles traps 0
    /// and 4.
    /// </summary>
    private static void BlockTheTrap(CardContext c, CardMenu menu, int chance)
    {
        Card.ShowPicture(c, TrapPicture);
        if (c.Succeeds(chance))
        {
            if (menu.Block == 0)
            {
                c.Screen.Text(21);
                Card.ShowPicture(c, PitPicture);
                ToTheFight(c);
            }
            else
            {
                c.Screen.Text(22);
                Card.ShowPicture(c, RunPicture);
                c.Screen.Text(TextSlowRunning);
                ToTheFight(c);
            }
        }
        else
        {
            switch (menu.Block)
            {
                case 0:
                    OneDies(c, 2);
                    c.PassHours(0);
                    c.Screen.Text(11);
                    Card.ShowPicture(c, RunPicture);
                    c.Screen.Text(24);
                    ToTheFight(c);
                    break;
                case 4:
                    OneDies(c, 2);
                    c.PassHours(0);
                    c.Screen.Text(13);
                    Card.ShowPicture(c, RunPicture);
                    c.Screen.Text(TextSlowRunning);
                    ToTheFight(c);
                    break;
            }
        }
    }

    /// <summary>
    /// The sum is divided by 3 and kept within 15 to 99. Example: 45 + 30 = 75, giving 25.
    /// </summary>
    private static OptionHint BargainChance(CardContext c) =>
        new(Math.Clamp((c.Attribute(-1, 5) + c.Skill(-1, 10)) / 3, 15, 99), "", c.Leader);

    /// <summary>
    /// A successful bargain always leads to a fight. A failure deals the same losses as a failed
    /// climb, but shows its own texts.
    /// </summary>
    private static void Bargain(CardContext c, CardMenu menu, int chance)
    {
        if (c.Succeeds(chance))
        {
            c.Screen.Text(23, TextFrame.BlankPage);
            ToTheFight(c);
        }
        else
        {
            switch (menu.Block)
            {
                case 0:
                    OneDies(c, 2);
                    c.PassHours(0);
                    c.Screen.Text(11);
                    Card.ShowPicture(c, RunPicture);
                    c.Screen.Text(24);
                    ToTheFight(c);
                    break;
                case 1:
                    OneDies(c, 1);
                    Weaken(c, 1, c.Random(10) + 1);
                    c.PassHours(0);
                    c.Screen.Text(12);
                    Card.ShowPicture(c, RunPicture);
                    c.Screen.Text(24);
                    ToTheFight(c);
                    break;
                case 2:
                    Weaken(c, 1, c.Random(8) + 8);
                    c.Screen.Text(7);
                    Card.ShowPicture(c, PitPicture);
                    c.Screen.Text(10);
                    // The block is advanced by hand here, with a different order of pictures from
                    // NextTrap.
                    menu.Block++;
                    SetUpTheTrap(c, menu);
                    Card.ShowPicture(c, PitPicture);
                    break;
                case 3:
                    Weaken(c, 1, c.Random(10) + 1);
                    Weaken(c, 0, c.Random(20) + 1);
                    c.Screen.Text(8);
                    Card.ShowPicture(c, PitPicture);
                    c.Screen.Text(10);
                    menu.Block++;
                    SetUpTheTrap(c, menu);
                    Card.ShowPicture(c, PitPicture);
                    break;
                case 4:
                    OneDies(c, 2);
                    c.PassHours(0);
                    c.Screen.Text(13);
                    Card.ShowPicture(c, RunPicture);
                    c.Screen.Text(24);
                    ToTheFight(c);
                    break;
            }
        }
    }

    private const int PitPicture = 210;
    private const int TrapPicture = 211;
    private const int RunPicture = 205;
    private const int Water = 0;
    private const int Heat = 1;
    private const int Adders = 2;
    private const int Quicklime = 3;
    private const int Walls = 4;

    private const int TextSlowRunning = 24;
    private const int TextTheyAreGloating = 10;
    private const int TextPotionEffective = 19;
    private const int TextPotionWithLime = 20;
}

/// <summary>
/// Touching the gold face costs the leader a point of attribute 5; touching the silver face opens
/// the way into the mine; turning away starts a fight the same way as the pit.
/// </summary>
public sealed class DwarfDoorOfThreeFaces : Card
{
    public override int Number => 198;

    public override int Run(CardContext c)
    {
        Show(c, ClosedDoorPicture);
        c.Next = Number;
        // The item and saint lists are prepared before the menu is built.
        c.SetCardItems();
        c.SetCardSaints();
        var menu = Menu(c);
        menu.Enable(0, 1, 2);
        return menu.Run(
            new MenuLine(_ => TouchTheGoldFace(c), () => new OptionHint(-1, "You can always encounter the unknown", c.Leader)),
            new MenuLine(_ => TouchTheSilverFace(c), () => new OptionHint(-1, "You can always encounter the unknown", c.Leader)),
            new MenuLine(_ => TurnAndLeave(c), OptionHint.Saying("Success is assured.", -2)));
    }

    private void TouchTheGoldFace(CardContext c)
    {
        c.Variables.Chosen[0] = c.Leader;
        Card.ShowPicture(c, ClosedDoorPicture);
        c.Screen.Text(2);
        Card.ShowPicture(c, ClosedDoorPicture);
        // Both the current value and the maximum drop, so the loss stays after recovery, and the
        // card stays open for another choice.
        c.AddAttribute(c.Leader, 5, -1);
        c.AddAttributeMaximum(c.Leader, 5, -1);
        c.Next = Number;
    }

    private void TouchTheSilverFace(CardContext c)
    {
        Card.ShowPicture(c, OpenDoorPicture);
        c.Screen.Text(1);
        // c.MineSort() picks the next card: 1 goes to 231, 2 to 234, and any other value to 227.
        c.Next = c.MineSort() switch { 1 => 231, 2 => 234, _ => 227 };
    }

    private static void TurnAndLeave(CardContext c)
    {
        // Leaving sets Battle.Mode to 1 and Next to -2, as the pit's ToTheFight does.
        c.Memory.Battle.Mode = 1;
        c.Next = -2;
    }

    private const int ClosedDoorPicture = 215;
    private const int OpenDoorPicture = 216;
}
