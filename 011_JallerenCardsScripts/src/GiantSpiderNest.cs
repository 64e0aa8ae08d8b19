/*
 * Runs a road encounter with a spider nest. A roll against the best member's attribute 3, skill 18
 * and a random bonus decides whether the party is ambushed or sees the road first, and that result
 * sets which of the ten menu lines start enabled and the menu's Block value. Each menu action
 * either ends the card through LeaveForTheMap or a battle, or rewrites the menu through
 * TheSpidersStrike or ScoutItOut and keeps Next on this card's Number. Block is the state the
 * actions share: 1 means the spiders are upon the party, so failed potions, failed prayers and the
 * fight line start an ambushed battle. With 0 or 2, those failures lead to TheSpidersStrike, and
 * the fight line starts an open battle.
 */
using static Jalleren.Cards.Card;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 274 - a giant spiders' nest by the road.</summary>
public sealed class GiantSpiderNest : Card
{
    private const int SpidersPicture = 359, RoadPicture = 286, CampPicture = 61;
    /// <summary>
    /// Holds the picture chosen in Run, either the road or the spiders, and PrayForDeliverance
    /// redraws it after a failed prayer outside an ambush.
    /// </summary>
    private int _cardPicture;

    public override int Number => 274;

    public override int Run(CardContext c)
    {
        c.PlayMusic(32);
        // Next starts as this card's own Number, so a menu action that does not change it leaves
        // Next on this card.
        c.Next = Number;
        var menu = Menu(c, 0, true);
        c.PartyMaxAttributePlusSkill(3, 18);
        c.Variables.Chosen[0] = c.BestMember;
        // For example, attribute 12, a random 4 and skill 20 give 12 + 4 + 20 / 2 = 26, so a roll
        // above 26 brings the ambush unless event 79 has started.
        int success = c.Attribute(c.BestMember, 3) + c.Random(10) + c.Skill(c.BestMember, 18) / 2;
        if (c.Random(100) > success && !c.Events.Started(79))
        {
            // Ambushed by the spiders.
            menu.Set(OptionState.Enabled, 2, 3, 6, 8);
            // The member picked here by PartyMinMountedAgility goes into Chosen[0], so the ambush
            // text names that member.
            c.PartyMinMountedAgility();
            c.Variables.Chosen[0] = c.BestMember;
            _cardPicture = SpidersPicture;
            Show(c, SpidersPicture);
            menu.Block = 1;
        }
        else
        {
            _cardPicture = RoadPicture;
            Show(c, RoadPicture);
            menu.Set(OptionState.Enabled, 0, 1, 2, 3, 4, 5, 7);
            menu.Block = 0;
        }
        c.SetCardSaints();
        c.SetCardItems(101, 102);
        menu[2] = c.ItemsUsable();
        menu[3] = c.SaintsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();
        // Only slots 0 and 1 get a potion chance, which matches the two items 101 and 102 set
        // above; any other slot goes to EmptyBoxHandler.
        menu.ItemBox = () => c.MenuSlot < 2 ? PotionHint(c) : c.EmptyBoxHandler();
        return menu.Run(
            new MenuLine(_ =>
            {
                TheSpidersStrike(c, menu, c.ItemsUsable());
                c.Next = Number;
            }, Unknown),
            new MenuLine(_ =>
            {
                TheSpidersStrike(c, menu, c.ItemsUsable());
                c.Next = Number;
            }, Unknown),
            new MenuLine(p => ThrowAPotion(c, menu, p),
                () => OptionHint.Say("Select a person and a potion."), () => PotionHint(c)),
            new MenuLine(_ => PrayForDeliverance(c, menu),
                () => OptionHint.Say("Select a person and a saint.")),
            new MenuLine(_ =>
            {
                ShowPicture(c, CampPicture);
                c.Screen.Text(8, TextFrame.OnPicture);
                c.Next = Number;
            }, () => OptionHint.Say("Success is assured.")),
            new MenuLine(p => SneakAround(c, menu, p),
                () => OptionHint.ChanceOf(Math.Clamp(c.PartyAverageSkill(18)
                    + c.PartyAverageEffectiveAgility() * 2 / 3 + 5, 10, 85))),
            new MenuLine(_ => FightTheSpiders(c, menu.Block == 1),
                () => OptionHint.Say("Enter Combat")),
            new MenuLine(p => ScoutItOut(c, menu, p), Unknown),
            new MenuLine(p => RunAway(c, p), () => RunHint(c)),
            new MenuLine(_ => { }, null));
    }

