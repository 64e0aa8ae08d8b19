/*
 * Runs card 254, a pagan altar on a hill, and the fights with its guardians. The party may disturb
 * the altar, pray against it, use one of four potions on it, or leave. Disturbing it finishes the
 * quest, sets menu.Block to 13 and brings out one of four guardians, chosen by Guardians from the
 * party seed and this place. Each guardian fight runs in a do-while loop that repeats while the
 * party withdraws. A victory, or a successful prayer or potion at the altar, calls CloseThePlace,
 * which points later visits at card 98.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 254: PaganAltarOnTheHill.</summary>
public sealed class PaganAltarOnTheHill : Card
{
    private const int CirclePicture = 61;
    // Violent storm
    private const int StormPicture = 139;

    public override int Number => 254;

    public override int Run(CardContext c)
    {
        this.Show(c, CirclePicture);
        c.Next = this.Number;

        var menu = Menu(c, 0, true);
        // Options 0, 1, 2 and 5 are the altar actions; 6 to 8 are the beast options, which
        // DisturbTheAltar turns on.
        menu.Set(OptionState.Enabled, 0, 1, 2, 5);

        // While the quest is still at the hill we also name the thing we are seeking.
        if (c.Events.QuestAt(10, c.Here))
        {
            c.Events.Find(8, -1, c.Here, -1, 10);
            c.NameToSlot(0, c.EventDetail(c.LastEvent), 0);
            c.Variables.Texts[0] = "touch the " + c.Variables.Named[0];
            menu.Block = 20;
        }
        else
        {
            c.Variables.Texts[0] = "turn the stone";
            c.Variables.Named[0] = "heart";
        }

        c.SetCardItems(102, 111, 115, 110);
        c.SetCardSaints(15, 43, 111);
        // Option 2 depends on the potions and option 1 on the saints set just above.
        menu[2] = c.ItemsUsable();
        menu[1] = c.SaintsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();

        return menu.Run(new[]
        {
            new MenuLine(_ => DisturbTheAltar(c, menu), Unknown, null),
            new MenuLine(_ => PrayAgainstThePaganPowers(c), () => OptionHint.Say("Select a person and a saint."), null),
            new MenuLine(_ => CleanseTheAltar(c), () => OptionHint.Say("Select a person and a potion."), () => PotionPopupHint(c, menu)),
            new MenuLine(_ => { }, null, null),
            new MenuLine(_ => { }, null, null),
            new MenuLine(_ => { c.PassHours(1); c.LeaveForTheMap(); }, () => OptionHint.Say("Success is assured."), null),
            new MenuLine(_ => FightTheBeasts(c), () => OptionHint.Say("Enter Combat"), null),
            new MenuLine(_ => PrayAgainstTheBeasts(c), () => OptionHint.Say("Select a person and a saint."), null),
            new MenuLine(_ => DriveThemOffWithAPotion(c), () => OptionHint.Say("Select a person and a potion."), () => PotionPopupHint(c, menu)),
            new MenuLine(_ => { }, null, null),
        });
    }

    /// <summary>"You can always encounter the unknown".</summary>
    private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown");

    /// <summary>The chance-of confirmation for both kinds of potions.</summary>
    private static OptionHint PotionPopupHint(CardContext c, CardMenu menu)
    {
        // The chance is nonzero only for MenuSlot 3. It is that item's quality times 2, so quality
        // 30 gives 60, and it drops to 0 once the altar has been disturbed and Block is 13.
        c.Variables.Chosen[0] = c.MenuMember;
        int chance = 0;
        if (c.MenuSlot == 3)
        {
            chance = c.ItemQuality(c.MenuMember, c.CardItems[c.MenuEntrySlot]) * 2;
            if (menu.Block == 13) chance = 0;
        }
        return OptionHint.ChanceOf(chance, c.MenuMember);
    }

    /// <summary>Which guardian is on the hill: wolves, wild beasts, the wild hunter or the tree giants.</summary>
    private static int Guardians(CardContext c) => (c.State.Party.Seed + c.Here) & 3;

    /// <summary>The hill is sealed once we have cleansed it or its guardians are beaten.</summary>
    private static void CloseThePlace(CardContext c)
    {
        if (c.State.Here is { } here)
        {
            // Both cards switch to 98, so arriving at or meeting this place later no longer leads
            // here.
            here.ArrivalCard = 98;
            here.EncounterCard = 98;
        }
    }

    private static void DisturbTheAltar(CardContext c, CardMenu menu)
    {
        c.PracticeSkill(-2, 9, 1, 10, 0);
        c.FinishQuest10(c.Here);
        ShowPicture(c, StormPicture);
        // Block 13 shows the altar has been disturbed; from then on, only options 6 to 8 are
        // enabled, with a new set of potions and saints.
        menu.Block = 13;
        menu.Set(OptionState.Enabled, 6, 7, 8);
        menu.Set(OptionState.Hidden, 0, 1, 2, 3, 4, 5, 9);
        c.SetCardItems(95, 101, 102, 103);
        c.SetCardSaints(3, 69, 74);
        menu[8] = c.ItemsUsable();
        menu[7] = c.SaintsUsable();

        // Guardians 0 and 1 leave the party to choose among options 6 to 8. For 2 and 3, the
        // hunter or giant fight starts at once.
        switch (Guardians(c))
        {
            case 0:
                ShowPicture(c, StormPicture);
                c.Screen.Text(1, TextFrame.OnPicture);
                break;
            case 1:
                ShowPicture(c, 126);                                 // Prowling wild beasts
                c.Screen.Text(2, TextFrame.OnPicture);
                break;
            case 2:
                ShowPicture(c, 130);                                 // Dense forest
                c.Screen.Text(3, TextFrame.OnPicture);
                // The empty loop repeats the battle while FightTheWildHunter returns true, which
                // it does only when the party withdraws.
                do { } while (FightTheWildHunter(c));
                break;
            default:
                ShowPicture(c, 125);
                c.Screen.Text(18, TextFrame.OnPicture);
                do { } while (FightTheTreeGiants(c));
                break;
        }
    }

    private static void PrayAgainstThePaganPowers(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int outcome = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (outcome == -1) return;

        if (outcome == 1)
        {
            ShowPicture(c, 90);                                      // flame around the altar
            c.Screen.Text(4, TextFrame.OnPicture);
            if (c.Events.QuestAt(10, c.Here))
            {
                c.FinishQuest10(c.Here);
                c.Screen.Text(24, TextFrame.BlankPage);
            }
            // Success trains skill 9 for the praying member, gives reward 1 and seals the hill.
            c.PracticeSkill(c.MenuMember, 9, 1, 20, 0);
            c.GiveReward(1);
            CloseThePlace(c);
            c.LeaveForTheMap();
        }
        else
        {
            ShowPicture(c, 16);                                      // poisonous gas
            c.Screen.Text(5, TextFrame.OnPicture);
            c.Next = 254;
        }
    }

    private static void CleanseTheAltar(CardContext c)
    {
        // The potion is used up before the roll, so it is lost even when the cleansing fails.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        c.Variables.Chosen[0] = c.MenuMember;
        // Succeeds when Random(100) is 75 or less. On failure, item 110 gets its own picture and
        // text.
        if (c.Random(100) <= 75)
        {
            ShowPicture(c, 189);
            c.Screen.Text(6, TextFrame.OnPicture);
            if (c.Events.QuestAt(10, c.Here))
            {
                c.FinishQuest10(c.Here);
                c.Screen.Text(24, TextFrame.OnPicture);
            }
            c.PracticeSkill(c.MenuMember, 9, 1, 20, 0);
            c.GiveReward(1);
            CloseThePlace(c);
            c.LeaveForTheMap();
            return;
        }
        else if (c.CardItems[c.MenuSlot] == 110) { ShowPicture(c, 20); c.Screen.Text(16, TextFrame.OnPicture); }
        else { ShowPicture(c, 16); c.Screen.Text(17, TextFrame.OnPicture); }
        c.Next = 254;
    }

    /// <summary>Wolves or wild beasts: the fight goes on while the party withdraws.</summary>
    private static void FightTheBeasts(CardContext c)
    {
        var guardians = Guardians(c);
        // Guardians 0 and 2 are fought as wolves; 1 and 3 are fought as wild beasts.
        if (guardians == 0 || guardians == 2)
        {
            do { } while (FightTheWolves(c));
        }
        else
        {
            do { } while (FightTheWildBeasts(c));
        }
    }

    private static void PrayAgainstTheBeasts(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int outcome = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (outcome == -1) return;
        // A successful prayer sends the party away without sealing the hill; a failed one goes
        // straight into the fight.
        if (outcome == 1)
        {
            ShowPicture(c, 16);
            c.Screen.Text(14, TextFrame.OnPicture);
            c.LeaveForTheMap();
        }
        else
        {
            ShowPicture(c, StormPicture);
            c.Screen.Text(5, TextFrame.OnPicture);
            FightTheBeasts(c);
        }
    }

    private static void DriveThemOffWithAPotion(CardContext c)
    {
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        ShowPicture(c, 126);
        c.Screen.Text(15, TextFrame.OnPicture);
        FightTheBeasts(c);
    }

    private static void MauledByBeasts(CardContext c)
    {
        ShowPicture(c, 123);                                         // Lost
        c.Screen.Text(10, TextFrame.OnPicture);
        // A living member is removed only with neither item 43 nor 44, attribute 1 at 29 or less,
        // and attribute 0 at 0. Everyone else loses Random(20) + 10 of attribute 0 and has
        // attribute 1 cut to a seventh plus 1, so 50 becomes 8.
        for (int p = 0; p < 5; p++) if (c.Status(p) is var status and not 0)
        {
            bool hasProtection = c.CountItems(p, 44) != 0 || c.CountItems(p, 43) != 0;
            if (!hasProtection && c.Attribute(p, 1) <= 29 && c.Attribute(p, 0) == 0)
            {
                c.SetStatus(p, 0);
                c.DeleteMember(p);
            }
            else
            {
                c.AddAttribute(p, 0, -(c.Random(20) + 10));
                c.SetAttribute(p, 1, c.Attribute(p, 1) / 7 + 1);
            }
        }
        c.LeaveForTheMap();
        c.PassHours(0);
    }

    /// <summary>Wolves. Returns true if the party withdrew and the fight is repeated.</summary>
    private static bool FightTheWolves(CardContext c)
    {
        // The party faces Random(5) + 3 wolves.
        int wolves = c.Random(5) + 3;
        // The result codes are 0 for victory, 1 or 2 for withdrawing, and 3 or 4 for losing; only
        // withdrawing returns true and repeats the fight.
        switch (c.RunBattle(59, -1, new[] { 42, 1, wolves, -1, 0, 0, -1, 0, 0 }))
        {
            case 0:                                                 // Victory
                c.PassHours(1);
                ShowPicture(c, 100);
                c.Screen.Text(7, TextFrame.OnPicture);
                c.PracticeSkill(-2, 9, 1, 10, 2);
                c.GiveReward(1);
                CloseThePlace(c);
                c.LeaveForTheMap();
                break;
            case 1: case 2:                                         // Withdraw / Retreat
                c.DropAway();
                c.PassHours(1);
                ShowPicture(c, 130);
                c.Screen.Text(9, TextFrame.OnPicture);
                return true;
            case 3: case 4:                                         // Losing / Lost
                MauledByBeasts(c);
                break;
        }
        return false;
    }

    /// <summary>Wild beasts.</summary>
    private static bool FightTheWildBeasts(CardContext c)
    {
        // The party faces Random(6) + 2 beasts; the result codes are the same as for the wolves.
        int beasts = c.Random(6) + 2;
        switch (c.RunBattle(59, -1, new[] { 58, 1, beasts, -1, 0, 0, -1, 0, 0 }))
        {
            case 0:
                c.PassHours(1);
                ShowPicture(c, 100);
                c.Screen.Text(7, TextFrame.OnPicture);
                c.PracticeSkill(-2, 9, 1, 10, 2);
                CloseThePlace(c);
                c.GiveReward(1);
                c.LeaveForTheMap();
                break;
            case 1: case 2:
                c.DropAway();
                c.PassHours(1);
                ShowPicture(c, 130);
                c.Screen.Text(9, TextFrame.OnPicture);
                return true;
            case 3: case 4:
                MauledByBeasts(c);
                break;
        }
        return false;
    }

    /// <summary>The wild hunter.</summary>
    private static bool FightTheWildHunter(CardContext c)
    {
        switch (c.RunBattle(59, -1, new[] { 60, 1, 1, -1, 0, 0, -1, 0, 0 }))
        {
            case 0:                                                 // Victory
                c.PassHours(1);
                ShowPicture(c, 130);
                c.Screen.Text(12, TextFrame.OnPicture);
                c.PracticeSkill(-2, 9, 1, 10, 2);
                c.GiveReward(1);
                CloseThePlace(c);
                c.LeaveForTheMap();
                return false;
            case 1: case 2:                                         // Withdraw / Retreat
                c.DropAway();
                c.PassHours(1);
                ShowPicture(c, 130);
                c.Screen.Text(9, TextFrame.OnPicture);
                return true;
            case 3: case 4:                                         // Losing / Lost
                // Losing to the hunter removes the leader, rather than testing each member as
                // MauledByBeasts does.
                c.Variables.Chosen[0] = c.Leader;
                int victim = c.Leader;
                c.SetStatus(victim, 0);
                c.DeleteMember(victim);
                c.PassHours(1);
                ShowPicture(c, 130);
                c.Screen.Text(11, TextFrame.OnPicture);
                c.LeaveForTheMap();
                return false;
        }
        return false;
    }

    /// <summary>Tree giants: any outcome but victory ends in escape.</summary>
    private static bool FightTheTreeGiants(CardContext c)
    {
        int giants = c.Random(5) + 3;
        switch (c.RunBattle(59, -1, new[] { 62, 1, giants, -1, 0, 0, -1, 0, 0 }))
        {
            case 0:
                c.PassHours(1);
                ShowPicture(c, 100);
                c.Screen.Text(7, TextFrame.OnPicture);
                c.PracticeSkill(-2, 9, 1, 10, 2);
                c.GiveReward(1);
                CloseThePlace(c);
                c.LeaveForTheMap();
                break;
            // Every result other than victory ends in escape: the away members rejoin and target
            // -2 is injured. Because this method always returns false, the loop in DisturbTheAltar
            // runs it once.
            case 1: case 2: case 3: case 4:
                c.RejoinAway();
                c.Injure(-2, 4, 8, 12);
                c.PassHours(1);
                ShowPicture(c, CirclePicture);
                c.Screen.Text(19, TextFrame.OnPicture);
                c.LeaveForTheMap();
                break;
        }
        return false;
    }
}
