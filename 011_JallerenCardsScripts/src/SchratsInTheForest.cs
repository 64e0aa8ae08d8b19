/*
 * Runs a road encounter with schrats: a roll against the best member's attribute 3, skill 18 and a
 * random bonus decides whether the party sees the road first or meets the schrats. Block is the
 * state all actions share. A value of 0 means the party is still on the road, and any other value
 * (1 once the schrats come, 2 after scouting, 7 after a failed escape, 13 after the demand for a
 * woman) turns failed pleas, potions and prayers into a battle. Other outcomes rewrite the menu
 * and keep Next on this card, while FightTheSchrats settles battles, partly by whether an able
 * woman is present.
 */
using static Jalleren.Cards.Card;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 275 - a forest clan of schrats blocks the road, wanting a woman.</summary>
public sealed class SchratsInTheForest : Card
{
    private const int RoadPicture = 286, SchratsPicture = 287, OfferPicture = 125, CampPicture = 61;

    public override int Number => 275;

    public override int Run(CardContext c)
    {
        c.PlayMusic(32);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        c.PartyMaxAttributePlusSkill(3, 18);
        int chosen = c.BestMember;
        c.Variables.Chosen[0] = chosen;
        // With attribute 12, a random 5 and skill 16, the total is 12 + 5 + 8 = 25, and a roll of
        // 25 or less shows the road first; here no event check can skip the meeting.
        int success = c.Attribute(chosen, 3) + c.Random(20) + c.Skill(chosen, 18) / 2;
        if (c.Random(100) <= success)
        {
            Show(c, RoadPicture);
            menu.Set(OptionState.Enabled, 0, 1, 2, 3, 4, 5, 7);
            menu.Block = 0;
        }
        else
        {
            menu.Set(OptionState.Enabled, 1, 2, 3, 4, 6, 8);
            c.PartyMinMountedAgility();
            c.Variables.Chosen[0] = c.BestMember;
            Show(c, SchratsPicture);
            menu.Block = 1;
        }
        c.SetCardItems(101, 102, 103);
        menu[2] = c.ItemsUsable();
        c.SetCardSaints(54, CampPicture, 131, 69);
        menu[3] = c.SaintsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();
        return menu.Run(
            new MenuLine(_ => TheSchratsCome(c, menu), Unknown),
            new MenuLine(p => Plead(c, menu, p), () => PleadHint(c)),
            new MenuLine(p => ThrowAPotion(c, menu, p),
                () => OptionHint.Say("Select a person and a potion."), () => PotionHint(c)),
            new MenuLine(_ => PrayForDeliverance(c, menu),
                () => OptionHint.Say("Select a person and a saint.")),
            new MenuLine(_ => Surrender(c, menu), () => OptionHint.Say("Success is assured.")),
            new MenuLine(p => SneakAround(c, menu, p), () => WoodcraftHint(c)),
            new MenuLine(_ => FightTheSchrats(c, menu.Block != 0 ? 1 : 2),
                () => OptionHint.Say("Enter Combat")),
            new MenuLine(p => ScoutThem(c, menu, p), () => WoodcraftHint(c)),
            new MenuLine(p => RunAway(c, menu, p),
                () => OptionHint.ChanceOf(Math.Clamp(c.PartyGet(5) != 0 ? 100 : c.PartyMinEffectiveAgility(), 10, 95))),
            new MenuLine(_ => { }, null));
    }

    private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown");

    /// <summary>
    /// Sneaking and scouting share this hint: average skill 20 and average agility 30 give 20 + 30
    /// * 2 / 3 = 40, held to 5..85.
    /// </summary>
    private static OptionHint WoodcraftHint(CardContext c) => OptionHint.ChanceOf(
        Math.Clamp(c.PartyAverageSkill(18) + c.PartyAverageEffectiveAgility() * 2 / 3, 5, 85));

    private static OptionHint PotionHint(CardContext c)
    {
        int holder = c.MenuMember;
        c.Variables.Chosen[0] = holder;
        int quality = c.ItemQuality(holder, c.CardItems[c.MenuEntrySlot]);
        int attr3 = c.Attribute(holder, 3);
        // Slot 0 adds 19 and slot 1 adds 7, both capped at 95, and any other slot adds 21, capped
        // at 99; attribute 8 and quality 3 in slot 1 give 18.
        int chance = c.MenuSlot switch
        {
            0 => Math.Clamp(attr3 + quality + 19, 1, 95),
            1 => Math.Clamp(attr3 + quality + 7, 1, 95),
            _ => Math.Clamp(attr3 + quality + 21, 1, 99),
        };
        return OptionHint.ChanceOf(chance, holder);
    }

