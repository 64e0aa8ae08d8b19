/*
 * Runs the hold-up card, which behaves differently when the map was left from the road
 * (MapLeaveMode 3) than in town. Run passes an hour, then may return the saved card at once, or
 * start an ambushed fight when a roll beats the party's best attribute 3. Otherwise it builds a
 * seven-line menu whose handlers either escape to State.SavedCard or call Fight. Fight picks a
 * picture and enemy sizes from the party, runs the battle, then adjusts standing, takes items and
 * sets the next card by its result. On the road, both the ambush and the menu paths end at the
 * overland map card.
 */
using System;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// The hold-up, card 36: a gang steps out and demands everything. Hand it all
/// over, talk it round, face it down, call upon a saint, run, throw a potion,
/// or fight. Unless the party is quick enough, the ambush lands and it is a
/// fight at once.
/// </summary>
public sealed class Footpads : Card
{
    public const int CardNumber = 36;

    private const int Picture = 48;
    private const int StreetPicture = 46;
    private const int AlleyPicture = 3;
    private const int ThreatPicture = 177;
    private const int BladePicture = 249;
    private const int PotionPicture = 189; // for the potion throw
    private const int OverlandMap = 12;
    private const int NightEncounter = 60;
    private const int FromTheRoad = 3;
    private const int Spared = 79;
    private const int Rope = 15;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        bool onTheRoad = c.MapLeaveMode == FromTheRoad;
        c.PlayMusic(onTheRoad ? 32 : 31);
        Show(c, Picture);
        // Holds one state per menu entry 0–6, all enabled until the road and usability checks
        // below.
        var state = new OptionState[] { OptionState.Enabled, OptionState.Enabled, OptionState.Enabled, OptionState.Enabled, OptionState.Enabled, OptionState.Enabled, OptionState.Enabled };
        // The hour passes before any early return, so even the skip below costs it.
        c.PassHours(1);
        int bestAgility = c.PartyMaxAttribute(3);
        // Chosen slot 0 starts as the best member, and handlers overwrite it with the leader or
        // the popup member.
        c.Variables.Chosen[0] = (byte)c.BestMember;

        // In town, a saved card of 60 ends this card at once with no menu.
        if (!onTheRoad && c.State.SavedCard == NightEncounter) return c.State.SavedCard;

        // The ambush lands on a roll above the party's best attribute 3, unless the Spared event
        // has started. With a best of 45, rolls of 46 and up land.
        if (c.Random(100) > bestAgility && !c.Events.Started(Spared))
        {
            // The ambush lands.
            if (onTheRoad) c.Screen.Text(0, TextFrame.OnPicture);
            Fight(c, true);
            if (onTheRoad)
            {
                // Location -1 and the overland map as saved card are set after the fight, and that
                // saved card is what is returned.
                c.State.CurrentLocation = -1;
                c.State.SavedCard = OverlandMap;
            }
            return c.State.SavedCard;
        }

        // Menu gets stance 1 in town and 2 on the road. On the road the saint and item lines are
        // hidden.
        int stance = 1;
        if (onTheRoad)
        {
            stance = 2;
            state[3] = OptionState.Hidden;
            state[5] = OptionState.Hidden;
        }

        c.SetCardItems(new[] { 95, 101, 97, 104 });
        c.SetCardSaints(new[] { OverlandMap, 54, 61 });
        // Only lines still enabled are replaced by ItemsUsable or SaintsUsable, so lines hidden on
        // the road stay hidden.
        if (state[5] == OptionState.Enabled) state[5] = c.ItemsUsable();
        if (state[3] == OptionState.Enabled) state[3] = c.SaintsUsable();
        CardMenu menu = Menu(c, stance, true);
        menu.Enable(0, 1, 2, 3, 4, 5, 6);
        for (int i = 0; i <= 6; i++) menu[i] = state[i];
        // c.Next starts as this card. CallUponASaint leaves it so whenever the saint call gives
        // anything but 1.
        c.Next = Number;
        int result = menu.Run(
            // 0 — hand over the goods.
            new MenuLine(choose: () => HandOverTheGoods(c), hint: () => OptionHint.Say("You can always encounter the unknown", c.Leader)),
            // 1 — talk your way out.
            new MenuLine(choose: (i) => TalkYourWayOut(c, i, onTheRoad), hint: () => TalkChance(c, onTheRoad)),
            // 2 — face down the blade.
            new MenuLine(choose: (i) => FaceThemDown(c, i, onTheRoad), hint: () => WeaponChance(c)),
            // 3 — call upon a saint.
            new MenuLine(choose: (_) => CallUponASaint(c, onTheRoad), hint: OptionHint.Saying("Select a person and a saint.", -2), popup: () => SaintChance(c)),
            // 4 — run away.
            new MenuLine(choose: (i) => RunAway(c, i, onTheRoad), hint: () => RunChance(c)),
            // 5 — use an item (off on the road).
            new MenuLine(choose: (_) => ThrowAPotion(c), hint: OptionHint.Saying("Select a person and a potion.", -2), popup: () => PotionHint(c)),
            // 6 — enter combat.
            new MenuLine(choose: () => Fight(c, false), hint: OptionHint.Saying("Enter Combat", -2)));