    private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown");

    private static OptionHint PotionHint(CardContext c)
    {
        int holder = c.MenuMember;
        c.Variables.Chosen[0] = holder;
        // MenuSlot 0 adds 4 and any other slot adds 19, so attribute 10, quality 5 and slot 1 give
        // 10 + 5 + 19 = 34.
        int chance = c.Attribute(holder, 3) + c.ItemQuality(holder, c.CardItems[c.MenuEntrySlot]) + (c.MenuSlot == 0 ? 4 : 19);
        return OptionHint.ChanceOf(chance, holder);
    }

    /// <summary>
    /// With PartyGet(5) nonzero, the chance is twice the party's lowest skill 17, held to 25..99,
    /// so a lowest skill of 10 shows 25; otherwise the chance is PartyMinMountedAgility, unclamped.
    /// </summary>
    private static OptionHint RunHint(CardContext c) => OptionHint.ChanceOf(c.PartyGet(5) != 0
        ? Math.Clamp(c.PartyMinSkill(17) * 2, 25, 99)
        : c.PartyMinMountedAgility());

    private static void TheSpidersStrike(CardContext c, CardMenu menu, OptionState potionLine)
    {
        menu.Set(OptionState.Hidden, 0, 1, 4, 5, 7, 9);
        menu[2] = potionLine;
        menu.Set(OptionState.Enabled, 3, 6, 8);
        c.PartyMinMountedAgility();
        c.Variables.Chosen[0] = c.BestMember;
        ShowPicture(c, SpidersPicture);
        menu.Block = 1;
        c.SetCardSaints(74, 103, 107, 121);
        menu[3] = c.SaintsUsable();
    }

