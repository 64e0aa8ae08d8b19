/*
 * Runs the burning-lake crossing, open only once FactAnywhere(1, 24) holds; without it the card
 * sets BattleMode to 1 and returns -2. Wading and swimming roll against three times the party's
 * lowest attribute, and prayer and the potion are offered when usable. Successful crossings go
 * through IntoTheSteamingHall, which shows the hall and starts fight 89, while failed crossings
 * set BattleMode instead. Wading, swimming and the potion all leave Next at -2.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>Card 348: wading or swimming the burning lake inside the castle.</summary>
public sealed class LakeOfFire : Card
{
    private const int FirewallPotion = 116;
    private const int LakeEnemy = 89;

    private static readonly int Endurance = 0;
    private static readonly int Strength = 1;

    public override int Number => 348;

    public override int Run(CardContext c)
    {
        if (!c.Events.FactAnywhere(1, 24))
        {
            Show(c, 231);
            c.Screen.Text(12, TextFrame.OnPicture);
            c.BattleMode = 1;
            return c.Next = -2;
        }

        Show(c, 285);
        c.Next = Number;
        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4);
        c.SetCardItems(FirewallPotion);
        c.SetCardSaints(18, 20, 90, 110);
        // Options 2 and 3 depend on whether a listed item or saint is usable, overriding the
        // Enable call above.
        menu[2] = c.ItemsUsable();
        menu[3] = c.SaintsUsable();

        return menu.Run([
            new(chance => WadeAcross(c, chance), () => WeakestTimesThree(c, Strength)),
            new(chance => SwimUnderTheFlames(c, chance), () => WeakestTimesThree(c, Endurance)),
            new(_ => UseTheFirewallPotion(c), OptionHint.Saying("Select a person and a potion.", -2),
                () => c.MemberPopupHint("Success is assured.")),
            new(_ => Pray(c, menu), OptionHint.Saying("Select a person and a saint.", -2),
                () => LastCastle.SaintHintForChosen(c)),
            new(_ => LastCastle.TurnBack(c), OptionHint.Saying("Success is assured.", -2)),
        ]);
    }

    private static OptionHint WeakestTimesThree(CardContext c, int attribute)
    {
        // Example: a lowest Strength of 12 gives a 36% chance. The hint also records BestMember in
        // Chosen[0], which the middle wading tier injures.
        int chance = c.PartyMinAttribute(attribute) * 3;
        c.Variables.Chosen[0] = c.BestMember;
        return OptionHint.ChanceOf(chance, c.BestMember);
    }

    private void WadeAcross(CardContext c, int chance)
    {
        c.PartyMinAttribute(Strength);
        c.Variables.Chosen[0] = c.BestMember;
        int morale = c.Random(100);

        // The roll gives three tiers: with chance 20, a roll up to 20 crosses with one injury, 21
        // to 60 crosses with a second injury to Chosen[0], and above 60 fails with an injury of 20
        // and no fight.
        if (morale <= chance)
        {
            c.Injure(-2, 1, 1, 10);
            Show(c, 329);
            c.Screen.Text(1, TextFrame.OnPicture);
            IntoTheSteamingHall(c);
        }
        else if (chance * 3 >= morale)
        {
            c.Injure(-2, 1, 1, 10);
            c.Injure(c.Variables.Chosen[0], 1, 1, 10);
            Show(c, 328);
            c.Screen.Text(2, TextFrame.OnPicture);
            IntoTheSteamingHall(c);
        }
        else
        {
            Show(c, 327);
            c.Screen.Text(3, TextFrame.OnPicture);
            c.Injure(-2, 1, 1, 20);
            c.BattleMode = 1;
        }

        c.Next = -2;
    }

    private void SwimUnderTheFlames(CardContext c, int chance)
    {
        c.PartyMinAttribute(Endurance);
        c.Variables.Chosen[0] = c.BestMember;
        int vitality = c.Random(100);

        // Same tiers as wading: success costs no injury, the middle tier injures only Chosen[0] by
        // 30, and failure injures by 20 and sets BattleMode.
        if (vitality <= chance)
        {
            Show(c, 326);
            c.Screen.Text(4, TextFrame.OnPicture);
            IntoTheSteamingHall(c);
        }
        else if (chance * 3 >= vitality)
        {
            c.Injure(c.Variables.Chosen[0], 1, 1, 30);
            Show(c, 326);
            c.Screen.Text(5, TextFrame.OnPicture);
            IntoTheSteamingHall(c);
        }
        else
        {
            c.Injure(-2, 1, 1, 20);
            Show(c, 323);
            c.Screen.Text(6, TextFrame.OnPicture);
            c.BattleMode = 1;
        }

        c.Next = -2;
    }

    private void UseTheFirewallPotion(CardContext c)
    {
        // CardItems holds only the Firewall Potion, so MenuSlot picks it from that list before it
        // is taken from the member.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        c.Injure(-2, 1, 1, 10);
        Show(c, 326);
        c.Screen.Text(10, TextFrame.OnPicture);
        IntoTheSteamingHall(c);

        c.Next = -2;
    }

    private void Pray(CardContext c, CardMenu menu)
    {
        menu[1] = OptionState.Shown;

        int outcome = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // On -1 the card returns with nothing changed. On 0 it shows a failed prayer and returns
        // to this card. Any other outcome crosses the lake and fights, and MenuSlot 0 avoids the
        // injury that slots 1 to 3 cost.
        if (outcome == -1)
            return;

        if (outcome == 0)
        {
            Show(c, 330);
            c.Screen.Text(9, TextFrame.OnPicture);
            c.Next = Number;
            return;
        }

        switch (c.MenuSlot)
        {
            case 0:
                Show(c, 324);
                c.Screen.Text(7, TextFrame.OnPicture);
                ShowTheSteamingHall(c);
                break;
            case 1:
            case 2:
            case 3:
                c.Injure(-2, 1, 1, 10);
                Show(c, 326);
                c.Screen.Text(8, TextFrame.OnPicture);
                ShowTheSteamingHall(c);
                break;
        }

        LastCastle.Fight(c, LakeEnemy);
    }

    private void ShowTheSteamingHall(CardContext c)
    {
        Show(c, 325);
        c.Screen.Text(11, TextFrame.OnPicture);
    }

    private void IntoTheSteamingHall(CardContext c)
    {
        ShowTheSteamingHall(c);
        LastCastle.Fight(c, LakeEnemy);
    }
}
