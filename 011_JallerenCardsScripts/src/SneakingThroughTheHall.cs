/*
 * Runs card 95, inside the guild: a menu whose enabled options are search, fight, leave for card
 * 98 and slip out. Search and slip-out roll against chances built from Sneaking. A miss goes
 * through Blunder, where a near miss with a rope still returns the party to SavedCard; any other
 * miss leads to Fight, whose result decides reputation loss and the next card. GuildCode, read
 * from the context, chooses which secret text is overheard and is passed into the battle.
 */
using System;
using Jalleren.Cards;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 95 — the hall inside the guild: search on, slip out or fight.</summary>
public sealed class SneakingThroughTheHall : Card
{
    public override int Number => 95;

    private const int PoliticsQuest = 2;
    private const int Rope = 59;

    public override int Run(CardContext c)
    {
        c.Screen.NameTheCard(Name, PictureNames.Of(0));
        c.Next = Number;

        var hall = Menu(c, 13);
        hall.Enable(0, 2, 3, 9);
        // Text 6 is attached as the menu's EachRound callback.
        hall.EachRound = () => c.Screen.Text(6, TextFrame.BlankPage);

        return hall.Run(
            new MenuLine(chance => SearchOn(c, chance), () => SearchChance(c)),
            new MenuLine(_ => { }, OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => Fight(c), OptionHint.Saying("You can always encounter the unknown")),
            new MenuLine(_ => { c.Screen.Text(0, TextFrame.OnPicture); c.PassHours(0); c.Next = 98; }, OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => { }, OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => { }, OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => { }, OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => { }, OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => { }, OptionHint.Saying("Success is assured.")),
            new MenuLine(chance => SlipOut(c, chance), () => SlipOutChance(c)));
    }

    /// <summary>The party's best and average sneaking with its best agility, plus 45 by night, over three.</summary>
    private static int Sneaking(CardContext c)
    {
        int lightPenalty = c.IsDaylight ? 0 : 45;
        int agility = c.PartyMaxEffectiveAgility();
        int sneaking = c.PartyAverageSkill(15);
        // Adds 45 when it is not daylight before dividing. For example, in daylight best 60,
        // agility 30 and average 40 give 130 / 3 = 43; the same party at night gets 175 / 3 = 58.
        return (c.PartyMaxSkill(15) + (agility + sneaking) + lightPenalty) / 3;
    }

    private static OptionHint SearchChance(CardContext c)
        => new(Math.Clamp(Sneaking(c), 1, 99), "", -2);

    private static OptionHint SlipOutChance(CardContext c)
    {
        int chance = Sneaking(c);
        // Below 100 the chance gains half the average agility and half the remaining margin: 43
        // with agility 30 becomes 43 + 15 + 28 = 86, then is clamped to 1..99.
        if (chance < 100) { chance += c.PartyAverageEffectiveAgility() / 2 + (100 - chance) / 2; }
        return new OptionHint(Math.Clamp(chance, 1, 99), "", -2);
    }

    private void SearchOn(CardContext c, int chance)
    {
        int roll = c.Random(100);
        if (roll <= chance)
        {
            c.PassHours(1);
            // The secret is heard only if GuildCode shares a bit with fact 8, which a failed
            // accusation on card 93 clears for bit 128. Either way the party stays on this card.
            if ((c.GuildCode & c.Events.FactValue(PoliticsQuest, 8, c.Here)) != 0)
            {
                OverhearTheSecret(c);
            }
            else { c.Screen.Text(14, TextFrame.OnPicture); }
            c.PracticeSkill(-2, 15, 7, 10);
            c.Next = Number;
        }
        else
        {
            Blunder(c, chance, roll, 0);
        }
    }

    private static void SlipOut(CardContext c, int chance)
    {
        int roll = c.Random(100);
        if (roll <= chance)
        {
            c.PassHours(1);
            c.Screen.Text(17, TextFrame.OnPicture);
            // Success returns to SavedCard. The -1 level passed here is the same one Blunder
            // receives from this path, where searching passes 0.
            c.PracticeSkill(-2, 15, 7, 10, -1);
            c.Next = c.SavedCard;
        }
        else
        {
            Blunder(c, chance, roll, -1);
        }
    }

