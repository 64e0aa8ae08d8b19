/*
 * Runs an audience with a guild master at the current place, offering training, political
 * argument, a paid contribution and pressure with evidence. Guilds are tested in facts as bit
 * masks: GuildCode is matched with & against facts 9 and 13. ArgueThePolitics writes the guild
 * into fact 13 so later visits show that option as spent. Run puts the contribution into Money[0]
 * for BuyTheirSupport to subtract, and Support[0] is read again from SideOf after each SetSide
 * call. Facts come from quest 2 at the current place through Fact.
 */
using Jalleren.Core.Economy;
using Jalleren.Core.Events;
using Jalleren.Core.Time;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 106 — Guild Mastrs Audience</summary>
public sealed class GuildMastersAudience : Card
{
    public override int Number => 106;

    private const int PoliticsQuest = 2;
    private const int FactKind = 28;

    private static readonly int[] EvidenceForSecret = [120, 121, 120, 124, 126, 127, 128];

    public override int Run(CardContext c)
    {
        Show(c, 356);
        c.Next = Number;

        var guild = c.GuildCode;
        var menu = Menu(c, 0);

        menu.Enable(1, 2, 9);

        // Support[0] holds the guild's side before any option; handlers that call SetSide read it
        // again so it holds the new side.
        c.Support[0] = c.SideOf(guild);

        // Only these five guild codes offer training (option 0); any other code leaves it as Menu
        // set it.
        switch (guild)
        {
            case 2:
            case 4:
            case 8:
            case 16:
            case 32:
                menu[0] = OptionState.Enabled; break;
        }

        // When fact 23 names this guild, option 1 is hidden; otherwise, if fact 13 already has
        // this guild's bit, it is only shown and cannot be picked.
        if (Fact(c, 23) == guild)
            menu[1] = OptionState.Hidden;
        else if ((Fact(c, 13) & guild) != 0)
            menu[1] = OptionState.Shown;

        // If the party's side in fact 0 is opposite to the guild's, options 1 to 3 are hidden;
        // otherwise Named[0] gets the party's side word.
        var side = Fact(c, 0);
        if (side == -1 && c.SideOf(guild) == 1)
            menu[1] = menu[2] = menu[3] = OptionState.Hidden;
        else if (side == 1 && c.SideOf(guild) == 2)
            menu[1] = menu[2] = menu[3] = OptionState.Hidden;
        else if (side == -1)
            c.Variables.Named[0] = "rebel";
        else if (side == 1)
            c.Variables.Named[0] = "conservative";

        // Computed before the menu runs; the contribution option is only shown, not selectable,
        // when the purse cannot cover it.
        c.Variables.Money[0] = Contribution(c);
        if (c.State.Party.Purse < c.Variables.Money[0])
            menu[2] = OptionState.Shown;

        if ((Fact(c, 9) & guild) != 0)
            menu[3] = OptionState.Enabled;

        // Entries follow option order 0 to 9; option 4 does nothing, options 5 to 8 only pass zero
        // hours, and option 9 returns to the card that led here.
        return menu.Run([
            new MenuLine(chance => AskAboutTraining(c, menu, guild, chance), () => TrainingChance(c, guild)),
            new MenuLine(chance => ArgueThePolitics(c, menu, guild, chance),
                () => new OptionHint(Math.Clamp(Math.Max(Insight(c), Bearing(c)), 0, 99), "", c.Leader)),
            new MenuLine(_ => BuyTheirSupport(c, menu, guild),
                () => new OptionHint(-1, "No risk.", c.Leader)),
            new MenuLine(chance => PressTheLeader(c, guild, chance), () => BlackmailChance(c)),
            new MenuLine(_ => { }, () => new OptionHint(-1, "No risk.", c.Leader)),
            new MenuLine(_ => c.PassHours(0), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => c.PassHours(0), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => c.PassHours(0), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => c.PassHours(0), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => c.Next = c.PreviousCard, () => new OptionHint(-1, "Success is assured.", c.Leader)),
        ]);
    }

    private static int Fact(CardContext c, int type) =>
        c.Events.FactValue(PoliticsQuest, type, c.Here);

