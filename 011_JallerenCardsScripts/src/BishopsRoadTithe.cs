using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

/// <summary>Bishop's road tithe. The party pays the tithe, prays to a saint, pleads its virtue, refuses, rides
/// off or throws a potion. Once the guards draw their weapons, it lays down arms or fights.</summary>
public sealed class BishopsRoadTithe : Card
{
    /// <summary>
    /// Picture numbers shown on the card; ShowCard records whichever one was shown last.
    /// </summary>
    private const int BishopPicture = 244;
    private const int ClerkPicture = 243;
    private const int GuardsPicture = 33;

    /// <summary>
    /// Holds the last picture passed to ShowCard, so PleadYourVirtue can restore it after showing
    /// other pictures.
    /// </summary>
    private int _cardPicture;

    public override int Number => 264;

    public override int Run(CardContext c)
    {
        ShowCard(c, BishopPicture);
        // By default the card replays itself after a choice. Options that end the encounter either
        // call LeaveForTheMap or set Next to 12.
        c.Next = Number;

        var m = Menu(c);
        // Options 6 and 7 start disabled; only TheGuardsDrawWeapons enables them.
        m.Set(OptionState.Enabled, 0, 1, 2, 3, 4, 5);

        c.State.SavedCard2 = 0;
        // The leader is the default subject of the card's texts until a member's choice changes
        // it.
        c.Variables.Chosen[0] = c.Leader;

        var purse = c.State.Party.Purse.TotalPfennigs;
        // a nearly empty purse ends the card at once
        if (purse <= 10)
        {
            // With 10 pfennigs or less, the card shows text 16 and returns 12 without building the
            // tithe or running the menu.
            c.Screen.Text(16, TextFrame.OnPicture);
            c.State.CurrentLocation = -1;
            return 12;
        }

        // a fiftieth of the purse plus a hundredth of the bank notes, 1 to 9999 pfennigs, at most half the purse
        var tithe = Money.From(0, 0, (int)System.Math.Clamp(purse / 50 + c.State.Party.BankNotes.TotalPfennigs / 100, 1, 9999));
        // The purse is at least 11 here, so the cap is at least 5. For example, a purse of 20 with
        // 10000 in notes gives 100, which is cut to 10.
        if (purse / 2 <= tithe.TotalPfennigs)
            tithe = Money.From(0, 0, (ushort)(purse / 2));
        c.Variables.Money[0] = tithe;

        // Refuse, RideOff and ThrowAPotion set other blocks before the card replays.
        m.Block = 0;
        c.SetCardItems(101, 102);
        c.SetCardSaints(61, 78);
        // Option 5 needs one of items 101 or 102, and option 1 needs one of saints 61 or 78.
        // Otherwise the option gets whatever state these calls return.
        m[5] = c.ItemsUsable();
        m[1] = c.SaintsUsable();
        m.Popup = c.SaintPopupChanceHint;
        m.OnChoice = () => c.Variables.Chosen[0] = c.Leader; // back to the leader after a member's choice

        // Lines are indexed by option number. Actions that take p treat it as their success
        // chance.
        return m.Run(
            new MenuLine(_ => PayTheTithe(c, tithe), () => OptionHint.Say("Success is assured.", -2)),      // 0: pay the tithe
            new MenuLine(_ => PrayForAid(c, m), () => OptionHint.Say("Select a person and a saint.", -2)),  // 1: pray to the saints
            new MenuLine(p => PleadYourVirtue(c, m, p),                                                   // 2: plead virtue
                () => OptionHint.ChanceOf(System.Math.Clamp(c.PartyAverageSkill(9) + c.Skill(-1, 10) / 2, 0, 100), c.Leader)),
            new MenuLine(_ => Refuse(c, m), Unknown),                                                     // 3: refuse
            new MenuLine(p => RideOff(c, m, p), () => EscapeHint(c)),                                     // 4: ride off
            new MenuLine(p => ThrowAPotion(c, m, p),                                                      // 5: throw a potion
                () => OptionHint.Say("Select a person and a potion.", -2), () => PotionHint(c)),
            new MenuLine(_ => Submit(c), () => OptionHint.Say("Success is assured.", -2)),                // 6: lay down arms
            new MenuLine(_ => FightTheGuard(c), () => OptionHint.Say("Enter Combat", -2)),                // 7: draw the weapons and fight
            new MenuLine(_ => { }),                                                                        // 8
            new MenuLine(_ => { })                                                                         // 9
        );
    }

