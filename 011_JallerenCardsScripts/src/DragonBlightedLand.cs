/*
 * Runs one visit to this card: it shows the scene, writes a random flag through Events.Update,
 * then rolls a scare whose range grows with the fact value read for DragonQuest and applies that
 * outcome. Outcomes include wearing down item quality, spoiling potions, lowering an attribute or
 * starting a battle. Most of them set c.Next to 12, and Run then returns that card. The five-entry
 * menu runs only when c.Next still holds this card's number. The menu entries hand off to helpers
 * for riding away, using a potion, calling on a saint or fighting, and several of them store the
 * member the text refers to in c.Variables.Chosen[0].
 */
namespace Jalleren.Cards.Scripts;

using Jalleren.Core.Characters;
using Jalleren.Core.Events;
using Jalleren.Core.World;

/// <summary>Dragon-blighted Land</summary>
public sealed class DragonBlightedLand : Card
{
    /// <summary>
    /// Also written to c.Next at the start of Run; if it is still there after the scare, Run shows
    /// the menu instead of leaving.
    /// </summary>
    public const int CardNumber = 151;

    private const string MsgName = "$Drago01";
    private const int Picture = 286;
    private const int WastePicture = 237;
    /// <summary>
    /// Passed to Events.FactValueAnywhere; the value it yields picks the scare range in Run and the
    /// size of item wear.
    /// </summary>
    private const int DragonQuest = 4;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        c.Screen.Show(MsgName, PictureNames.Of(Picture));

        // Works as a marker: any branch below that points c.Next elsewhere makes Run return early
        // without the menu.
        c.Next = CardNumber;
        var menu = Menu(c);
        // Menu entries 0 and 4 start enabled, and entry 1 is only shown; it becomes selectable
        // just below when PartyGet(5) is nonzero.
        menu.Enable(0, 4);
        menu[1] = OptionState.Shown;

        c.State.CurrentLocation = -1;
        if (c.PartyGet(5) != 0)
        {
            menu[1] = OptionState.Enabled;
        }

        var dragonQuestState = c.Events.FactValueAnywhere(DragonQuest, 1);
        var flag = c.Random(2);
        c.Events.Update(-1, -1, 28, 1, flag, 4 /*DragonQuest*/, EventUpdate.Set);

        // A state below 2 draws from Random(3), so only the early cases are reachable, and a state
        // of 2 or 3 draws from Random(8). From 4 up, 3 is added to Random(10), so cases 0 to 2 can
        // no longer occur and the cases 10, 11 and default become reachable.
        var scareRoll = dragonQuestState < 2 ? c.Random(3) :
            dragonQuestState < 4 ? c.Random(8) :
            c.Random(10) + 3;

        // Every case except 7, 10, 11 and default sets c.Next to 12 and so skips the menu. Case 7
        // leaves the menu in play only when its battle returns a result outside 0 to 4.
        switch (scareRoll)
        {
            case 0:
                c.Screen.Text(0, TextFrame.OnPicture);
                c.Next = 12;
                break;
            case 1:
                ShowPicture(c, 287);
                c.Screen.Text(1, TextFrame.OnPicture);
                c.Next = 12;
                break;
            case 2:
                c.Screen.Text(2, TextFrame.OnPicture);
                c.Next = 12;
                break;
            case 3:
                ShowPicture(c, WastePicture);
                c.Screen.Text(3, TextFrame.OnPicture);
                // Wears every item type up to 107 except 23 to 25 and 64 to 66. Each item loses
                // Random(state + 1) quality, so a state of 3 means Random(4) per item.
                Wear(c, type => type is not ((>= 23 and <= 25) or (>= 64 and <= 66))
                                && type <= 107,
                    dragonQuestState + 1);
                c.Next = 12;
                break;
            case 4:
                ShowPicture(c, 287);
                c.Screen.Text(4, TextFrame.OnPicture);
                // Wears only types 67 to 84, with one more point of range than case 3.
                Wear(c, type => type is >= 67 and <= 84,
                    dragonQuestState + 2);
                c.Next = 12;
                break;
            case 5:
                // When no potion was spoiled, falls back to wear on item types below 67 and shows
                // the same text as case 3.
                if (!SpoilThePotions(c))
                {
                    ShowPicture(c, WastePicture);
                    c.Screen.Text(3, TextFrame.OnPicture);
                    Wear(c, type => type < 67, dragonQuestState + 1);
                }
                else
                {
                    ShowPicture(c, 332);
                    c.Screen.Text(5, TextFrame.OnPicture);
                }
                c.Next = 12;
                break;
            case 6:
                ShowPicture(c, WastePicture);
                c.Screen.Text(6, TextFrame.OnPicture);
                PollutedSouls(c);
                c.Next = 12;
                break;
            case 7:
                ShowPicture(c, WastePicture);
                c.Screen.Text(7, TextFrame.OnPicture);
                RuinedOutlaws(c);
                break;
            case 8:
                // The skill value returned here is dropped; c.BestMember, read right after it,
                // becomes the member the text names.
                c.PartyMaxSkill(8);
                c.Variables.Chosen[0] = c.BestMember;
                ShowPicture(c, WastePicture);
                c.Screen.Text(8, TextFrame.OnPicture);
                c.Next = 12;
                break;
            case 9:
                ShowPicture(c, 122);
                c.Screen.Text(9, TextFrame.OnPicture);
                c.Next = 12;
                break;
            case 10:
                ShowPicture(c, WastePicture);
                // Shows no text here, and the menu runs with option block 10.
                c.OptionsBlock = 10;
                break;
            case 11:
                ShowPicture(c, 226);
                c.OptionsBlock = 11;
                break;
            default:
            {
                ShowPicture(c, 226);
                c.OptionsBlock = 12;
                break;
            }
        }

