/*
 * Runs a confrontation with thugs at a guildhouse, where the party can intimidate them, use a
 * potion, call the watch, attack or walk away. The place's standing (location value 0) is read
 * once into a local that the menu lambdas capture. Each battle path takes it by ref, so
 * LoseStanding and Victory change both the local and the stored value. Battle outcomes also move
 * this guild's fact with TheThugsHaveTheirWay or Victory. Intimidation, potion and victory return
 * to the card saved for day or night, losses go to card 20, and leaving goes to card 98.
 */
using Jalleren.Core.Events;
using Jalleren.Core.Time;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 107.</summary>
public sealed class ThugsAtTheGuildhouse : Card
{
    private const int PoliticsQuest = 2;
    private const int FactKind = 28;
    private const int EndOfTheGameLoop = 98;

    public override int Number => 107;

    public override int Run(CardContext c)
    {
        Show(c, 0);

        c.Next = Number;
        var menu = Menu(c, 0);
        // All ten options start enabled; only option 1 is then narrowed by ItemsUsable.
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);

        // Captured by the lambdas below, so a change made through ref in one option is seen by any
        // later hint built in this run.
        var standing = c.LocationQuery(c.Here, 0);
        c.SetCardItems([95, 101, 98, 102]);
        c.SetCardSaints([0, 89, 97, 128]);
        menu[1] = c.ItemsUsable();

