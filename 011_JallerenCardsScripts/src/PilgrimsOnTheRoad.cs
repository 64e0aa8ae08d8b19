/*
 * Runs a pilgrim encounter with four choices: refuse, give alms, give mounts, or escort the
 * pilgrims. Run rolls the alms once and passes that same amount to GiveAlms. Options 1 and 2 are
 * set to Shown when the purse is too small or when PartyGet(5) is 0. Giving and escorting raise
 * attribute 6 for each present member by a share of Skill 8 plus a bonus, either through
 * BlessEverybody or the same formula written inline. Escorting ends in the nearest city before
 * moving on to card 12.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 262 — Pilgrims on the Road. A bedraggled band of pilgrims asks for alms, mounts, or an escort.
/// </summary>
public sealed class PilgrimsOnTheRoad : Card
{
    public override int Number => 262;

    public override int Run(CardContext c)
    {
        Show(c, 155);
        c.Next = Number;

        var menu = Menu(c, 0, true);
        menu.Set(OptionState.Enabled, 0, 1, 2, 3);
        c.State.CurrentLocation = -1;

        // The alms are 3 plus a roll in the middle unit of Money.From, so a roll of 10 gives 13.
        // The amount is also stored in Money[0].
        var alms = Money.From(0, c.Random(50) + 3, 0);
        c.Variables.Money[0] = alms;
        if (c.State.Party.Purse < alms)
        {
            menu[1] = OptionState.Shown;
        }
        if (c.PartyGet(5) == 0)
        {
            menu[2] = OptionState.Shown;
        }

        menu.Popup = () => c.MemberPopupHint("Success is assured.");

        return menu.Run(
            new MenuLine(_ => { c.Screen.Text(1, TextFrame.OnPicture); c.LeaveForTheMap(); }, NoRiskForAll),
            new MenuLine(_ => GiveAlms(c, alms), NoRiskForAll),
            new MenuLine(_ => GiveTheMounts(c), NoRiskForAll),
            new MenuLine(_ => EscortThem(c), () => OptionHint.Say("You can always encounter the unknown", -2)),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }));
    }

    private static OptionHint NoRiskForAll() => OptionHint.Say("No risk.", -2);

    /// <summary>
    /// Empty slots are skipped. Every other member gains Skill/share + bonus, e.g. a
    /// skill of 40 with 4 and 4 gives 14.
    /// </summary>
    private static void BlessEverybody(CardContext c, int religionShare, int bonus)
    {
        // The callers pass shares of 4 and 5, so the division never sees zero.
        for (int i = 0; i < 5; i++)
        {
            if (c.Status(i) == CharacterStatus.Empty)
            {
                continue;
            }
            c.AddAttribute(i, 6, c.Skill(i, 8) / religionShare + bonus);
        }
    }

    private static void GiveAlms(CardContext c, Money alms)
    {
        // Run's purse check only marks option 1 Shown; this line subtracts the same alms value
        // that was checked.
        c.State.Party.Purse = c.State.Party.Purse.Subtract(alms);
        c.Screen.Text(2, TextFrame.OnPicture);
        c.PracticeSkill(-2, 9, 1, 5, -1);
        BlessEverybody(c, 4, 4);
        c.LeaveForTheMap();
    }

    private static void GiveTheMounts(CardContext c)
    {
        c.PassHours(3);
        c.Screen.Text(3, TextFrame.OnPicture);
        c.PracticeSkill(-2, 9, 1, 15, 0);
        for (int i = 0; i < 5; i++)
        {
            if (c.Status(i) == CharacterStatus.Empty)
            {
                continue;
            }
            // This is the same gain as BlessEverybody(c, 4, 4), and each present member also loses
            // items carrying flag 8192.
            c.AddAttribute(i, 6, c.Skill(i, 8) / 4 + 4);
            c.RemoveItemsWithFlags(i, 8192u);
        }
        c.LeaveForTheMap();
    }

    private static void EscortThem(CardContext c)
    {
        c.Screen.Text(4, TextFrame.OnPicture);
        // The escort lasts 1 plus a roll days. With 2 days and Skill 30, each member gains 30 / 5
        // + 2 = 8.
        c.Variables.Numbers[0] = c.Random(3) + 1;
        c.PassHours(c.Variables.Numbers[0] * 24);
        c.Screen.Text(5, TextFrame.OnPicture);
        c.PracticeSkill(-2, 9, 1, 10, 0);
        BlessEverybody(c, 5, c.Variables.Numbers[0]);
        int city = c.NearestCity(c.State.MapPosition.X, c.State.MapPosition.Y);
        c.State.CurrentLocation = city;
        c.LoadCity(city);
        c.Next = 12;
    }
}
