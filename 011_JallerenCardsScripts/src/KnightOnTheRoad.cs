/*
 * Drives the knight-on-the-road card: it picks the party's best mounted member and its strongest
 * member, then offers riding on, a race or a joust. Race and Joust first roll against Renown, the
 * chance their hints show. A pass starts a contest that weighs random horse, rival and knight
 * scores against the member's best mount quality and skills. A win adds 12 * 20 to a purse of 240
 * pfennigs or less. Both contests end in RideOn, which sets the current location to -1 and moves
 * to card 12.
 */
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// A knight met on the road, who challenges the party to a race or a joust
/// on horseback.
/// </summary>
public sealed class KnightOnTheRoad : Card
{
    private const int Picture = 102;
    /// <summary>
    /// Flag mask used both to count the party's items carrying it and to find a member's best
    /// quality among such items.
    /// </summary>
    private const uint Mount = 0x2000;

    public override int Number => Cards.KnightOnTheRoad;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;
        var menu = Menu(c, 0);
        menu.Enable(1, 2, 4);
        // Each PartyMax call sets c.BestMember, so its result is stored right after the call:
        // Chosen[1] is the race rider and Chosen[0] the jouster.
        c.PartyMaxMountedAgility();
        c.Variables.Chosen[1] = (byte)c.BestMember;
        c.PartyMaxAttribute(Attribute.Strength);
        c.Variables.Chosen[0] = (byte)c.BestMember;
        // When no item carries the flag, the race and joust lines are set to Shown instead of
        // being enabled.
        if (c.CountItemsWithFlags(PartyStat.Any, Mount) == 0)
        {
            menu[1] = OptionState.Shown;
            menu[2] = OptionState.Shown;
        }
        c.SetCardSaints();
        c.SetCardItems();
        return menu.Run([
            new MenuLine(() => RideOn(c), () => OptionHint.ChanceOf(Renown(c))),
            new MenuLine(chance => Race(c, chance), () => OptionHint.ChanceOf(Renown(c), c.Variables.Chosen[1])),
            new MenuLine(chance => Joust(c, chance), () => OptionHint.ChanceOf(Renown(c), c.Variables.Chosen[0])),
            new MenuLine(() => { if (c.Random(100) > Renown(c)) { RideOn(c); c.Screen.Text(10); } },
                () => OptionHint.ChanceOf(Renown(c), c.Variables.Chosen[2])),
            new MenuLine(() => { c.Screen.Text(7); RideOn(c); }),
            new MenuLine(() => TheEnd(c)), new MenuLine(() => TheEnd(c)), new MenuLine(() => TheEnd(c)),
            new MenuLine(() => TheEnd(c)), new MenuLine(() => TheEnd(c))
        ]);
    }

    /// <summary>
    /// Three times the party's fame, clamped to 1–99. Example: 20 gives 60 and 40 gives 99. The
    /// short cast wraps products past 32767 before the clamp.
    /// </summary>
    internal static int Renown(CardContext c) => Math.Clamp((int)(short)(c.PartyGet(QueryStat.HostileCount) * 3), 1, 99);

    private static void RideOn(CardContext c)
    {
        c.State.CurrentLocation = -1;
        c.Next = 12;
    }

    /// <summary>
    /// A purse of 240 pfennigs counts as nearly empty; one of 241 does not.
    /// </summary>
    private static bool PurseIsNearlyEmpty(CardContext c) => c.State.Party.Purse.TotalPfennigs <= 12 * 20;

    private static void Race(CardContext c, int chance)
    {
        int rider = c.Variables.Chosen[1];
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(1);
            int horse = c.Random(50) + 35;
            int rival = c.Random(40) + 40;
            int mount = c.BestQualityWithFlags(rider, Mount);
            int skill = c.Skill(rider, Skill.Riding);
            // Wins when skill + mount >= horse + rival + Random(34). Example: skill 60 and mount
            // 80 against horse 50, rival 60 and a draw of 20 give 140 - 130 = 10, a win.
            if (-(c.Random(34) - mount) - rival - horse + skill >= 0)
            {
                c.Screen.Text(5);
                c.PracticeSkill(rider, Skill.Riding, 1, 10);
                if (PurseIsNearlyEmpty(c))
                {
                    c.State.Party.Purse = c.State.Party.Purse.Add(0, 0, 12 * 20);
                    c.Screen.Text(13);
                }
                c.PassHours(2);
            }
            else
            {
                c.Screen.Text(4);
                c.PracticeSkill(rider, Skill.Riding, 0, 10);
                c.PassHours(2);
            }
        }
        else c.Screen.Text(2);
        RideOn(c);
    }

    private static void Joust(CardContext c, int chance)
    {
        int rider = c.Variables.Chosen[0];
        c.Screen.Text(3);
        c.Screen.Text(8);
        if (c.Random(100) <= chance)
        {
            int horse = c.Random(50) + 35;
            int rival = c.Random(40) + 40;
            int knight = c.Random(30) + 55;
            int mount = c.BestQualityWithFlags(rider, Mount);
            int riding = c.Skill(rider, Skill.Riding);
            int lance = c.Skill(rider, Skill.Polearms);
            // mount / 2 truncates. Example: mount 60, lance 50 and riding 70 against knight 70,
            // rival 50, horse 50 and a draw of 20 give 30 + 120 - 190 = -40, which goes to the
            // second round.
            int roll = mount / 2 - c.Random(50) - knight - rival - horse + lance + riding;
            if (roll >= 100) JoustEnds(c, true);
            else if (roll <= -100) JoustEnds(c, false);
            else
            {
                c.Screen.Text(roll >= 1 ? 11 : 10);
                int playerFirst = c.Random(100), playerSecond = c.Random(50);
                // The second round keeps the same horse, rival and knight scores but replaces the
                // single Random(50) draw with Random(50) minus Random(100), and it needs a result
                // of 1 or more.
                JoustEnds(c, playerSecond - playerFirst - rival - horse + mount / 2 - knight + riding + lance >= 1);
            }
        }
        else c.Screen.Text(2);
        RideOn(c);
    }

    private static void JoustEnds(CardContext c, bool won)
    {
        if (!won) { c.Screen.Text(9); return; }
        c.Screen.Text(12); c.Screen.Text(13);
        // Text 14 and the 12 * 20 top-up come only after a win, and only for a purse of 240
        // pfennigs or less.
        if (!PurseIsNearlyEmpty(c)) return;
        c.Screen.Text(14);
        c.State.Party.Purse = c.State.Party.Purse.Add(0, 0, 12 * 20);
    }

    private static void TheEnd(CardContext c)
    {
        c.Screen.Text(0); c.PassHours(0); c.Next = 98;
    }
}