        // On the road the chosen line's outcome is overridden: location -1, and the overland map
        // as both result and next card.
        if (onTheRoad)
        {
            c.State.CurrentLocation = -1;
            result = OverlandMap;
            c.Next = result;
        }
        return result;
    }

    // On the road the card's own picture holds; in town it's the street.
    private static int StreetPictureFor(bool onTheRoad) => onTheRoad ? Picture : StreetPicture;

    private static void HandOverTheGoods(CardContext c)
    {
        // Every party item is lost first and the rope is added afterwards, so the rope is what
        // remains.
        c.LoseItems(-2);
        c.Screen.Text(3, TextFrame.OnPicture);
        c.AddItem(-2, Rope);
        c.Next = c.State.SavedCard;
    }

    // Talk chance: the mean of skill 10 and skill 16 on the road or skill 18
    // in town, plus the higher of attributes 4 and 5.
    private static OptionHint TalkChance(CardContext c, bool onTheRoad)
    {
        int charisma = c.Attribute(-1, 5);
        int karma = c.Attribute(-1, 4);
        if (karma < charisma) karma = charisma;
        int own = onTheRoad ? c.Skill(-1, 16) : c.Skill(-1, 18);
        // Example: skill 10 of 30 and skill 18 of 20 average (30 + 20) / 2 = 25. Adding the higher
        // attribute, 22, gives 47. The sum is not clamped.
        return OptionHint.ChanceOf((c.Skill(-1, 10) + own) / 2 + karma, c.Leader);
    }

    private void TalkYourWayOut(CardContext c, int chance, bool onTheRoad)
    {
        c.Variables.Chosen[0] = c.Leader;
        if (c.Random(100) <= chance)
        {
            // Success practises the road or town skill used in the chance, then skill 10.
            c.PracticeSkill(c.Leader, onTheRoad ? 16 : 18, 1, 10, -1);
            c.PracticeSkill(c.Leader, 10, 1, 10, -1);
            ShowPicture(c, StreetPictureFor(onTheRoad));
            c.Screen.Text(4, TextFrame.OnPicture);
            c.PassHours(1);
            c.Next = c.State.SavedCard;
        }
        else
        {
            ShowPicture(c, ThreatPicture);
            c.Screen.Text(5, TextFrame.OnPicture);
            Show(c, Picture);
            // Failure shows the threat page and then an ambushed fight.
            Fight(c, true);
        }
    }

    // Blade chance: the best weapon skill.
    private static OptionHint WeaponChance(CardContext c)
    {
        int skill = c.BestWeaponSkill(-1);
        c.Variables.Chosen[0] = c.Leader;
        return OptionHint.ChanceOf(skill, c.Leader);
    }

    private void FaceThemDown(CardContext c, int chance, bool onTheRoad)
    {
        c.Variables.Chosen[0] = c.Leader;
        int heldItem = c.EquippedItem(c.Leader, 0);
        // Writes into name slot 0 the leader's equipped slot-0 item, or 7 when EquippedItem gives
        // -1.
        c.NameToSlot(0, heldItem != -1 ? heldItem : 7, 0);
        if (c.Random(100) <= chance)
        {
            // The return value is dropped, and the next line reads BestSkillFound instead.
            c.BestWeaponSkill(-1);
            c.PracticeSkill(c.Variables.Chosen[0], (byte)c.BestSkillFound, 1, 10, -1);
            ShowPicture(c, StreetPictureFor(onTheRoad));
            c.Screen.Text(6, TextFrame.OnPicture);
            // Success here passes no time, unlike talking or running.
            c.Next = c.State.SavedCard;
        }
        else
        {
            ShowPicture(c, BladePicture);
            c.Screen.Text(7, TextFrame.OnPicture);
            Show(c, Picture);
            Fight(c, true);
        }
    }

    // Saint chance: the chooser's chance with the picked saint.
    private static OptionHint SaintChance(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        // The saint comes from the card's saint list at the popup's entry slot, so SetCardSaints
        // in Run must come first.
        int saint = c.CardSaints[c.MenuEntrySlot];
        int low = c.SaintChanceLow(c.MenuMember, saint);
        return OptionHint.Say(c.ChanceText(low, c.SaintChanceHigh(c.MenuMember, saint)), -2);
    }

    private static void CallUponASaint(CardContext c, bool onTheRoad)
    {
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 returns with nothing shown. Any result other than 1 likewise leaves
        // c.Next at this card.
        if (result == -1) return;
        if (result == 1)
        {
            ShowPicture(c, StreetPictureFor(onTheRoad));
            c.Screen.Text(8, TextFrame.OnPicture);
            c.Next = c.State.SavedCard;
        }
    }

    // Run chance: assured with item 5 in the party, else the party's lowest
    // effective agility plus 5.
    private static OptionHint RunChance(CardContext c)
    {
        if (c.PartyGet(5) == 0) return OptionHint.ChanceOf(c.PartyMinEffectiveAgility() + 5, -2);
        return OptionHint.Say("Success is assured.", -2);
    }

    // With item 5, away clean; without it, a failed sprint is a fight.
    private void RunAway(CardContext c, int chance, bool onTheRoad)
    {
        // With item 5 the escape needs no roll and passes no time. Without it a roll is made and
        // an hour passes either way.
        if (c.PartyGet(5) != 0)
        {
            ShowPicture(c, StreetPictureFor(onTheRoad));
            c.Screen.Text(10, TextFrame.OnPicture);
            c.Next = c.State.SavedCard;
            return;
        }

        if (c.Random(100) <= chance)
        {
            c.PassHours(1);
            ShowPicture(c, StreetPictureFor(onTheRoad));
            c.Screen.Text(11, TextFrame.OnPicture);
            c.Next = c.State.SavedCard;
        }
        else
        {
            c.PassHours(1);
            ShowPicture(c, StreetPictureFor(onTheRoad));
            c.Screen.Text(OverlandMap, TextFrame.OnPicture);
            Show(c, Picture);
            // A failed run ends in an ambushed fight.
            Fight(c, true);
        }
    }

    // Potion: success is assured.
    private static OptionHint PotionHint(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        return OptionHint.Say("Success is assured.", c.MenuMember);
    }

    private static void ThrowAPotion(CardContext c)
    {
        // No roll is made and no item is taken here. The throw always succeeds and costs an hour.
        ShowPicture(c, PotionPicture);
        c.Screen.Text(13, TextFrame.OnPicture);
        c.PassHours(1);
        c.Next = c.State.SavedCard;
    }

    // ------------------------------------------ enemy group and fight ---

    private static void AdjustStanding(CardContext c, int place, int aldermenChange, int folkChange)
    {
        // Forwards to AdjustReputation. Fight passes +1/+5 or -1/-2.
        c.AdjustReputation(place, aldermenChange, folkChange);
    }

    private static void Fight(CardContext c, bool ambushed)
    {
        bool onTheRoad = c.MapLeaveMode == FromTheRoad;
        // Standing changes go to the city nearest the map position on the road, otherwise to the
        // current place.
        int place = onTheRoad ? c.NearestCity(c.State.MapPosition.X, c.State.MapPosition.Y) : c.Here;
        // Each pair of previous cards chooses one picture for an ambush and another otherwise. For
        // example, arriving ambushed from card 9 gives 17.
        int picture = c.State.PreviousCard switch
        {
            6 or 8 => ambushed ? 19 : 20,
            9 or 10 => ambushed ? 17 : 18,
            33 or 34 => ambushed ? 21 : 22,
            _ => ambushed ? 86 : 23,
        };
        // On the road this overrides the choice: 46 when ambushed, otherwise 47.
        if (onTheRoad) picture = ambushed ? StreetPicture : 47;
        // The band is Random(PartyLoreLevel()) raised to at least PresentCount and capped at 8.
        // With three present, draws of 1, 5 and 10 give 3, 5 and 8.
        int band = Math.Clamp(c.Random(c.PartyLoreLevel()), c.PresentCount(), 8);
        // Level grows by one per four lore levels: lore 12 gives 12 / 4 + 1 = 4.
        int level = c.PartyLoreLevel() / 4 + 1;
        int result = c.RunBattle(picture, -1, new[] { 7, level, band, -1, 0, 0, -1, 0, 0 });
        // Any result outside 0–4 matches no case and leaves c.Next as it was.
        switch (result)
        {
            case 0:
                // Result 0 raises standing at the place by 1 and 5. It then shows one of three
                // random pages in town, or always the same page on the road.
                AdjustStanding(c, place, 1, 5);
                ShowPicture(c, onTheRoad ? Picture : AlleyPicture);
                if (onTheRoad)
                {
                    c.Screen.Text(Rope, TextFrame.OnPicture);
                }
                else
                {
                    c.Screen.Text(c.Random(3) switch { 0 => Rope, 1 => 17, _ => 18 }, TextFrame.OnPicture);
                }
                c.Next = c.State.SavedCard;
                break;
            case 1:
            case 2:
                // Results 1 and 2 call RejoinAway and show page 11, the same page as a successful
                // run.
                c.RejoinAway();
                ShowPicture(c, StreetPictureFor(onTheRoad));
                c.Screen.Text(11, TextFrame.OnPicture);
                c.Next = c.State.SavedCard;
                break;
            case 3:
                // Results 3 and 4 both lower standing and strip items, then add the rope back.
                // Only result 3 costs two more hours.
                AdjustStanding(c, place, -1, -2);
                c.LoseItems(-2);
                c.AddItem(-2, Rope);
                ShowPicture(c, Picture);
                c.Screen.Text(16, TextFrame.OnPicture);
                c.Next = c.State.SavedCard;
                c.PassHours(2);
                break;
            case 4:
                AdjustStanding(c, place, -1, -2);
                c.LoseItems(-2);
                ShowPicture(c, onTheRoad ? Picture : ThreatPicture);
                c.Screen.Text(AlleyPicture, TextFrame.OnPicture);
                c.AddItem(-2, Rope);
                c.Next = c.State.SavedCard;
                break;
        }
    }
}