    /// <summary>A miss by under half the remaining margin, with a rope at hand, gets them out; otherwise, the fight.</summary>
    private static void Blunder(CardContext c, int chance, int roll, int level)
    {
        // Half the remaining margin is added: chance 40 becomes 70, so with a rope a roll of 60
        // escapes but a roll of 75 leads to the fight.
        chance += (100 - chance) / 2;
        if (chance >= roll && c.CountItems(-2, Rope) != 0)
        {
            c.PassHours(1);
            c.Screen.Text(16, TextFrame.OnPicture);
            c.PracticeSkill(-2, 15, 0, 10, level);
            c.Next = c.SavedCard;
        }
        else
        {
            c.Screen.Text(15, TextFrame.OnPicture);
            c.PracticeSkill(-2, 15, 0, 10, level);
            Fight(c);
        }
    }

    private static void OverhearTheSecret(CardContext c)
    {
        // A negative sum shows nothing, since C# % keeps the sign. Values 2 to 6 map to texts 8 to
        // 12, 1 maps to text 7 and 0 to text 5.
        int which = (c.LocationQuery(c.Here, 33) + c.GuildCode) % 7;
        if (which is >= 2 and <= 6)
        {
            c.Screen.Text(8 + which - 2, TextFrame.BlankPage);
            return;
        }
        if (which == 1) { c.Screen.Text(7, TextFrame.BlankPage); } else if (which == 0) c.Screen.Text(5, TextFrame.BlankPage);
    }

    internal static void ReadTheirPlans(CardContext c)
    {
        // Fills Numbers[0] and Texts[1] for the text, then picks by fact 0: -1 shows text 0 on odd
        // days and text 2 on even days, 1 shows text 1 or 3, and any other value shows nothing.
        c.Variables.Numbers[0] = c.Random(24);
        c.Variables.Texts[1] = c.Random(4) switch { 0 => "today", 1 => "tomorrow", 2 => "two days hence", _ => "three days hence" };
        int status = c.Events.FactValue(PoliticsQuest, 0, c.Here);
        if (status == -1) { c.Screen.Text(c.State.Date.Day % 2 != 0 ? 0 : 2, TextFrame.BlankPage); }
        else if (status == 1) { c.Screen.Text(c.State.Date.Day % 2 != 0 ? 1 : 3, TextFrame.BlankPage); }
    }

    private static void Fight(CardContext c)
    {
        // All three counts are derived from PartyLoreLevel. For a non-negative level, opposition
        // cycles through 1 to 3 rather than growing.
        int opposition = c.PartyLoreLevel() % 3 + 1;
        int miscellaneous = c.Random(4) + c.PartyLoreLevel() / 3 + 1;
        int street = c.Random(2) + c.PartyLoreLevel() / 4 + 1;

        int result = c.RunBattle(45, c.GuildCode + c.Here + 1000,
            [12, street, miscellaneous, 22, opposition, 1, -1, 0, 0]);

        // Results 3 and 4 cost 9 plus Random(11) reputation and lead to card 13. Results 1 and 2
        // report the party away, cost 4 plus Random(6), and then leave like result 0, for card 9
        // in daylight or card 10 at night. Any other result leaves Next unchanged.
        switch (result)
        {
            case 3:
            case 4:
                c.Screen.Text(19, TextFrame.OnPicture);
                c.AdjustReputation(c.Here, 0, -(c.Random(11) + 9));
                c.Random(11);
                c.PassHours(3);
                c.Next = 13;
                break;
            case 1:
            case 2:
                c.ReportAway();
                c.AdjustReputation(c.Here, 0, -(c.Random(6) + 4));
                c.Screen.Text(18, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = c.IsDaylight ? 9 : 10;
                break;
            case 0:
                c.Screen.Text(18, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = c.IsDaylight ? 9 : 10;
                break;
        }
    }
}
