/*
 * Runs card 167, where the party is stopped over goods matching AlchemyFlags and may hand them
 * over, leave, plead or fight. Pleading rolls against a chance built from the leader's skill and
 * attribute, and a failed plea goes straight into the fight. Handing over and losing the fight
 * both strip the same flagged items. Every outcome ends through LeaveTheScene, except a battle
 * result outside the listed cases, which returns without touching c.Next.
 */
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

public sealed class AlchemistsRobberPavilion : Card
{
    public const int CardNumber = 167;
    private const int Picture = 73;
    private const uint AlchemyFlags = 3072u;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        // Preset to this card's number so the check below can tell whether a setup call redirected
        // the card; if one did, its target is returned and the menu never runs.
        c.Next = CardNumber;

        CardMenu menu = Menu(c, 0, true);
        // Option 1 starts disabled and only becomes available when the party holds no flagged
        // items, where it replaces the hidden hand-over option.
        menu.Enable(0, 2, 3);

        if (c.CountItemsWithFlags(-2, AlchemyFlags) == 0)
        {
            menu[0] = OptionState.Hidden;
            menu[1] = OptionState.Enabled;
        }

        // Each menu action sets Chosen[0] back to the leader before acting, so whatever changed it
        // in between is overwritten.
        c.Variables.Chosen[0] = c.Leader;
        c.SetCardSaints();
        c.SetCardItems();

        if (c.Next != CardNumber)
            return c.Next;

        return menu.Run(
            new MenuLine(
                () =>
                {
                    c.Variables.Chosen[0] = c.Leader;
                    HandOverTheGoods(c);
                },
                OptionHint.Saying("Success is assured.")
            ),
            new MenuLine(
                () =>
                {
                    c.Variables.Chosen[0] = c.Leader;
                    LeaveTheScene(c);
                },
                OptionHint.Saying("Success is assured.")
            ),
            new MenuLine(
                chance =>
                {
                    c.Variables.Chosen[0] = c.Leader;
                    PleadForMercy(c, chance);
                },
                () => PleaChance(c)
            ),
            new MenuLine(
                () =>
                {
                    c.Variables.Chosen[0] = c.Leader;
                    FightTheAlchemist(c);
                },
                OptionHint.Saying("Enter Combat")
            )
        );
    }

    private static void LeaveTheScene(CardContext c)
    {
        c.State.CurrentLocation = -1;
        c.Next = 12;
    }

    private static void HandOverTheGoods(CardContext c)
    {
        c.RemoveItemsWithFlags(-2, AlchemyFlags);
        ShowPicture(c, 106);
        c.Screen.Text(1, TextFrame.OnPicture);
        LeaveTheScene(c);
    }

    private static OptionHint PleaChance(CardContext c)
    {
        // Average of the leader's skill 10 and attribute 5, truncated: 41 and 60 give 101 / 2 =
        // 50.
        int chance = (c.Skill(c.Leader, 10) + c.Attribute(c.Leader, 5)) / 2;
        return OptionHint.ChanceOf(chance, c.Leader);
    }

    private static void PleadForMercy(CardContext c, int chance)
    {
        // The comparison is <=, so a roll equal to the chance still succeeds.
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, 71);
            c.Screen.Text(2, TextFrame.OnPicture);
            LeaveTheScene(c);
            return;
        }
        ShowPicture(c, 72);
        c.Screen.Text(3, TextFrame.OnPicture);
        FightTheAlchemist(c);
    }

    private static void FightTheAlchemist(CardContext c)
    {
        int victorMessage = c.Random(5) + 3;
        int strength = c.Random(2) + (c.PartyLoreLevel() / 4) + 1;
        // Integer division makes this 2 for lore levels 0 to 4 and 1 from 5 upward; lore 9 also
        // gives a strength of the roll plus 3.
        int landMask = ((c.PartyLoreLevel() / 5 != 0) ? 1 : 2);
        switch (c.RunBattle(47, -1, 3, strength, victorMessage, 24, landMask, 1, -1, 0, 0))
        {
            case (int)Core.Battles.BattleResult.Won:
                ShowPicture(c, 103);
                c.Screen.Text(4, TextFrame.OnPicture);
                break;
            case (int)Core.Battles.BattleResult.LeftBeforeFight:
            case (int)Core.Battles.BattleResult.Fled:
                c.RejoinAway();
                break;
            case (int)Core.Battles.BattleResult.Lost:
            case (int)Core.Battles.BattleResult.AllDown:
                {
                    c.RejoinAway();
                    ShowPicture(c, 104);
                    c.Screen.Text(5, TextFrame.BlankPage);
                    // Unlike fleeing, a loss also costs the flagged items, after the party is
                    // rejoined and the loss text is shown.
                    c.RemoveItemsWithFlags(-2, AlchemyFlags);
                    break;
                }
            default:
                // No LeaveTheScene here, so c.Next keeps whatever value it had when the battle
                // returned.
                return;
        }
        LeaveTheScene(c);
    }
}