        // The potion and saint menu entries offer these lists. UseAPotion and CallOnASaint index
        // them by menu slot, and CallOnASaint names the saints in this same order.
        c.SetCardItems(new[] { 103, 100 });
        c.SetCardSaints(new[] { 23, 29, 108 });

        // The potion and saint entries take their state from whether the party can use anything in
        // those lists.
        menu[2] = c.ItemsUsable();
        menu[3] = c.SaintsUsable();

        if (c.Next != CardNumber)
        {
            return c.Next;
        }

        // Entry 0 averages attribute 5 and skill 11 for argument -1 and clamps the result to 0 to
        // 99, so 60 and 41 give 50. Entry 1 uses RidingChance, entry 2 uses PotionHint for the
        // hovered member, entry 3 calls on a saint, and entry 4 fights.
        return menu.Run(
        [
            new MenuLine(() => c.Next = 153,
                () => OptionHint.ChanceOf(System.Math.Clamp((c.Attribute(-1, 5) + c.Skill(-1, 11)) / 2, 0, 99), c.Leader)),
            new MenuLine(chance => RideAway(c, chance), () => RidingChance(c)),
            new MenuLine(chance => UseAPotion(c, chance), OptionHint.Saying("Select a person and a potion."), () => PotionHint(c, c.MenuMember)),
            new MenuLine(() =>
                {
                    // A false result, where the saint call returned 0, drops the saint entry back
                    // to shown only, so it can't be picked again on this visit.
                    if (!CallOnASaint(c))
                    {
                        menu[3] = OptionState.Shown;
                    }
                },
                OptionHint.Saying("Select a person and a saint."),
                c.SaintPopupHint),
            new MenuLine(() => Fight(c), OptionHint.Saying("It is never easy to fight a dragon"))
        ]);
    }

    /// <summary>
    /// Walks the packs of the five member slots, skipping empty ones. Each matching item draws its
    /// own loss from c.Random(below), and its quality is clamped to 0 to 99, so quality 40 losing 3
    /// becomes 37 and quality 2 losing 5 becomes 0. The with expression makes a copy, so it is
    /// stored back into the pack for the change to stay.
    /// </summary>
    private static void Wear(CardContext c, System.Func<int, bool> affected, int below)
    {
        for (var member = 0; member < 5; member++)
        {
            if (c.Status(member) == CharacterStatus.Empty)
            {
                continue;
            }

            var pack = c.State.Party.Members[member].Pack;
            for (var i = 0; i < pack.Count; i++)
            {
                if (affected(pack[i].Type))
                {
                    var loss = c.Random(below);
                    pack[i] = pack[i] with { Quality = CardContext.ClampRange(0, 99, pack[i].Quality - loss) };
                }
            }
        }
    }

    /// <summary>
    /// Looks only at item types 109 to 131 in non-empty packs. A first Random(100) of 10 or less
    /// takes the item. Otherwise the item is taken if nothing has been spoiled yet or a second roll
    /// is 5 or less, and spoiled becomes true. The method returns false when no such item exists or
    /// each one found was taken by the first roll.
    /// </summary>
    private static bool SpoilThePotions(CardContext c)
    {
        var spoiled = false;
        for (var member = 0; member < 5; member++)
        {
            if (c.Status(member) == CharacterStatus.Empty)
            {
                continue;
            }

            var pack = c.State.Party.Members[member].Pack;
            for (var i = 0; i < pack.Count; i++)
            {
                if (pack[i].Type is < 109 or >= 132)
                {
                    continue;
                }

                if (c.Random(100) <= 10)
                {
                    c.TakeItemAt(member, i);
                }
                else
                {
                    if (c.Random(100) <= 5 || !spoiled)
                    {
                        c.TakeItemAt(member, i);
                    }
                    spoiled = true;
                }
            }
        }

        return spoiled;
    }

    /// <summary>
    /// For each non-empty member, attribute 6 becomes skill 9 when that skill is lower, else half
    /// of attribute 6. For example, attribute 40 with skill 30 gives 30, and attribute 40 with
    /// skill 50 gives 20.
    /// </summary>
    private static void PollutedSouls(CardContext c)
    {
        for (var member = 0; member < c.PartySize; member++)
        {
            if (c.Status(member) == CharacterStatus.Empty)
            {
                continue;
            }

            var attribute = c.Attribute(member, 6);
            var skill = c.Skill(member, 9);
            c.SetAttribute(member, 6, skill >= attribute ? attribute / 2 : skill);
        }
    }

    /// <summary>
    /// Scales the battle by PartyLoreLevel; a lore level of 8 gives level 3, skill Random(4) + 3
    /// and count Random(3) + 5. Results 0 to 2 move the party away after one hour. Results 3 and 4
    /// cost three hours and injure the party. Any other result leaves c.Next as it was, so Run goes
    /// on to the menu.
    /// </summary>
    private static void RuinedOutlaws(CardContext c)
    {
        var level = c.PartyLoreLevel() / 4 + 1;
        var skill = c.Random(4) + c.PartyLoreLevel() / 3 + 1;
        var count = c.Random(3) + c.PartyLoreLevel() / 4 + 3;
        var result = c.RunBattle(63, c.Here, [11, count, skill, 4, level, 1, -1, 0, 0]);
        switch (result)
        {
            case 0:
            case 1:
            case 2:
                c.DropAway();
                ShowPicture(c, Picture);
                c.Screen.Text(15, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = 12;
                break;
            case 3:
            case 4:
                ShowPicture(c, 177);
                c.Screen.Text(16, TextFrame.OnPicture);
                c.PassHours(3);
                c.Injure(-2, 2, 5, 10);
                c.Next = 12;
                break;
        }
    }

    /// <summary>
    /// Averages skill 17 plus the best quality of items with flag 8192 over non-empty slots and
    /// clamps it to 1 to 99; two members scoring 30 + 20 and 40 + 10 give 50. The chance is forced
    /// to 0 when PartyGet(5) is zero.
    /// </summary>
    private static OptionHint RidingChance(CardContext c)
    {
        var total = 0;
        var riders = 0;
        for (var member = 0; member < 5; member++)
        {
            if (c.Status(member) != CharacterStatus.Empty)
            {
                riders++;
                total += c.Skill(member, 17) + c.BestQualityWithFlags(member, 8192u);
            }
        }

        var chance = CardContext.ClampRange(1, 99, total / riders);
        if (c.PartyGet(5) == 0)
        {
            chance = 0;
        }

        return OptionHint.ChanceOf(chance, -2);
    }

    /// <summary>
    /// A Random(100) at or below chance gets the party away in three hours. Each item of type 108
    /// then loses quality, clamped between 1 and one below its old value, so it always drops by at
    /// least one: quality 20 becomes 19 on a roll of 0 and 13 on a roll of 7.
    /// </summary>
    private static void RideAway(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, WastePicture);
            c.Screen.Text(13, TextFrame.OnPicture);
            c.PassHours(3);
            for (var member = 0; member < 5; member++)
            {
                if (c.Status(member) == CharacterStatus.Empty)
                {
                    continue;
                }

                var pack = c.State.Party.Members[member].Pack;
                for (var i = 0; i < pack.Count; i++)
                {
                    if (pack[i].Type == 108)
                    {
                        var quality = pack[i].Quality;
                        pack[i] = pack[i] with { Quality = CardContext.ClampRange(1, quality - 1, quality - c.Random(10)) };
                    }
                }
            }

            c.Next = 12;
            return;
        }

        // On failure, the non-empty member with the lowest riding score goes into Chosen[0] (on a
        // tie, the first in slot order) and loses their flag 8192 items, while the whole party
        // practises skill 17 and is injured.
        var lowest = 1000;
        for (var member = 0; member < c.PartySize; member++)
        {
            if (c.Status(member) == CharacterStatus.Empty)
            {
                continue;
            }

            var riding = c.Skill(member, 17) + c.BestQualityWithFlags(member, 8192u);
            if (riding < lowest)
            {
                lowest = riding;
                c.Variables.Chosen[0] = member;
            }
        }

        ShowPicture(c, WastePicture);
        c.Screen.Text(14, TextFrame.OnPicture);
        c.RemoveItemsWithFlags(c.Variables.Chosen[0], 8192u);
        c.PracticeSkill(-2, 17, 0, 10, 0);
        c.Injure(-2, 2, 5, 20);
        c.PassHours(2);
    }

    /// <summary>
    /// Stores the hovered member in Chosen[0] and averages over every PartySize slot, empty ones
    /// included. When PartyGet(5) is nonzero this is the riding score clamped to 1 to 99. Otherwise
    /// it is the plain, unclamped average of attribute 2, so 30, 50 and 40 give 40.
    /// </summary>
    private static OptionHint PotionHint(CardContext c, int member)
    {
        c.Variables.Chosen[0] = member;
        var total = 0;
        int chance;
        if (c.PartyGet(5) != 0)
        {
            for (var i = 0; i < c.PartySize; i++)
            {
                total += c.Skill(i, 17) + c.BestQualityWithFlags(i, 8192u);
            }
            chance = CardContext.ClampRange(1, 99, total / c.PartySize);
        }
        else
        {
            for (var i = 0; i < c.PartySize; i++)
            {
                total += c.Attribute(i, 2);
            }
            chance = total / c.PartySize;
        }

        return OptionHint.ChanceOf(chance, member);
    }

    /// <summary>
    /// Takes the chosen item from the member before rolling, so the potion is spent whether the
    /// roll succeeds or fails. Success shows text 17 for type 103 and text 18 for any other type.
    /// Failure picks a random slot below PartySize and sets its attribute 0 to 0 and its attribute
    /// 1 to 5.
    /// </summary>
    private static void UseAPotion(CardContext c, int chance)
    {
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, 109);
            c.Screen.Text(c.CardItems[c.MenuSlot] == 103 ? 17 : 18, TextFrame.OnPicture);
            c.PassHours(2);
            c.Next = 12;
            return;
        }

        var victim = c.Random(c.PartySize);
        c.Variables.Chosen[0] = victim;
        c.SetAttribute(victim, 0, 0);
        c.SetAttribute(victim, 1, 5);
        ShowPicture(c, WastePicture);
        c.Screen.Text(19, TextFrame.OnPicture);
        c.PassHours(1);
        c.Next = 12;
    }

    /// <summary>
    /// Puts the chosen saint's name into name slot 1, then invokes the saint. A result of -1
    /// returns true and shows nothing. A nonzero result leaves for card 12, showing text 21 on a
    /// Random(100) of 90 or less and otherwise injuring Chosen[0] and showing text 20. A zero
    /// result injures harder (35 instead of 20), stays on this card and returns false.
    /// </summary>
    private static bool CallOnASaint(CardContext c)
    {
        switch (c.MenuSlot)
        {
            case 0:
                c.NameToSlot(1, 23, 0);
                break;
            case 1:
                c.NameToSlot(1, 29, 0);
                break;
            case 2:
                c.NameToSlot(1, 108, 0);
                break;
        }

        var result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (result == -1)
        {
            return true;
        }

        if (result != 0)
        {
            if (c.Random(100) <= 90)
            {
                c.PassHours(2);
                ShowPicture(c, WastePicture);
                c.Screen.Text(21, TextFrame.OnPicture);
                c.Next = 12;
                return true;
            }

            c.Injure(c.Variables.Chosen[0], 2, 5, 20);
            ShowPicture(c, WastePicture);
            c.Screen.Text(20, TextFrame.OnPicture);
            c.Next = 12;
            return true;
        }

        c.Injure(c.Variables.Chosen[0], 2, 5, 35);
        ShowPicture(c, WastePicture);
        c.Screen.Text(22, TextFrame.OnPicture);
        return false;
    }

    /// <summary>
    /// Sums each slot's best weapon skill and attribute 1, then injures the party and passes an
    /// hour whatever the outcome. A Random(500) at or below the sum shows text 23, so a total of
    /// 320 wins on any roll up to 320; a higher roll shows text 24.
    /// </summary>
    private static void Fight(CardContext c)
    {
        var weaponSkill = 0;
        var strength = 0;
        for (var member = 0; member < c.PartySize; member++)
        {
            weaponSkill += c.BestWeaponSkill(member);
            strength += c.Attribute(member, 1);
        }

        var roll = c.Random(500);
        c.PassHours(1);
        c.Injure(-2, 2, 5, 10);
        if (weaponSkill + strength < roll)
        {
            ShowPicture(c, WastePicture);
            c.Screen.Text(24, TextFrame.OnPicture);
        }
        else
        {
            ShowPicture(c, 287);
            c.Screen.Text(23, TextFrame.OnPicture);
        }

        c.Next = 12;
    }
}