    private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown", -2);

    /// <summary>Shows the card picture and remembers it, so it can be put back after another picture.</summary>
    private void ShowCard(CardContext c, int picture) { _cardPicture = picture; Show(c, picture); }

    // "throw a potion" option's chance for the chosen member: from the party's lowest mounted agility and the
    // potion's quality, or a fixed chance when PartyGet(5) is set
    private static OptionHint PotionHint(CardContext c)
    {
        var m = c.MenuMember;
        // The hovered member becomes the subject of the texts. OnChoice resets it to the leader
        // after the choice.
        c.Variables.Chosen[0] = m;
        int p;
        // The first potion slot adds 1 and clamps to 1..99. Other slots add 10 and clamp to
        // 10..95. For example, agility 40 and quality 20 give 61 or 70.
        if (c.PartyGet(5) != 0) p = c.MenuSlot == 0 ? 99 : 95;
        else p = c.MenuSlot == 0
            ? System.Math.Clamp(c.PartyMinMountedAgility() + c.ItemQuality(m, c.CardItems[c.MenuEntrySlot]) + 1, 1, 99)
            : System.Math.Clamp(c.PartyMinMountedAgility() + c.ItemQuality(m, c.CardItems[c.MenuEntrySlot]) + 10, 10, 95);
        return OptionHint.ChanceOf(p, m);
    }

    // "ride off" option's chance: 0 when PartyGet(5) is not set, else the party's lowest mounted agility plus
    // half the best member's skill 17
    private static OptionHint EscapeHint(CardContext c)
    {
        // For example, a lowest mounted agility of 30 and a best skill 17 of 40 give 30 + 40/2 =
        // 50.
        int p = c.PartyMinMountedAgility() + c.Skill(c.BestMember, 17) / 2;
        if (c.PartyGet(5) == 0) p = 0;
        return OptionHint.ChanceOf(System.Math.Clamp(p, 0, 99), -2);
    }

    private void PayTheTithe(CardContext c, Money tithe)
    {
        // The tithe is never more than half a purse above 10, so this cannot take the purse below
        // half.
        c.State.Party.Purse = c.State.Party.Purse.Subtract(tithe);
        ShowCard(c, ClerkPicture);
        c.Screen.Text(1, TextFrame.OnPicture);
        c.LeaveForTheMap();
    }