    private static OptionHint PleadHint(CardContext c)
    {
        // With an able woman, the chance is four times the highest attribute 5 among women (14
        // gives 56), and that woman is named.
        if (c.AbleWomen() != 0)
        {
            int womenChance = c.PartyMaxAttributeOfWomen(5) * 4;
            c.Variables.Chosen[0] = c.BestMember;
            return OptionHint.ChanceOf(Math.Clamp(womenChance, 1, 99), c.Variables.Chosen[0]);
        }
        c.PartyMaxAttribute(5);
        int chosen = c.BestMember;
        c.Variables.Chosen[0] = chosen;
        // Without one, the best member by attribute 5 pleads: attribute 14 and skill 10 of value
        // 12 give (7 + 12) / 3 = 6.
        int chance = (c.Attribute(chosen, 5) / 2 + c.Skill(chosen, 10)) / 3;
        return OptionHint.ChanceOf(Math.Clamp(chance, 1, 99), c.Variables.Chosen[0]);
    }

    private void TheSchratsCome(CardContext c, CardMenu menu)
    {
        menu[0] = OptionState.Hidden;
        menu[1] = OptionState.Enabled;
        menu[2] = c.ItemsUsable();
        menu[3] = c.SaintsUsable();
        menu.Set(OptionState.Enabled, 4, 6, 8);
        menu.Set(OptionState.Hidden, 5, 7, 9);
        c.PartyMinMountedAgility();
        c.Variables.Chosen[0] = c.BestMember;
        Show(c, SchratsPicture);
        menu.Block = 1;
        c.Next = Number;
    }

    private void TheSchratsWantAWoman(CardContext c, CardMenu menu)
    {
        menu.Set(OptionState.Hidden, 0, 1);
        menu[2] = c.ItemsUsable();
        menu[3] = c.SaintsUsable();
        menu.Set(OptionState.Enabled, 4, 6, 8);
        menu.Set(OptionState.Hidden, 5, 7, 9);
        if (c.AbleWomen() == 0) menu[4] = OptionState.Shown;
        Show(c, OfferPicture);
        menu.Block = 13;
    }

    private void Plead(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
        {
            TheSchratsWantAWoman(c, menu);
        }
        else if (menu.Block != 0)
        {
            Show(c, OfferPicture);
            c.Screen.Text(8, TextFrame.OnPicture);
            // A failed plea once the schrats are present goes to battle kind 2 (battle 47); on the
            // road it only brings the schrats.
            FightTheSchrats(c, kind: 2);
        }
        else
        {
            TheSchratsCome(c, menu);
        }
    }

