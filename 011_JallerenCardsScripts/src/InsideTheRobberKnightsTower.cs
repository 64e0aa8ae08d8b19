/*
 * Plays out the party's actions inside a tower at the current location. When Fact(3, 6, Here)
 * holds, a battle starts at once. Otherwise the menu offers finding the knight, setting a fire,
 * attacking, or leaving to card 147. Every battle goes through Fight, whose result may resolve
 * quest 3 and turn the location into a fallen tower, cost a day with injury and lost items, or
 * send the party back outside. The hint functions store Chosen[0] before their chance is shown.
 */
namespace Jalleren.Cards.Scripts;

using Jalleren.Core.Events;
using Jalleren.Core.World;

/// <summary>Inside the Robber Knight's Tower</summary>
public sealed class InsideTheRobberKnightsTower : Card
{
    public const int CardNumber = 148;

    private const int Picture = 29;
    private const int TheTower = 147;
    private const int TowerPicture = 21;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = CardNumber;

        // Every Fight outcome sets c.Next, so after this battle Run returns without showing the
        // menu.
        if (c.Events.Fact(3, 6, c.Here))
        {
            ShowPicture(c, 260);
            c.Screen.Text(10, TextFrame.OnPicture);
            Fight(c, 5);
        }

        c.RandomName(c.Here + 1100, 0, 0);

        c.SetCardSaints([]);
        c.SetCardItems([]);
        if (c.Next != CardNumber)
        {
            return c.Next;
        }