    private static void PrayForAid(CardContext c, CardMenu m)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int r = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 leaves the menu and the card state untouched.
        if (r == -1) return;
        if (r == 1)
        {
            c.Screen.Text(2, TextFrame.OnPicture);
            c.LeaveForTheMap();
            return;
        }
        // unsuccessful: the saints can't be asked again, the card comes back
        m[1] = OptionState.Shown;
        c.Next = 264;
    }

    private void PleadYourVirtue(CardContext c, CardMenu m, int chance)
    {
        Show(c, 358);
        // Picture 358 is shown before the roll on both outcomes. Success trains the leader's skill
        // 10.
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, ClerkPicture);
            c.Screen.Text(13, TextFrame.OnPicture);
            c.PracticeSkill(c.Leader, 10, 7, 10, 0);
            c.LeaveForTheMap();
            return;
        }
        // refused: pleading can't be tried again, then back to the card's own picture
        m[2] = OptionState.Shown;
        ShowPicture(c, ClerkPicture);
        c.Screen.Text(14, TextFrame.OnPicture);
        c.Next = 264;
        // Restores the picture from before the plea, which may be the guards if they were already
        // shown.
        Show(c, _cardPicture);
    }

    // the guards draw their weapons: only laying down arms or fighting is left
    private static void TheGuardsDrawWeapons(CardContext c, CardMenu m)
    {
        m.Set(OptionState.Enabled, 6, 7);
        m.Set(OptionState.Hidden, 0, 1, 2, 3, 4, 5, 8, 9); // the other options go away
    }

    private void Refuse(CardContext c, CardMenu m)
    {
        // The options are switched before the guards' picture goes up, so the replayed card offers
        // only options 6 and 7.
        TheGuardsDrawWeapons(c, m);
        ShowCard(c, GuardsPicture);
        m.Block = 4;
        c.Next = 264;
    }


    private void RideOff(CardContext c, CardMenu m, int chance)
    {
        TheGuardsDrawWeapons(c, m);
        // A zero chance skips the roll entirely: the guards block the way and the card replays
        // with block 7.
        if (chance == 0)
        {
            ShowCard(c, GuardsPicture);
            m.Block = 7;
        }
        else
        {
            if (c.Random(100) <= chance)
            {
                ShowCard(c, 287);
                c.Screen.Text(5, TextFrame.OnPicture);
                // Skill 17 is practised on both outcomes, with 1 on escape and 0 on failure.
                c.PracticeSkill(-2, 17, 1, 10, 0);
                c.LeaveForTheMap();
                return;
            }
            ShowCard(c, 286);
            m.Block = 6;
            c.PracticeSkill(-2, 17, 0, 10, 0);
        }
        c.Next = 264;
    }

    private void ThrowAPotion(CardContext c, CardMenu m, int chance)
    {
        // the potion is used up either way
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        if (c.Random(100) <= chance)
        {
            ShowCard(c, 189);
            c.Screen.Text(9, TextFrame.OnPicture);
            c.LeaveForTheMap();
            return;
        }
        // The guards only draw their weapons if the potion fails.
        TheGuardsDrawWeapons(c, m);
        ShowCard(c, GuardsPicture);
        m.Block = 10;
        c.Next = 264;
    }

    private void Submit(CardContext c) // lay down your arms
    {
        // The party loses its items and two hours pass. Next is then set to 12 instead of calling
        // LeaveForTheMap.
        c.LoseItems(-2);
        ShowCard(c, 177);
        c.Screen.Text(8, TextFrame.OnPicture);
        c.PassHours(2);
        c.Next = 12;
    }

    private void FightTheGuard(CardContext c)
    {
        var skill = c.PartyLoreLevel();
        // For example, a lore level of 8 gives 2 + 2..4 men-at-arms, 8 % 3 + 2 = 4, and 3 because
        // 8 > 6.
        var n = c.Random(2) + 4; // 4-5 guards
        var m = c.Random(3) + skill / 4 + 2; // more men-at-arms with the party's lore
        int result = c.RunBattle(46, -1, new[]
        {
            3, m, n, GuardsPicture, skill % 3 + 2, skill > 6 ? 3 : 2, -1, 0, 0
        });
        switch (result)
        {
            case 0: // you won!
                c.PassHours(1);
                // rep −10/−20
                c.AdjustReputation(c.NearestCity(c.State.MapPosition.X, c.State.MapPosition.Y), -10, -20);
                ShowCard(c, 286);
                c.Screen.Text(11, TextFrame.OnPicture);
                c.LeaveForTheMap();
                break;
            case 1 or 2:
                // Only unconscious members are set able and lose their items. Everyone else keeps
                // theirs.
                for (int i = 0; i < c.PartySize; i++)
                    if (c.Status(i) == CharacterStatus.Unconscious)
                    {
                        c.SetStatus(i, CharacterStatus.Able);
                        c.LoseItems(i);
                    }

                ShowCard(c, 61);
                c.Screen.Text(15, TextFrame.OnPicture);
                c.LeaveForTheMap();
                break;
            case 3:
                c.PassHours(c.Random(3) + 3);
                c.LoseItems(-2);
                ShowCard(c, 145);
                c.Screen.Text(12, TextFrame.OnPicture);
                c.LeaveForTheMap();
                break;
            case 4:
                c.PassHours(1);
                c.LoseItems(-2);
                ShowCard(c, 177);
                c.Screen.Text(8, TextFrame.OnPicture);
                c.LeaveForTheMap();
                break;
        }

        // after the fight every member present loses some skill and attribute points
        for (int i = 0; i < c.PartySize; i++)
            if (c.Status(i) != default(CharacterStatus))
            {
                c.AddSkill(i, 9, -2);
                c.AddAttribute(i, 6, -25);
            }
    }
}