        return menu.Run([
            new MenuLine(chance => Intimidate(c, menu, chance), () => IntimidationChance(c, standing)),
            new MenuLine(chance => FrightenWithAPotion(c, menu, chance),
                () => new OptionHint(-1, "Of course the potion will work!", c.MenuMember),
                () => c.MemberPopupHint("Success is assured.")),
            new MenuLine(_ => CallTheWatch(c, ref standing), () => new OptionHint(-1, "Success is assured.", c.Leader)),
            new MenuLine(chance => SurpriseAttack(c, ref standing, chance),
                () => new OptionHint(Math.Clamp(c.PartyMinSkill(15) + 10, 0, 99), "", -2)),
            new MenuLine(_ => Fight(c, ref standing), OptionHint.Saying("You can always encounter the unknown", -2)),
            new MenuLine(_ => LeaveThemBe(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => LeaveThemBe(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => LeaveThemBe(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => LeaveThemBe(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => LeaveThemBe(c), OptionHint.Saying("Success is assured.", -2)),
        ]);
    }

    private static void LeaveThemBe(CardContext c)
    {
        c.PassHours(0);
        c.Next = EndOfTheGameLoop;
    }

    private static int Fact(CardContext c, int type) => c.Events.FactValue(PoliticsQuest, type, c.Here);

    /// <summary>
    /// Daylight picks the context's SavedCard, night the state's SavedCard2.
    /// </summary>
    private static int BackToTheNight(CardContext c) => c.IsDaylight ? c.SavedCard : c.State.SavedCard2;

    private static OptionHint IntimidationChance(CardContext c, int standing)
    {
        // Example: fame 200, standing -30, best weapon skill 45 and average skill 30 give 10 + 15
        // + 15 + 10 = 50; the absolute value makes a low standing count as much as a high one.
        var chance = c.State.Party.Fame / 20
                     + Math.Abs(standing) / 2
                     + c.BestWeaponSkill(c.Leader) / 3 + c.PartyAverageSkill(15) / 3;
        return new OptionHint(Math.Clamp(chance, 0, 99), "", c.Leader);
    }

    /// <summary>
    /// Writes the current guild code into fact 20 for this place.
    /// </summary>
    private static void TheGuildIsGrateful(CardContext c) =>
        c.Events.Update(-2, c.Here, FactKind, 20, c.GuildCode, 2, EventUpdate.Set);

    private static void Intimidate(CardContext c, CardMenu menu, int chance)
    {
        if (c.Succeeds(chance))
        {
            c.Screen.Text(2, TextFrame.OnPicture);
            c.PassHours(1);
            TheGuildIsGrateful(c);
            c.Next = BackToTheNight(c);
        }
        else
        {
            c.Screen.Text(1, TextFrame.OnPicture);
            // After a failed attempt options 0 to 2 stay visible but cannot be picked, leaving
            // attack, fight and leaving.
            menu[0] = menu[1] = menu[2] = OptionState.Shown;
        }
    }

    private static void FrightenWithAPotion(CardContext c, CardMenu menu, int chance)
    {
        // The potion is removed before the roll, so it is used up even when the thugs are not
        // frightened.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        if (c.Succeeds(chance))
        {
            // Only slot 2 gets text 4; slots 0, 1 and 3 share text 3.
            switch (c.MenuSlot)
            {
                case 0:
                case 1:
                case 3:
                    c.Screen.Text(3, TextFrame.OnPicture);
                    break;
                case 2:
                    c.Screen.Text(4, TextFrame.OnPicture);
                    break;
            }

            c.PassHours(1);
            TheGuildIsGrateful(c);
            c.Next = BackToTheNight(c);
        }
        else
        {
            c.Screen.Text(1, TextFrame.OnPicture);
            menu[0] = menu[1] = menu[2] = OptionState.Shown;
        }
    }

    private static void CallTheWatch(CardContext c, ref int standing)
    {
        // The watch text shows, then the same battle as option 4 runs, and the zero-hour pass
        // comes after the battle has set Next.
        c.Screen.Text(10, TextFrame.OnPicture);
        Fight(c, ref standing);
        c.PassHours(0);
    }

    private static void SurpriseAttack(CardContext c, ref int standing, int chance)
    {
        c.Succeeds(chance);
        Fight(c, ref standing);
    }

    private static void Fight(CardContext c, ref int standing)
    {
        int enemy;
        // The enemy group depends on the card the party came from: 6 or 8, 9 or 10, or any other.
        switch (c.PreviousCard)
        {
            case 6:
            case 8:
                enemy = 19;
                break;
            case 9:
            case 10:
                enemy = 17;
                break;
            default:
                enemy = 86;
                break;
        }

        // Lore level sets the battle sizes: with level 7, crippled is 7 % 3 + 1 = 2, fighters a
        // Random(4) roll plus 7 / 3 + 1 = 3, and others a Random(2) roll plus 7 / 4 + 1 = 2.
        var crippled = c.PartyLoreLevel() % 3 + 1;
        var fighters = c.Random(4) + c.PartyLoreLevel() / 3 + 1;
        var others = c.Random(2) + c.PartyLoreLevel() / 4 + 1;
        // Results 2 to 4 take more standing in turn (a Random(6) roll plus 5, 9 or 14), losses all
        // go to card 20, and results outside 0 to 4 change nothing.
        switch (c.RunBattle(enemy, -1, [12, others, fighters, 22, crippled, 1, -1, 0, 0]))
        {
            case 0:
                Victory(c, ref standing);
                c.PassHours(1);
                c.Next = BackToTheNight(c);
                break;
            case 1:
                c.RejoinAway();
                TheThugsHaveTheirWay(c);
                c.Screen.Text(6, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = 20;
                break;
            case 2:
                c.RejoinAway();
                TheThugsHaveTheirWay(c);
                c.Screen.Text(7, TextFrame.OnPicture);
                LoseStanding(c, ref standing, c.Random(6) + 5);
                c.PassHours(1);
                c.Next = 20;
                break;
            case 3:
                TheThugsHaveTheirWay(c);
                c.Screen.Text(8, TextFrame.OnPicture);
                LoseStanding(c, ref standing, c.Random(6) + 9);
                c.PassHours(2);
                c.Next = 20;
                break;
            case 4:
                TheThugsHaveTheirWay(c);
                c.Screen.Text(9, TextFrame.OnPicture);
                LoseStanding(c, ref standing, c.Random(6) + 14);
                c.PassHours(1);
                c.Next = 20;
                break;
        }
    }

    /// <summary>
    /// Keeps the captured local and location value 0 equal; the value is not clamped here.
    /// </summary>
    private static void LoseStanding(CardContext c, ref int standing, int loss)
    {
        standing -= loss;
        c.LocationSet(c.Here, 0, standing);
    }

    /// <summary>
    /// On side -1 the guild's fact is raised to at least 1; otherwise it is lowered to at most -1.
    /// At the far end (-4 or below, or 4 or above) it stays and the guild is marked grateful
    /// instead. Example: side -1, value -2, roll adds 1, giving -1, then Max makes it 1.
    /// </summary>
    private static void TheThugsHaveTheirWay(CardContext c)
    {
        var value = Fact(c, c.GuildFact);
        if (Fact(c, 0) == -1)
        {
            if (value <= -4) TheGuildIsGrateful(c);
            else { value += c.Random(2) + 1; value = Math.Max(1, value); }
        }
        else if (value < 4)
        {
            value -= c.Random(2) + 1;
            value = Math.Min(-1, value);
        }
        else TheGuildIsGrateful(c);

        // The written value is always within -4 to 4 whichever branch ran.
        c.Events.Update(-2, c.Here, FactKind, c.GuildFact, Math.Clamp(value, -4, 4), 2, default(EventUpdate));
    }

    private static void Victory(CardContext c, ref int standing)
    {
        c.Screen.Text(5, TextFrame.OnPicture);
        // Adds 14 plus a Random(6) roll to standing and stores it at once.
        standing += c.Random(6) + 14;
        c.LocationSet(c.Here, 0, standing);

        int value;
        // The new fact value takes the party's sign: at most -1 on side -1, otherwise at least 1,
        // and the clamp keeps it within -4 to 4.
        if (Fact(c, 0) == -1) { value = -1 - c.Random(2); value = Math.Min(-1, value); }
        else { value = c.Random(2) + 1; value = Math.Max(1, value); }

        c.Events.Update(-2, c.Here, FactKind, c.GuildFact, Math.Clamp(value, -4, 4), 2, default(EventUpdate));
        // The reward goes straight into the purse as 10 of the middle unit.
        c.State.Party.Purse = c.State.Party.Purse.Add(0, 10, 0);
    }
}