        var menu = Menu(c, 0);
        menu.Enable(0, 1, 2, 3);
        return menu.Run(
        [
            new MenuLine(() => FindTheKnight(c), () => SurrenderHint(c)),
            new MenuLine(chance => SetTheTowerOnFire(c, chance), () => FireChance(c)),
            new MenuLine(() => Fight(c, 1), OptionHint.Saying("Enter Combat")),
            new MenuLine(() => { c.PassHours(2); c.Next = TheTower; }, OptionHint.Saying("No risk."))
        ]);
    }

    /// <summary>
    /// Creates an event at this location and rewrites the location's record: icon 26, bit 4 added
    /// to its flags with the other bits kept, arrival card 343, encounter card 98 and notice range
    /// 1.
    /// </summary>
    private static void TheTowerFalls(CardContext c)
    {
        c.Events.Create(-2, c.Here, 91, 28, 1, 0, 0, 2400, 0, 3);
        var proj = c.State.Locations[c.Here];
        proj.Icon = 26;
        proj.Flags |= 4;
        proj.ArrivalCard = 343;
        proj.EncounterCard = 98;
        proj.NoticeRange = 1;
    }

    private static void Fight(CardContext c, int kind)
    {
        var loc = c.Here;
        var skill = c.Random(2) + 2;
        var skill2 = c.Random(3) + 1;
        // The enemy setup depends on the location number. Location 10 gives 35 (10 % 4 is 2), 3
        // (10 % 3 + 2) and 2 (10 % 3 + 1), while location 12 gives 38, 2 and 1.
        var result = c.RunBattle(kind, -2,
        [
            loc % 4 != 0 ? 35 : 38,
            3,
            1,
            18,
            loc % 3 + 2,
            skill2,
            3,
            loc % 3 + 1,
            skill
        ]);
        // Result 0 resolves quest 3 and brings the tower down. Results 3 and 4 cost 24 hours,
        // injure the party and lose items. Any other result sends the party back to the tower card
        // when the battle target survived and the kind isn't 3; otherwise the tower falls.
        switch (result)
        {
            case 0:
                ShowPicture(c, 38);
                c.Screen.Text(7, TextFrame.OnPicture);
                c.ResolveQuest(3, c.Here);
                TheTowerFalls(c);
                c.PassHours(1);
                c.Next = 12;
                break;
            case 3:
            case 4:
            {
                ShowPicture(c, 177);
                c.Screen.Text(9, TextFrame.OnPicture);
                ShowPicture(c, Picture);
                c.PassHours(24);
                c.Injure(-2, 0, 1, 20);
                c.LoseItems(-2);
                c.Events.Update(-2, c.Here, 28, 2, -1, 3, EventUpdate.Add);
                c.Next = 12;
                break;
            }
            default:
                c.ReportAway();
                if (!c.BattleTargetSlain && kind != 3)
                {
                    ShowPicture(c, 57);
                    c.Screen.Text(8, TextFrame.OnPicture);
                    c.PassHours(2);
                    c.Next = TheTower;
                }
                else
                {
                    ShowPicture(c, 38);
                    c.Screen.Text(7, TextFrame.OnPicture);
                    c.PassHours(1);
                    TheTowerFalls(c);
                    c.Next = 12;
                }
                break;
        }
    }

    /// <summary>
    /// The score is skill 10 for argument -1, divided by 10, plus the leader's attribute 5 divided
    /// by 5, plus 50 when Fact(3, 7, Here) holds. That score times the best skill 15, over 100, is
    /// clamped to 1 to 99. For example, 40/10 + 30/5 + 50 = 60, and 60 × 50 / 100 = 30.
    /// </summary>
    private static OptionHint SurrenderHint(CardContext c)
    {
        var skill = c.PartyMaxSkill(15);
        var skill2 = c.Skill(-1, 10) / 10 + c.Attribute(c.Leader, 5) / 5;
        if (c.Events.Fact(3, 7, c.Here))
        {
            skill2 += 50;
        }

        c.Variables.Chosen[0] = c.Leader;
        return OptionHint.ChanceOf(System.Math.Clamp(skill2 * skill / 100, 1, 99), c.Leader);
    }

    private static void FindTheKnight(CardContext c)
    {
        _ = SurrenderHint(c); // populates chosen[0]
        // This roll uses only PartyMaxSkill(15), not the hint's combined chance. At or below it, a
        // battle of kind 2 starts. Otherwise a second roll against the leader's skill 10 and
        // attribute 5 score picks kind 3 or kind 122.
        if (c.Random(100) <= c.PartyMaxSkill(15))
        {
            ShowPicture(c, 30);
            c.Screen.Text(4, TextFrame.OnPicture);
            Fight(c, 2);
            return;
        }

        var skill2 = c.Skill(c.Leader, 10) / 10 + c.Attribute(c.Leader, 5) / 5;
        if (c.Random(100) <= skill2)
        {
            ShowPicture(c, 356);
            c.Screen.Text(5, TextFrame.OnPicture);
            Fight(c, 3);
        }
        else
        {
            ShowPicture(c, 108);
            c.Screen.Text(6, TextFrame.OnPicture);
            Fight(c, 122);
        }
    }

    private static OptionHint FireChance(CardContext c)
    {
        var skill = c.PartyMaxSkill(14);
        // The best member for skill 14 is stored so the hint and texts name them.
        c.Variables.Chosen[0] = c.BestMember;
        return OptionHint.ChanceOf(skill, c.BestMember);
    }

    private static void SetTheTowerOnFire(CardContext c, int chance)
    {
        // A roll above the chance fails: one hour passes and the party returns to card 147.
        if (c.Random(100) > chance)
        {
            ShowPicture(c, TowerPicture);
            c.Screen.Text(3, TextFrame.OnPicture);
            c.PassHours(1);
            c.Next = TheTower;
            return;
        }

        c.PassHours(1);
        c.PracticeSkill(c.Leader, 14, 1, 10, 0);
        c.Events.Update(-2, c.Here, 28, 4, 3, 3, EventUpdate.Add);
        // The fire draws a battle of kind 117 when Random(8) is at or below FactValue(3, 4, Here),
        // so with a value of 3, rolls of 3 or less start it.
        if (c.Random(8) <= c.Events.FactValue(3, 4, c.Here))
        {
            ShowPicture(c, 31);
            c.Screen.Text(1, TextFrame.OnPicture);
            Fight(c, 117);
            return;
        }
        else
        {
            ShowPicture(c, 31);
            c.Screen.Text(2, TextFrame.OnPicture);
            c.Events.Update(-2, c.Here, 28, 2, 1, 3, EventUpdate.Add);
        }

        c.Next = TheTower;
    }
}
