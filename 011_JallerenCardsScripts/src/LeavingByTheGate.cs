/*
 * Runs the scene at a town gate: Run offers seven ways out, each menu line pairing an action with
 * a hint that shows its odds, and each action sets c.Next to choose the card that follows. Run
 * first sets c.Next to this card, so an action that leaves it alone, or sets CardNumber, brings
 * the party back to this menu. The reputation read into c.StandingSeen at the start feeds the
 * saint outcome and the penalties after a fight. Failed escapes and fights leave timed events here
 * (unrest, a stormed gate, a ban) that lower later odds or change the guards met.
 */
using System;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 58 — LeavingByTheGate.</summary>
public sealed class LeavingByTheGate : Card
{
    public const int CardNumber = 58;
    private const int Picture = 266;
    private const int ApproachPicture = 4;
    private const int ChasePicture = 46;
    private const int BoomPicture = 20;
    private const int ExplosionPicture = 189;
    private const int FumesPicture = 333;
    private const int EludePicture = 59;
    private const int BanditsPicture = 177;
    private const int StairsPicture = 13;
    private const int DoubtPicture = 16;
    private const int OverlandMap = 12;
    private const int Dungeon = 13;
    private const int Outside = 1;
    private const int TheWall = 59;
    private const int Banned = 17;
    private const int GateStormed = 18;
    private const int Unrest = 19;
    private const int PotionPanic = 14;
    private const int Agility = 2;
    private const int Streetwise = 16;
    /// <summary>
    /// Battle outcomes returned by RunBattle; SettleStanding treats the values below Lost as the
    /// party having won or got away.
    /// </summary>
    private const int HighWins = 0;
    private const int Escaped = 1;
    private const int Lost = 2;
    private const int Cowed = 3;
    private const int Surrendered = 4;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        // Cached before the menu because SettleStanding starts from it and CallUponASaint compares
        // it with -10, both after the choice is made.
        c.StandingSeen = c.Reputation(c.Here);
        // Item order is the potion slot order: ThrowAPotion indexes CardItems by MenuSlot, and its
        // switch handles slots 0, 1 and 2.
        c.SetCardItems(new[] { 95, 101, 97 });
        // The same three saint ids reappear in CallUponASaint's NameToSlot calls.
        c.SetCardSaints(new[] { 21, 89, 97 });

        var menu = Menu(c, 0);
        menu.Enable(0, 1, 2, 3, 4, 5, 6);
        // Rows 2 and 3 take their state from whether any card item or saint is usable, overriding
        // the enable above.
        menu[2] = c.ItemsUsable();
        menu[3] = c.SaintsUsable();
        c.Next = Number;

