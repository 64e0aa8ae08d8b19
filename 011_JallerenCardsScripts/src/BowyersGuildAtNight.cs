/*
 * Runs the night version of the guild card, using picture 273 and a menu of four active options
 * plus leaving for the streets. It reads the same politics quest facts as the day card and records
 * attempts with the same fact kind and the guild code 8, so what is tried at night changes which
 * day options appear and the reverse. Actions can send the party to the day card (85) or back
 * here, to the streets, or to other cards; watching the guildhouse can award the evidence items
 * that the day card's accusation looks for.
 */
namespace Jalleren.Cards.Scripts;

using System;
using Jalleren.Core.Characters;
using Jalleren.Core.Events;
using Jalleren.Core.Time;

/// <summary>
/// The BOWYER'S GUILD by night.
/// </summary>
public sealed class BowyersGuildAtNight : Card
{
    private const int Guild = 8;
    private const int PoliticsQuest = 2;
    private const int FactKind = 28;
    private const int Picture = 273;
    private const int CityStreets = 23;
    private const int GuildByDay = 85;
    private const int ThisCard = 86;

    public override int Number => ThisCard;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        // Options 4 to 8 stay disabled; their lines below do nothing.
        menu.Enable(0, 1, 2, 3, 9);
        // Once fact 3 has been marked, both knocking options drop from Enabled to Shown.
        if ((Fact(c, 3) & 8) != 0) menu[0] = menu[1] = OptionState.Shown;
        if ((Fact(c, 5) & 8) != 0) menu[3] = OptionState.Shown;
        if (!c.Events.QuestAt(PoliticsQuest, c.Here))
        {
            menu[1] = menu[2] = menu[3] = OptionState.Hidden;
        }
        else if (c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == Guild
                 && c.Events.FactValue(PoliticsQuest, 0, c.Here) != 1)
        {
            menu[2] = menu[3] = OptionState.Hidden;
        }