    private static Money Contribution(CardContext c)
    {
        // With 2400 in the purse, 2400 / 20 + 120 = 240; times a location value of 3 gives 720,
        // divided by 6 gives 120. The ushort cast reads the location value as 0 to 65535.
        long pfennigs = (c.State.Party.Purse.TotalPfennigs / 20 + 120) * (ushort)c.LocationQuery(c.Here, 2) / 6;
        // The total splits at 240 and 12: 120 gives 120 / 240 = 0, 120 % 240 / 12 = 10 and 120 %
        // 12 = 0, so Money.From(0, 10, 0).
        return Money.From((int)(pfennigs / 240), (int)(pfennigs % 240 / 12), (int)(pfennigs % 12));
    }

    /// <summary>
    /// If fact 23 names this guild and the party's side is -1, the raw 100 is capped to 99;
    /// otherwise attribute 5, place value 0 and a twentieth of PartyGet(4) add up, e.g. 30 + 10 +
    /// 400 / 20 = 60.
    /// </summary>
    private static OptionHint TrainingChance(CardContext c, int guild) =>
        new(Math.Clamp(
            Fact(c, 23) == guild && Fact(c, 0) == -1
                ? 100
                : c.Attribute(-1, 5) + (c.HereQuery(0) + c.PartyGet(4) / 20), 0, 99), "", c.Leader);

    private static void AskAboutTraining(CardContext c, CardMenu menu, int guild, int chance)
    {
        // The cast binds before %, so the added offset runs from -5 to +9: a query value of 37
        // gives 37 % 15 = 7, so +2.
        int Teacher(int skillQuery) =>
            c.HereQuery(skillQuery) + (ushort)c.HereQuery(33) % 15 - 5;

        if (c.Succeeds(chance))
        {
            // Guilds 2 and 16 share place query 4 and two hires, 4 uses query 5, 8 uses query 6,
            // and any other code falls to query 8.
            int level;
            switch (guild)
            {
                case 2:
                case 16:
                    level = Teacher(4);
                    Hire(c, level, 0);
                    Hire(c, level, 1);
                    break;
                case 4:
                    level = Teacher(5);
                    Hire(c, level, 0);
                    Hire(c, level, 1);
                    break;
                case 8:
                    level = Teacher(6);
                    Hire(c, level, 128);
                    break;
                default:
                    level = Teacher(8);
                    Hire(c, level, 14);
                    break;
            }

            // The fee is a random roll whose range grows with the teacher level, then clamped to
            // 80..150 in the smallest unit.
            c.Variables.Money[0] = Money.From(0, 0, Math.Clamp(c.Random(level + 100), 80, 150));
            c.Screen.Text(2, TextFrame.BlankPage);
        }
        else
        {
            c.Screen.Text(1, TextFrame.BlankPage);
            c.Next = c.PreviousCard;
        }

        // Set on both outcomes, so training can be asked only once per run.
        menu[0] = OptionState.Shown;
    }

    private static void Hire(CardContext c, int skill, int type) =>
        c.Events.Create(-2, c.Here, skill, 40, type, 50, 0, 168, 0, 0);

    /// <summary>
    /// Insight and Bearing weigh the same inputs differently; option 1's hint uses the larger one,
    /// and ArgueThePolitics compares them after a success.
    /// </summary>
    private static int Insight(CardContext c) =>
        c.Skill(-1, 10) / 10 + (
            c.HereQuery(0) / 2 + (c.PartyGet(4) / 20 + c.Attribute(-1, 5) / 4));

    private static int Bearing(CardContext c) =>
        c.Attribute(-1, 5) + (
            c.HereQuery(0) / 10 + (c.Skill(-1, 10) / 2 + c.PartyGet(4) / 100));