    private void ThrowAPotion(CardContext c, CardMenu menu, int chance)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        // The potion is taken before the roll, so it is used up whether the throw works or not.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, 189);
            c.Screen.Text(3, TextFrame.OnPicture);
            c.LeaveForTheMap();
            return;
        }
        // A miss during an ambush goes straight to battle; on the open road it turns into the
        // spiders striking, with the potion line left Shown.
        if (menu.Block == 1)
        {
            c.Screen.Text(14, TextFrame.BlankPage);
            FightTheSpiders(c, ambushed: true);
        }
        else
        {
            TheSpidersStrike(c, menu, OptionState.Shown);
            c.Next = Number;
        }
    }

    private void PrayForDeliverance(CardContext c, CardMenu menu)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int chosen = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 from InvokeSaint ends the action with nothing else changed.
        if (chosen == -1) return;
        if (chosen == 1)
        {
            ShowPicture(c, 289);
            c.Screen.Text(4, TextFrame.OnPicture);
            c.LeaveForTheMap();
        }
        else
        {
            ShowPicture(c, SpidersPicture);
            c.Screen.Text(5, TextFrame.OnPicture);
            if (menu.Block == 1)
            {
                FightTheSpiders(c, ambushed: true);
            }
            else
            {
                // Outside an ambush, the picture from Run is restored and the menu stays as it
                // was.
                ShowPicture(c, _cardPicture);
                c.Next = Number;
            }
        }
    }

    private void SneakAround(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
        {
            // On success the party waits out the hours until 18 and practises skill 18 with 7 as
            // the third argument; on failure one hour passes and 0 is passed instead.
            c.PassHours(c.HoursUntil(18));
            ShowPicture(c, CampPicture);
            c.Screen.Text(6, TextFrame.OnPicture);
            c.PracticeSkill(-2, 18, 7, 10, 0);
            c.LeaveForTheMap();
        }
        else
        {
            c.PassHours(1);
            TheSpidersStrike(c, menu, c.ItemsUsable());
            c.PracticeSkill(-2, 18, 0, 10, 0);
            c.Next = Number;
        }
    }

    private void ScoutItOut(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.PracticeSkill(-2, 18, 7, 10, 0);
            c.PartyMaxSkill(18);
            c.Variables.Chosen[0] = c.BestMember;
            ShowPicture(c, 145);
            // Block 2 is not 1, so after scouting the fight line starts an unambushed battle, and
            // failed potions or prayers call TheSpidersStrike.
            menu.Block = 2;
            menu.Set(OptionState.Hidden, 0, 1, 4, 7, 9);
            menu[2] = c.ItemsUsable();
            menu.Set(OptionState.Enabled, 3, 5, 6, 8);
        }
        else
        {
            TheSpidersStrike(c, menu, c.ItemsUsable());
            c.PracticeSkill(-2, 18, 0, 10, 0);
        }
        c.Next = Number;
    }

    private static void RunAway(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            // Skill 17 is practised only when PartyGet(5) is nonzero, the same test RunHint uses.
            if (c.PartyGet(5) != 0) c.PracticeSkill(-2, 17, 7, 10, 0);
            c.PassHours(3);
            ShowPicture(c, 287);
            c.Screen.Text(9, TextFrame.OnPicture);
            c.LeaveForTheMap();
        }
        else
        {
            if (c.PartyGet(5) != 0) c.PracticeSkill(-2, 17, 0, 10, 0);
            ShowPicture(c, SpidersPicture);
            c.Screen.Text(7, TextFrame.OnPicture);
            FightTheSpiders(c, ambushed: true);
        }
    }

    private static void FightTheSpiders(CardContext c, bool ambushed)
    {
        // Integer division: lore level 12 gives 12 / 5 * 3 = 6, added to Random(3) + 1.
        int spiders = c.Random(3) + c.PartyLoreLevel() / 5 * 3 + 1;
        int[] info = [57, 1, spiders, -1, 0, 0, -1, 0, 0];
        // Battle 48 is used for an ambush and 47 otherwise; any result other than 0 to 4 matches
        // no case and does nothing here.
        switch (c.RunBattle(ambushed ? 48 : 47, -1, info))
        {
            case 0:
                ShowPicture(c, 331);
                c.Screen.Text(11, TextFrame.OnPicture);
                c.PassHours(1);
                c.AdjustReputation(c.NearestCity(c.State.MapPosition.X, c.State.MapPosition.Y), 1, 1);
                c.GiveReward(1);
                c.LeaveForTheMap();
                break;
            // Results 1 and 2 call DropAway, then wait until hour 5 before leaving.
            case 1: case 2:
                c.DropAway();
                ShowPicture(c, CampPicture);
                c.Screen.Text(6, TextFrame.OnPicture);
                c.PassHours(c.HoursUntil(5));
                c.LeaveForTheMap();
                break;
            case 3: case 4:
                // Results 3 and 4 strip items with LoseItems(-2) and remove the member that
                // PartyMinAttribute(1) picks.
                c.LoseItems(-2);
                // Chosen[0] is set before DeleteMember so the text can still name the lost member,
                // who is first marked Unconscious.
                c.PartyMinAttribute(1);
                int chosen = c.BestMember;
                c.SetStatus(chosen, Jalleren.Core.Characters.CharacterStatus.Unconscious);
                c.Variables.Chosen[0] = chosen;
                c.DeleteMember(chosen);
                ShowPicture(c, SpidersPicture);
                c.Screen.Text(10, TextFrame.OnPicture);
                c.PassHours(c.Random(3) + 3);
                c.LeaveForTheMap();
                break;
        }
    }
}