        // Captured by the hint lambdas and lowered by `KnockToBuy` through `ref`, so each knock
        // shows a smaller chance.
        int standing = c.HereQuery(0);
        int choice = menu.Run(
            new MenuLine(chance => KnockToBuy(c, ref standing, chance), () => KnockChance(c, standing), null),
            new MenuLine(chance => KnockForTheMaster(c, chance), () => MasterChance(c, standing), null),
            new MenuLine(_ => WatchTheGuildhouse(c), OptionHint.Saying("You can always encounter the unknown", -2), null),
            new MenuLine(chance => BreakIn(c, menu, chance), () => BreakInChance(c), null),
            new MenuLine(_ => { }, OptionHint.Saying("Success is assured.", -2), null),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.", -2), null),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.", -2), null),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.", -2), null),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.", -2), null),
            new MenuLine(_ => c.Next = CityStreets, OptionHint.Saying("Success is assured.", -2), null));
        return choice;
    }

    private static int Fact(CardContext c, int type) => (sbyte)c.Events.FactValue(PoliticsQuest, type, c.Here);

    private static int Persuasion(CardContext c, int standing)
        => Math.Clamp(c.Attribute(c.Leader, 5) + c.Skill(c.Leader, (int)Core.Characters.Skill.SpeakCommon) / 2 + standing, 0, 90);

    private static OptionHint KnockChance(CardContext c, int standing) => new(Persuasion(c, standing), "", c.Leader);

    private static void KnockToBuy(CardContext c, ref int standing, int chance)
    {
        if (c.Succeeds(chance))
        {
            c.Screen.Text(1, TextFrame.OnPicture);
            c.OpenShop(5, null, low: 255, high: 1024);
            ShowPicture(c, Picture);
            c.PassHours(1);
            // Decided after the hour passes, so dawn returns the party to the day card.
            c.Next = c.IsDaylight ? GuildByDay : ThisCard;
        }
        else
        {
            c.PassHours(1);
            c.Screen.Text(2, TextFrame.BlankPage);
        }

        // Fact 3 is marked and standing drops by one whether or not the door opened.
        c.Events.Update(-2, c.Here, FactKind, 3, Guild, 2, EventUpdate.Or);
        standing -= 1;
        c.LocationSet(c.Here, 0, standing);
    }

    private static OptionHint MasterChance(CardContext c, int standing)
    {
        if (c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == Guild
            && c.Events.FactValue(PoliticsQuest, 0, c.Here) != 1) return OptionHint.Say("Success is assured.", -2);
        int chance = Persuasion(c, standing);
        // Once fact 3 has been marked, the hint shows 0.
        return new OptionHint((Fact(c, 3) & 8) == 0 ? chance : 0, "", c.Leader);
    }

    private static void KnockForTheMaster(CardContext c, int chance)
    {
        int fact = c.Events.FactValue(PoliticsQuest, 0, c.Here);
        // Fact value -1 leaves without marking fact 3; value 0 marks it first, then goes to card
        // 116.
        if (fact == -1) { c.SavedCard = CityStreets; c.GuildCode = 0; c.Next = 121; return; }
        if (fact == 0) { c.Events.Update(-2, c.Here, FactKind, 3, Guild, 2, EventUpdate.Or); c.GuildCode = 0; c.SavedCard = CityStreets; c.Next = 116; return; }

        c.Events.Update(-2, c.Here, FactKind, 3, Guild, 2, EventUpdate.Or);
        // Applied before the roll, so the reputation change happens on every ordinary attempt.
        c.AdjustReputation(c.Here, -1, -3);
        if (c.Succeeds(chance))
        {
            c.Screen.Text(1, TextFrame.OnPicture);
            c.PassHours(1);
            c.Next = 106;
        }
        else
        {
            c.PassHours(1);
            c.Screen.Text(2, TextFrame.BlankPage);
        }
    }

    private static void WatchTheGuildhouse(CardContext c)
    {
        // Success depends on the sum of the party's average skill 16 and average Stealth.
        if (c.Random(100) <= c.PartyAverageSkill(16) + c.PartyAverageSkill((int)Core.Characters.Skill.Stealth))
        {
            int secret = (c.LocationQuery(c.Here, 33) + 8) % 7;
            // Each secret has its own odds on a `Random(1000)` draw: odd for 0, divisible by 5 for
            // 1, 4 and 5, by 10 for 2, by 4 for 3; secret 6 or a failed draw falls through to text
            // 3.
            if (secret == 0 && c.Random(1000) % 2 != 0) { Witnessed(c, 4, 120, 8); return; }
            if (secret == 1 && c.Random(1000) % 5 == 0) { Witnessed(c, 8, 121, 9); return; }
            if (secret == 2 && c.Random(1000) % 10 == 0) { c.AdjustReputation(c.Here, 1, secret); c.Events.Update(-2, c.Here, FactKind, 9, Guild, secret, EventUpdate.Add); c.Screen.Text(10, TextFrame.OnPicture); c.Screen.Text(11, TextFrame.BlankPage); c.Next = 20; return; }
            if (secret == 3 && c.Random(1000) % 4 == 0) { c.AdjustReputation(c.Here, 4, 4); c.AddItem(-1, 124); NoteWitnessed(c); c.Screen.Text(10, TextFrame.OnPicture); c.Screen.Text(12, TextFrame.BlankPage); c.Next = 20; return; }
            if (secret == 4 && c.Random(1000) % 5 == 0) { c.AdjustReputation(c.Here, 8, 8); NoteWitnessed(c); c.Screen.Text(13, TextFrame.OnPicture); c.Next = c.PreviousCard; return; }
            if (secret == 5 && c.Random(1000) % 5 == 0) { Witnessed(c, 4, 127, 14); return; }
            c.Screen.Text(3, TextFrame.BlankPage);
            c.Next = c.PreviousCard;
        }
        else
        {
            int hours = c.Random(4) + 1;
            // One to four hours, at most those left until 5, then clamped to 2–12; a draw of 3
            // gives 4 hours, but with one hour until 5 the clamp raises it to 2.
            hours = Math.Clamp(Math.Min(hours, TimeOfDay.HoursUntil((int)c.State.Date.Hour, 5)), 2, 12);
            c.Variables.Numbers[0] = hours;
            c.PassHours(hours);
            c.Screen.Text(7, TextFrame.BlankPage);
            // Chosen after the wait, so the card reflects the new hour.
            c.Next = c.IsDaylight ? 9 : 10;
        }
    }

    /// <summary>
    /// Uses the same amount for both reputation arguments and gives the item to holder -1 before
    /// sending the party to card 20.
    /// </summary>
    private static void Witnessed(CardContext c, int reputation, int evidence, int text)
    {
        c.AdjustReputation(c.Here, reputation, reputation);
        c.AddItem(-1, evidence);
        NoteWitnessed(c);
        c.Screen.Text(text, TextFrame.OnPicture);
        c.Next = 20;
    }

    /// <summary>
    /// Adds rather than ORs the guild code to fact 9, which the day card tests with `&amp; 8` to
    /// enable the accusation.
    /// </summary>
    private static void NoteWitnessed(CardContext c) => c.Events.Update(-2, c.Here, FactKind, 9, Guild, 2, EventUpdate.Add);

    private static OptionHint BreakInChance(CardContext c)
    {
        int force = c.PartyAverageSkill((int)Core.Characters.Skill.Stealth);
        int locks = c.PartyMaxSkill((int)Core.Characters.Skill.Artifice);
        // Without item 64 the best Artifice counts a quarter: average Stealth 40 and Artifice 60
        // give min(40, 15) = 15.
        if (c.CountItems(-2, 64) == 0) locks /= 4;
        return new OptionHint(Math.Min(force, locks), "", -2);
    }

    private static void BreakIn(CardContext c, CardMenu menu, int chance)
    {
        int roll = c.Random(100);
        // Recorded and shown before the roll, so a failed attempt still counts.
        c.Events.Update(-2, c.Here, FactKind, 5, Guild, 2, EventUpdate.Or);
        menu[3] = OptionState.Shown;

        if (roll <= chance)
        {
            c.PracticeSkill(-2, (int)Core.Characters.Skill.Stealth, 7, 10, 0);
            c.PassHours(1);
            c.SavedCard = c.IsDaylight ? GuildByDay : ThisCard;
            c.Screen.Text(6, TextFrame.BlankPage);
            // Mirrors the day card's hall entry: card 95 with `GuildCode` set when the streets
            // fact is the guild's, otherwise card 108 with `GuildCode` unchanged.
            if (c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == Guild)
            {
                c.SavedCard = CityStreets;
                c.GuildCode = Guild;
                c.Next = 95;
            }
            else
            {
                c.SavedCard = CityStreets;
                c.Next = 108;
            }
        }
        else
        {
            int average = c.PartyAverageSkill((int)Core.Characters.Skill.Stealth);
            int best = c.PartyMaxSkill((int)Core.Characters.Skill.Artifice);
            // The failure text and the skill practised follow whichever is weaker: the best
            // Artifice when it is below average Stealth, otherwise Stealth.
            if (best < average)
            {
                c.Variables.Chosen[0] = c.BestMember;
                c.PracticeSkill(c.BestMember, (int)Core.Characters.Skill.Artifice, 0, 10, 0);
                c.Screen.Text(5, TextFrame.OnPicture);
            }
            else
            {
                c.PartyMinSkill((int)Core.Characters.Skill.Stealth);
                c.Variables.Chosen[0] = c.BestMember;
                c.PracticeSkill(c.BestMember, (int)Core.Characters.Skill.Stealth, 0, 10, 0);
                c.Screen.Text(4, TextFrame.BlankPage);
            }

            c.PassHours(2);
            c.Next = 20;
        }
    }
}