        // Lines map to rows 0 to 6 in order; row 5 moves to card 59, the number of
        // LeavingByTheWall, and row 6 returns to the card the party came from.
        return menu.Run(
            new MenuLine(() => WalkOut(c), OptionHint.Saying("You can always encounter the unknown", -2)),
            new MenuLine(chance => SneakOut(c, chance), () => SneakChance(c)),
            new MenuLine(chance => ThrowAPotion(c, chance),
                OptionHint.Saying("Select a person and a potion.", -2),
                () => PotionChance(c, c.MenuSlot)),
            new MenuLine(_ => CallUponASaint(c),
                OptionHint.Saying("Select a person and a saint.", -2),
                () => SaintChance(c)),
            new MenuLine(() => FightTheGuards(c), OptionHint.Saying("Enter Combat", -2)),
            new MenuLine(() => c.Next = TheWall, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => c.Next = c.State.PreviousCard, OptionHint.Saying("Success is assured.", -2))
        );
    }

    // ----- open the gate ---------------------------------------------------

    /// <summary>Walks out the gate unless the town is hostile to the party, or unrest is going on here and a
    /// 40-in-100 roll comes up; otherwise the chase is joined and the scuffle at the gate begins.</summary>
    private static void WalkOut(CardContext c)
    {
        // Because of short-circuiting, the roll is only made when unrest is on here; a hostile
        // town always forces the brawl.
        if (c.Hostile() || (c.EventAtHere(Unrest) && c.Random(100) < 40))
        {
            Card.ShowPicture(c, ChasePicture);
            c.Screen.Text(1, TextFrame.OnPicture);
            // The brawl sets c.Next itself through AfterTheFight, hence the early return.
            BrawlAtTheGate(c);
            return;
        }

        c.PassHours(1);
        c.Next = OverlandMap;
    }

    // ----- sneak out again (Stealth) ----------------------------------------

    private static OptionHint SneakChance(CardContext c)
    {
        // Sums agility plus streetwise over Able members only.
        int chance = 0;
        for (int member = 0; member < c.PartySize; member++)
        {
            if (c.Status(member) == CharacterStatus.Able)
                chance += c.Attribute(member, Agility) + c.Skill(member, Streetwise);
        }

        // Divides by the whole party, so members who are not Able pull the average down: three
        // members, two of them Able with 50 and 40, give 90 / 3 = 30, and unrest drops that to 5.
        chance /= c.PartySize;
        if (c.EventAtHere(Unrest)) chance -= 25;

        return OptionHint.ChanceOf(System.Math.Clamp(chance, 0, 100), -2);
    }

    private static void SneakOut(CardContext c, int chance)
    {
        // Fails when the roll exceeds the hinted chance; the skill is practised either way, with 0
        // as the third argument on failure and 1 on success.
        if (c.Random(100) > chance)
        {
            c.PracticeSkill(-2, Streetwise, 0, 5, 0);
            if (c.Hostile())
            {
                // In a hostile town a failed sneak just ends outside, with no chase, hour or
                // reputation loss.
                c.Next = Outside;
            }
            else
            {
                // Otherwise c.Next stays on this card, so the party is back at the gate menu an
                // hour later with lowered reputation.
                c.PassHours(1);
                Card.ShowPicture(c, ChasePicture);
                c.Screen.Text(1, TextFrame.OnPicture);
                Card.ShowPicture(c, Picture);
                c.AdjustReputation(c.Here, -1, -4);
            }
            return;
        }

        Card.ShowPicture(c, ApproachPicture);
        c.Screen.Text(2, TextFrame.OnPicture);
        c.PracticeSkill(-2, Streetwise, 1, 5, 0);
        c.PassHours(1);
        c.Next = OverlandMap;
    }

    // ----- throw a potion under us (Agility) --------------------------------

    private static OptionHint PotionChance(CardContext c, int slot)
    {
        int chance = c.PartyAverageEffectiveAgility();

        // Slot 0 doubles agility before adding 55, so an average of 20 gives 95, slot 1 gives 70
        // and slot 2 gives 60; any other slot gets a text hint instead of odds.
        switch (slot)
        {
            case 0: chance = (chance << 1) + 55; break;
            case 1: chance = chance + 50; break;
            case 2: chance = chance + 40; break;
            default: return OptionHint.Say("screwed up.", -2);
        }

        // Each event cuts the chance to two thirds with integer division: 95 becomes 190 / 3 = 63,
        // and with both events 126 / 3 = 42.
        if (c.EventAtHere(PotionPanic)) chance = (chance << 1) / 3;
        if (c.EventAtHere(GateStormed)) chance = (chance << 1) / 3;

        // The clamped chance is shown against the member who throws.
        return OptionHint.ChanceOf(System.Math.Clamp(chance, 0, 100), c.MenuMember);
    }

    private static void ThrowAPotion(CardContext c, int chance)
    {
        // The potion is used up before the roll, so it is lost on failure too.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);

        if (c.Random(100) > chance)
        {
            Card.ShowPicture(c, ExplosionPicture);
            c.Screen.Text(6, TextFrame.OnPicture);
            Card.ShowPicture(c, Picture);
            // A botched throw starts or renews unrest here, which lowers sneak odds and can turn
            // WalkOut into a brawl; the party stays on this card with no hour passed.
            c.Events.Renew(-2, c.Here, 0, Unrest, 1, 99, 0, 24, 0, 0);
            c.PassHours(0);
            c.Next = CardNumber;
            return;
        }

        Card.ShowPicture(c, BoomPicture);

        switch (c.MenuSlot)
        {
            case 0:             // Smoke Potion
                Card.ShowPicture(c, FumesPicture);
                c.Screen.Text(3, TextFrame.OnPicture);
                Card.ShowPicture(c, Picture);
                c.AdjustReputation(c.Here, -1, -4);
                break;
            case 1:             // Flask of Fire
                Card.ShowPicture(c, ExplosionPicture);
                c.Screen.Text(4, TextFrame.OnPicture);
                Card.ShowPicture(c, Picture);
                c.AdjustReputation(c.Here, 0, -3);
                break;
            case 2:             // Stink Potion
                Card.ShowPicture(c, FumesPicture);
                c.Screen.Text(5, TextFrame.OnPicture);
                Card.ShowPicture(c, Picture);
                c.AdjustReputation(c.Here, 0, -2);
                break;
        }

        c.PassHours(1);
        c.Next = OverlandMap;
    }

    // ----- call upon a saint (Piety) ---------------------------------------

    private static OptionHint SaintChance(CardContext c)
    {
        // Records the picking member before the text is built; CallUponASaint reads member and
        // saint from the menu again.
        c.Variables.Chosen[0] = c.MenuMember;
        int saint = c.CardSaints[c.MenuEntrySlot];
        int low = c.SaintChanceLow(c.MenuMember, saint);
        return OptionHint.Say(c.ChanceText(low, c.SaintChanceHigh(c.MenuMember, saint)), -2);
    }

    private static void CallUponASaint(CardContext c)
    {
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 returns with nothing changed, so c.Next still points at this card.
        if (result == -1) return;

        // Passes NameToSlot the saint id matching the slot's entry in SetCardSaints.
        switch (c.MenuSlot)
        {
            case 0: c.NameToSlot(1, 21, 0); break;
            case 1: c.NameToSlot(1, 89, 0); break;
            default: c.NameToSlot(1, 97, 0); break;
        }

        if (result != 0)
        {
            Card.ShowPicture(c, ApproachPicture);
            c.Screen.Text(7, TextFrame.OnPicture);
            c.PassHours(1);
            // A party already seen at -10 or lower loses more standing from the miracle; any other
            // party gains.
            if (c.StandingSeen <= -10)
                c.AdjustReputation(c.Here, -2, -8);
            else
                c.AdjustReputation(c.Here, 2, 8);
            c.Next = OverlandMap;
        }
        else
        {
            Card.ShowPicture(c, DoubtPicture);
            c.Screen.Text(8, TextFrame.OnPicture);
            Card.ShowPicture(c, Picture);
            c.PassHours(1);
            c.Next = CardNumber;
        }
    }

    // ----- fight the guards (Combat) ---------------------------------------

    private static void FightTheGuards(CardContext c)
    {
        // A deliberate fight never extends the stormed-gate event; only the forced brawl does.
        int opponent = RandomGuards(c);
        int standing = SettleStanding(c, opponent);
        AfterTheFight(c, opponent, standing, false);
    }

    /// <summary>A random scuffle, or a brawl with still another angry band when the gate has been stormed.</summary>
    private static void BrawlAtTheGate(CardContext c)
    {
        // When the gate has already been stormed the guards come as a fixed band instead of
        // RandomGuards' scaled roll.
        int opponent = c.EventAtHere(GateStormed)
            ? c.RunBattle(43, c.Here + 112, new[] { 3, 5, 7, 0, 5, 1, -1, 0, 0 })
            : RandomGuards(c);

        int standing = SettleStanding(c, opponent);
        AfterTheFight(c, opponent, standing, true);
    }

    private static int RandomGuards(CardContext c)
    {
        // The band scales with party lore: a lore level of 8 gives 8 / 4 + 1 = 3 as the second
        // entry and copper + 5 as the third, with power + 1 as the fifth.
        int power = c.Random(3);
        int copper = c.Random(4);
        return c.RunBattle(43, c.Here + 112, new[] { 3, c.PartyLoreLevel() / 4 + 1, copper + c.PartyLoreLevel() / 4 + 3,
            0, power + 1, 1, -1, 0, 0 });
    }

    /// <summary>Reputation at this city drops, a storming of the gate is recorded when the party won or got
    /// away, and unrest follows.</summary>
    private static int SettleStanding(CardContext c, int result)
    {
        // Standing above -40 drops by 40, so 10 becomes -30; at -40 or lower it stays as it is,
        // -50 remaining -50, and ImproveRoll is called with it.
        int standing = c.StandingSeen;

        if (standing > -40)
            standing -= 40;
        else
            c.ImproveRoll(standing, -3, -9);
        c.SetReputation(c.Here, standing);

        // Only HighWins and Escaped record the stormed gate, while unrest is renewed whatever the
        // result.
        if (result < Lost)
            c.Events.Renew(-2, c.Here, 30, GateStormed, 1, 100, 0, 36, 0, 0);
        c.Events.Renew(-2, c.Here, 0, Unrest, 1, 99, 0, 24, 0, 0);
        return standing;
    }

    private static void AfterTheFight(CardContext c, int result, int standing, bool extendGateStormed)
    {
        switch (result)
        {
            case HighWins:
            case Escaped:
                // The extension by 120 is made only for the forced brawl.
                if (extendGateStormed) c.ExtendEventHere(GateStormed, 120);
                Card.ShowPicture(c, TheWall);
                c.Screen.Text(9, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = OverlandMap;
                break;

            case Lost:
                // A lost fight keeps the party at this card after an hour.
                c.ReportAway();
                Card.ShowPicture(c, TheWall);
                c.Screen.Text(10, TextFrame.OnPicture);
                Card.ShowPicture(c, Picture);
                c.PassHours(1);
                c.Next = CardNumber;
                break;

            case Cowed:
                Card.ShowPicture(c, BanditsPicture);
                c.Screen.Text(11, TextFrame.OnPicture);
                Card.ShowPicture(c, Picture);
                // No hours pass when the party is cowed, and it returns to this card.
                c.PassHours(0);
                c.Next = CardNumber;
                break;

            case Surrendered:
                Card.ShowPicture(c, StairsPicture);
                c.Screen.Text(OverlandMap, TextFrame.OnPicture);
                Card.ShowPicture(c, Picture);
                c.PassHours(3);
                // Surrender costs three hours and leads to the dungeon card.
                c.Next = Dungeon;
                break;
        }

        // The ban follows every result, including values not listed above; its length doubles from
        // 120 to 240 once standing is -75 or lower, so -80 from SettleStanding gives 240.
        c.EventHere(Banned, standing <= -75 ? 240 : 120);
    }
}
