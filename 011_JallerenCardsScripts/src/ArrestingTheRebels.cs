using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card <c>0xB7</c> — rebels have barricaded themselves into a
/// building.
///
/// <para><b>Urge the crowd on</b> and <b>call for surrender</b> rest
/// on the speaker's skill 10, perception and the local governor's
/// standing; success goes to card 84, failure costs reputation and
/// withdraws both choices. <b>Pray</b> calls on one of four saints.
/// <b>Storm the building</b> is conflict 37. <b>Slip away</b> rests
/// on the governor's standing alone.</para>
/// </summary>
public sealed class ArrestingTheRebels : Card
{
    public override int Number => 0xB7;

    private const int Picture = 0;
    private const int RebelsTaken = 84;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;

        CardMenu menu = Menu(c, 0);
        menu.Enable(0, 1, 2, 3, 5);

        // Only its side effect is wanted: it sets BestMember, who becomes the first speaker.
        c.PartyMaxSkill(10);
        c.Variables.Chosen[0] = (byte)c.BestMember;
        menu.Block = 0;

        // Pray's menu slots 0 to 3 follow this order.
        c.SetCardSaints( 0x50, 0x3F, 0x7E, 0x29 );
        menu[2] = c.SaintsUsable();

        int speaker = c.Variables.Chosen[0];
        // Pray can replace Chosen[0], so the speaker is read again every round and the hints
        // follow whoever prayed last.
        menu.EachRound = () => speaker = c.Variables.Chosen[0];