    private void ThrowAPotion(CardContext c, CardMenu menu, int chance)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        // The item is taken before the roll, and CardItems[MenuSlot] is read again below to choose
        // the outcome for item 103.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        if (c.Random(100) <= chance)
        {
            if (c.CardItems[c.MenuSlot] == 103)
            {
                Show(c, 332);
                c.Screen.Text(15, TextFrame.OnPicture);
            }
            else
            {
                Show(c, 189);
                c.Screen.Text(3, TextFrame.OnPicture);
            }
            c.LeaveForTheMap();
        }
        else if (menu.Block != 0)
        {
            Show(c, CampPicture);
            c.Screen.Text(14, TextFrame.OnPicture);
            FightTheSchrats(c, kind: 1);
        }
        else
        {
            TheSchratsCome(c, menu);
        }
    }

    private void PrayForDeliverance(CardContext c, CardMenu menu)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int chosen = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (chosen == -1) return;
        if (chosen == 1)
        {
            Show(c, 289);
            c.Screen.Text(4, TextFrame.OnPicture);
            c.LeaveForTheMap();
        }
        else
        {
            Show(c, 16);
            c.Screen.Text(5, TextFrame.OnPicture);
            if (menu.Block != 0) FightTheSchrats(c, kind: 1);
            else TheSchratsCome(c, menu);
        }
    }

    private void Surrender(CardContext c, CardMenu menu)
    {
        if (menu.Block != 0)
        {
            // Surrendering to schrats who are present sets attribute 0 to 1 and attribute 1 to
            // Random(5) + 1 through the -2 target, then calls LoseItems(-2) before leaving; on the
            // road, surrender brings the demand instead.
            c.SetAttribute(-2, 0, 1);
            c.SetAttribute(-2, 1, c.Random(5) + 1);
            c.LoseItems(-2);
            Show(c, OfferPicture);
            c.Screen.Text(10, TextFrame.OnPicture);
            c.LeaveForTheMap();
        }
        else
        {
            TheSchratsWantAWoman(c, menu);
            c.Next = Number;
        }
    }

    private void SneakAround(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
        {
            // On success the party waits until hour 18 and practises skill 18 with 7 as the third
            // argument; failure costs one hour and passes 0.
            c.PassHours(c.HoursUntil(18));
            Show(c, RoadPicture);
            c.Screen.Text(6, TextFrame.OnPicture);
            c.PracticeSkill(-2, 18, 7, 10, 0);
            c.LeaveForTheMap();
        }
        else
        {
            c.PassHours(1);
            TheSchratsCome(c, menu);
            c.PracticeSkill(-2, 18, 0, 10, 0);
        }
    }

    private void ScoutThem(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.PartyMaxSkill(18);
            c.Variables.Chosen[0] = c.BestMember;
            c.PracticeSkill(-2, 18, 7, 10, 0);
            Show(c, RoadPicture);
            // Block 2 keeps the schrats counted as present, so later failures start a battle;
            // sneaking, fighting and running stay enabled, while surrender is hidden.
            menu.Block = 2;
            menu[0] = OptionState.Hidden;
            menu[1] = OptionState.Enabled;
            menu[2] = c.ItemsUsable();
            menu[3] = c.SaintsUsable();
            menu.Set(OptionState.Enabled, 5, 6, 8);
            menu.Set(OptionState.Hidden, 4, 7, 9);
            c.Next = Number;
        }
        else
        {
            TheSchratsCome(c, menu);
            c.PracticeSkill(-2, 18, 0, 10, 0);
        }
    }

    private void RunAway(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
        {
            if (c.PartyGet(5) != 0) c.PracticeSkill(-2, 17, 7, 10, 0);
            c.PassHours(3);
            Show(c, CampPicture);
            c.Screen.Text(9, TextFrame.OnPicture);
            c.LeaveForTheMap();
        }
        else
        {
            if (c.PartyGet(5) != 0) c.PracticeSkill(-2, 17, 0, 10, 0);
            Show(c, 145);
            // A failed escape leaves fighting, potions and prayers, plus pleading on a Random(2)
            // coin flip; Block 7 makes any later failure a battle.
            menu.Block = 7;
            menu[0] = OptionState.Hidden;
            menu[1] = c.Random(2) != 0 ? OptionState.Enabled : OptionState.Hidden;
            menu[2] = c.ItemsUsable();
            menu[3] = c.SaintsUsable();
            menu[6] = OptionState.Enabled;
            menu.Set(OptionState.Hidden, 4, 5, 7, 8, 9);
            c.Next = Number;
        }
    }

    private void FightTheSchrats(CardContext c, int kind)
    {
        int lore = c.PartyLoreLevel();
        // Lore level 9 adds 9 / 4 = 2 schrats to Random(3) + 1, and time is Random(5) + 3, which
        // goes into the info array.
        int time = c.Random(5) + 3;
        int schrats = c.Random(3) + lore / 4 + 1;
        int[] info = [62, schrats, time, -1, 0, 0, -1, 0, 0];
        int result = c.RunBattle(kind == 1 ? 46 : 47, -1, info);
        switch (result)
        {
            case 0:
                // Result 0 passes one hour and raises reputation with the city nearest the map
                // position.
                Show(c, SchratsPicture);
                c.Screen.Text(11, TextFrame.BlankPage);
                c.PassHours(1);
                c.AdjustReputation(c.NearestCity(c.State.MapPosition.X, c.State.MapPosition.Y), 1, 1);
                c.LeaveForTheMap();
                break;
            case 1: case 2:
            {
                // Every Unconscious member in slots 0 to 4 is set Able and counted; if any were,
                // camp text 18 is shown instead of road text 6.
                int captured = 0;
                for (int i = 0; i < 5; i++)
                    if (c.Status(i) == CharacterStatus.Unconscious) { c.SetStatus(i, CharacterStatus.Able); captured++; }
                if (captured != 0) { Show(c, CampPicture); c.Screen.Text(18, TextFrame.OnPicture); }
                else { Show(c, RoadPicture); c.Screen.Text(6, TextFrame.OnPicture); }
                c.PassHours(c.HoursUntil(5));
                c.LeaveForTheMap();
                break;
            }
            case 3: case 4:
            {
                // Freed first, so the loop below, which skips only Unconscious members, treats
                // them like the rest of the party.
                for (int i = 0; i < 5; i++)
                    if (c.Status(i) == CharacterStatus.Unconscious) c.SetStatus(i, CharacterStatus.Able);
                // With an able woman, the one highest in attribute 5 becomes kept and is named;
                // otherwise kept is -1, and the loop below treats every member alike.
                if (c.AbleWomen() != 0)
                {
                    c.PartyMaxAttributeOfWomen(5);
                    c.Variables.Chosen[0] = c.BestMember;
                }
                else
                {
                    c.Variables.Chosen[0] = -1;
                }
                int kept = c.Variables.Chosen[0];
                for (int i = 0; i < 5; i++)
                {
                    // Everyone except the chosen woman and unconscious members keeps items
                    // through KeepItems(i, 20), and attributes 0 and 1 drop to 1.
                    if (c.Status(i) != CharacterStatus.Unconscious && kept != i)
                    {
                        c.KeepItems(i, 20);
                        c.SetAttribute(i, 0, 1);
                        c.SetAttribute(i, 1, 1);
                    }
                }
                // Everyone waits until hour 18. Only a kept member loses items and brings text 10
                // with the offer picture; otherwise camp text 18 is shown.
                c.PassHours(c.HoursUntil(18));
                if (kept != -1)
                {
                    c.LoseItems(kept);
                    Show(c, OfferPicture);
                    c.Screen.Text(10, TextFrame.OnPicture);
                }
                else
                {
                    Show(c, CampPicture);
                    c.Screen.Text(18, TextFrame.OnPicture);
                }
                c.LeaveForTheMap();
                break;
            }
        }
    }
}