    private void ArgueThePolitics(CardContext c, CardMenu menu, int guild, int chance)
    {
        c.PassHours(1);
        if (c.Succeeds(chance))
        {
            c.Support[0] = c.SideOf(guild);
            // A guild that already had a nonzero side is set to 0; one at 0 takes the party's side
            // from fact 0.
            c.SetSide(guild, c.Support[0] != 0 ? 0 : Fact(c, 0));
            c.Support[0] = c.SideOf(guild);
            // Reputation gain and skill practice come only when Bearing is at least Insight;
            // otherwise text 5 shows and nothing else changes.
            if (Insight(c) <= Bearing(c))
            {
                c.AdjustReputation(c.Here, 1, 1);
                c.Screen.Text(4, TextFrame.OnPicture);
                c.PracticeSkill(c.Leader, 10, 1, 8, -1);
            }
            else
            {
                c.Screen.Text(5, TextFrame.OnPicture);
            }
        }
        else
        {
            c.AdjustReputation(c.Here, -1, -1);
            c.Screen.Text(3, TextFrame.OnPicture);
            c.PracticeSkill(c.Leader, 10, 0, 8, -1);
        }

        menu[1] = OptionState.Shown;
        // Records this guild in fact 13, which Run tests on later visits to keep option 1 shown
        // but not selectable.
        c.Events.Update(-2, c.Here, FactKind, 13, guild, 2, EventUpdate.Set);
        c.Next = Number;
    }

    private void BuyTheirSupport(CardContext c, CardMenu menu, int guild)
    {
        c.PassHours(1);
        c.AdjustReputation(c.Here, 1, 1);
        // Relies on Money[0] holding the value Run set before the menu.
        c.State.Party.Purse = c.State.Party.Purse.Subtract(c.Variables.Money[0]);
        c.Support[0] = c.SideOf(guild);
        c.SetSide(guild, Fact(c, 0));
        c.Support[0] = c.SideOf(guild);
        c.Screen.Text(11, TextFrame.OnPicture);

        menu[2] = OptionState.Shown;
        c.Next = Number;
    }

    private static int Evidence(CardContext c)
    {
        // C# % keeps the sign of the left side, so a negative query gives -6..-1 and the range
        // check returns -1 for no item; a query of 5 gives 7 % 7 = 0 and item 120.
        var day = (c.LocationQuery(c.Here, 33) + 2) % 7;
        return day is < 0 or > 6 ? -1 : EvidenceForSecret[day];
    }

    private static OptionHint BlackmailChance(CardContext c)
    {
        // Example: skill 40, place value -20 and PartyGet(4) of 100 give 10 + 5 + 2 = 17, or 67
        // when the party holds the evidence item; unlike the other hints the cap is 100.
        var chance = c.Skill(-1, 10) / 4 + (Math.Abs(c.HereQuery(0)) / 4 + c.PartyGet(4) / 50);
        var item = Evidence(c);
        if (item != -1 && c.CountItems(-2, item) != 0) chance += 50;
        return new OptionHint(Math.Clamp(chance, 0, 100), "", c.Leader);
    }

    private void PressTheLeader(CardContext c, int guild, int chance)
    {
        // Looked up before the roll so both branches use the same item.
        var evidence = Evidence(c);
        if (c.Succeeds(chance))
        {
            c.AdjustReputation(c.Here, 5, 5);
            c.PassHours(2);
            c.Support[0] = c.SideOf(guild);
            c.SetSide(guild, Fact(c, 0));
            c.Support[0] = c.SideOf(guild);
            c.Screen.Text(7, TextFrame.OnPicture);
            ForgetTheSecret(c);
            if (evidence != -1) c.TakeItem(-2, evidence);
        }
        else
        {
            c.PassHours(1);
            // A failed attempt costs the evidence and the secret only when the party holds the
            // item.
            if (evidence == -1 || c.CountItems(-2, evidence) == 0)
                c.Screen.Text(6, TextFrame.OnPicture);
            else
            {
                c.Screen.Text(8, TextFrame.OnPicture);
                ForgetTheSecret(c);
                c.TakeItem(-2, evidence);
            }
        }

        c.Next = Number;
    }

    /// <summary>
    /// The mask -3 has every bit set except the one of value 2, so combining facts 8 and 9 with it
    /// by And clears just that bit.
    /// </summary>
    private static void ForgetTheSecret(CardContext c)
    {
        c.Events.Update(-2, c.Here, FactKind, 8, -3, 2, EventUpdate.And);
        c.Events.Update(-2, c.Here, FactKind, 9, -3, 2, EventUpdate.And);
    }
}