        return menu.Run(
            new MenuLine(chance => UrgeTheCrowd(c, menu, chance),
                () => OptionHint.ChanceOf(StormChance(c, speaker), speaker)),
            new MenuLine(chance => CallForSurrender(c, menu, chance),
                () => OptionHint.ChanceOf(SurrenderChance(c, speaker), speaker)),
            new MenuLine(() => Pray(c, menu), OptionHint.Saying("Select a person and a saint.", -2), () => c.SaintPopupHint()),
            new MenuLine( () => StormTheBuilding( c ), OptionHint.Saying("Enter Combat", -2)),

            new MenuLine(() => { }),
            new MenuLine(fled => SlipAway(c, fled),
                () => OptionHint.ChanceOf(SlipAwayChance(c), -2)));
    }

    /// <summary>
    /// Skill 10, perception, reputation here and the local governor's
    /// percentage, over 5, at most 99.
    /// </summary>
    private static int StormChance(CardContext c, int speaker)
        => Math.Clamp((c.Skill(speaker, 10) + c.Attribute(speaker, 5) + c.ReputationHere
                    + c.SidePercent(1)) / 5, 0, 99);

    /// <summary>
    /// Skill 10, the local governor's percentage and twice the
    /// perception, over 3, at most 99.
    /// </summary>
    private static int SurrenderChance(CardContext c, int speaker)
        => Math.Clamp((c.Skill(speaker, 10) + c.SidePercent(1)
                    + (c.Attribute(speaker, 5)) * 2) / 3, 0, 99);

    /// <summary>
    /// The local governor's percentage over 2, at most 99.
    /// </summary>
    private static int SlipAwayChance(CardContext c)
        => Math.Clamp(c.SidePercent(1) / 2, 0, 99);

    /// <summary>
    /// Urge the crowd on (<paramref name="chance"/>) — the speaker
    /// practises skill 10 either way, and an hour passes.
    /// </summary>
    private static void UrgeTheCrowd(CardContext c, CardMenu menu, int chance)
    {
        int speaker = c.Variables.Chosen[0];

        // A roll at or below the chance succeeds.
        if (c.Random(100) <= chance)
        {
            c.AdjustReputation(c.Here, +20, +33);
            c.PracticeSkill(speaker, 10, 1, 10, -1);
            c.PassHours(1);
            c.Screen.Text(2);
            c.Next = RebelsTaken;
        }
        else
        {
            c.AdjustReputation(c.Here, -5, -5);
            // After a failure, both speech lines are shown but cannot be chosen. Block 1 then
            // holds the failure text.
            menu[0] = menu[1] = OptionState.Shown;
            c.PracticeSkill(speaker, 10, 0, 10, -1);
            c.PassHours(1);
            menu.Block = 1;
        }
    }

    /// <summary>
    /// Call for surrender (<paramref name="chance"/>).
    /// </summary>
    private static void CallForSurrender(CardContext c, CardMenu menu, int chance)
    {
        int speaker = c.Variables.Chosen[0];

        if (c.Random(100) <= chance)
        {
            c.AdjustReputation(c.Here, +10, +15);
            c.PracticeSkill(speaker, 10, 1, 10, -1);
            c.PassHours(1);
            c.Screen.Text(4);
            c.Next = RebelsTaken;
        }
        else
        {
            c.AdjustReputation(c.Here, -3, -1);
            c.PracticeSkill(speaker, 10, 0, 10, -1);
            menu[0] = menu[1] = OptionState.Shown;
            c.PassHours(1);
            menu.Block = 1;
        }
    }

    /// <summary>
    /// Pray — an answered prayer goes to card 84; any other answer
    /// switches the menu to block 2.
    /// </summary>
    private static void Pray(CardContext c, CardMenu menu)
    {
        // Only a member chosen through the popup becomes the speaker for later rounds.
        if (c.MenuPopup) c.Variables.Chosen[0] = c.MenuMember;
        c.Variables.Chosen[1] = c.MenuMember;

        int act = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // -1 means the invocation did not go ahead; the menu stays as it was.
        if (act == -1) return;
        switch (act)
        {
            case 1:
                switch (c.MenuSlot)
                {
                    // Only the first two saints add reputation; every answered saint leads to card
                    // 84.
                    case 0: case 1:
                        c.AdjustReputation(c.Here, +15, +20);
                        c.PassHours(1);
                        c.Screen.Text(5);
                        break;
                    case 2:
                        c.PassHours(1);
                        c.Screen.Text(6);
                        break;
                    case 3:
                        c.PassHours(1);
                        c.Screen.Text(7);
                        break;
                }
                c.Next = RebelsTaken;
                break;
            default: menu.Block = 2; break;
        }
    }

    /// <summary>
    /// Storm the building — conflict 37. Won, card 84; driven back,
    /// card 130; otherwise items are lost and the party leaves for the
    /// road.
    /// </summary>
    private static void StormTheBuilding(CardContext c)
    {
        int groundInADifferenceUsed = c.Random(4) + 3;
        int skillAdvancesUsed = c.Random(5) + 3;
        // The battle place is offset by 112 from Here. The result is stored in BattleResult as
        // well.
        int battle = c.RunBattle(37, c.Here + 112, 12, 2, skillAdvancesUsed, 0, 2, groundInADifferenceUsed, -1, 0, 0);
        c.BattleResult = battle;
        switch (battle)
        {
            case 0:
                c.AdjustReputation(c.Here, +3, +5);
                c.PassHours(1);
                c.Screen.Text(9);
                c.Next = RebelsTaken;
                return;
            // Results 1 and 2 bring away members back and go to card 130.
            case 1:
            case 2:
                c.RejoinAway();
                c.PassHours(1);
                c.AdjustReputation(c.Here, -3, -5);
                c.ConflictOutcome(1, 1, -1);
                c.Screen.Text(10);
                c.Next = 130;
                return;
            // Results 3 and 4 lose items and leave for the road, card 9 by day or 10 at night.
            // Result 3 costs three hours and no reputation; result 4 costs one hour and
            // reputation.
            case 3:
                c.PassHours(3);
                c.ConflictOutcome(1, 1, -1);
                c.LoseItems(-2);
                c.Screen.Text(12);
                c.Next = c.IsDaylight ? 9 : 10;
                return;
            case 4:
                c.PassHours(1);
                c.AdjustReputation(c.Here, -3, -5);
                c.ConflictOutcome(1, 1, -1);
                c.LoseItems(-2);
                c.Screen.Text(11);
                c.Next = c.IsDaylight ? 9 : 10;
                return;
            // Any other result returns with Next still on this card.
            default: return;
        }
    }

    /// <summary>
    /// Slip away unseen at <paramref name="chance"/>: away to card 84
    /// after an hour; seen, the party leaves for the road.
    /// </summary>
    private static void SlipAway(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            // Even a clean escape costs 5 reputation.
            c.AdjustReputation(c.Here, -5 , -5 );
            c.PassHours(1);
            c.Screen.Text(16);
            c.Next = RebelsTaken;
        }
        else
        {
            c.ConflictOutcome(1, 1, -1);
            c.Screen.Text(15);
            c.Next = c.IsDaylight ? 9 : 10;
        }
    }
}
