/*
 * Runs a pit trap inside the mine. The party has six ways out: climb, wait, call on a saint, use a
 * potion, form a human pyramid, or dig. A winning roll sets c.Next to StartBattle with
 * BattleSetup.Mode 1. A failed climb, a saint result of 0, or a failed pyramid closes that option
 * and keeps the party here, while waiting or a failed dig moves the party to the dwarf cells card.
 * The menu is kept in a field so that CloseOption can change option states while the menu is
 * running. Every action is wrapped by Round, which chooses a new member for Chosen[0] whenever the
 * party stays on this card.
 */
using System;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

public sealed class MinePitTrap_MineP00 : Card
{
    public const int CardNumber = 48;

    private const int Picture = 211;
    private const int DwarfCells = 91;
    private const int StartBattle = -2;

    private const int ClimberOption = 0;
    private const int SaintOption = 2;
    private const int PyramidOption = 4;

    private CardMenu _menu;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);

        // With fewer than three members present, the pyramid option is only Shown.
        var pyramidState = c.PresentCount() < 3 ? OptionState.Shown : OptionState.Enabled;

        // The return value is not used here. The call comes just before BestMember is copied into
        // Chosen[0], the same pairing that ClimberChance and Round use.
        c.PartyMaxEffectiveAgility();
        c.Variables.Chosen[0] = c.BestMember;

        // UseAPotion reads these lists by MenuSlot: slot 0 is item 104 and slot 1 is item 102.
        // CallUponASaint reads the saints by MenuEntrySlot.
        c.SetCardItems([104, 102]);
        c.SetCardSaints([35, 63, 108, 114]);

        var hasItem = c.ItemsUsable();
        var hasSaint = c.SaintsUsable();

        _menu = Menu(c, ClimberOption);
        _menu.Enable([0, 1, 2, 3, 4, 5]);
        _menu[2] = hasSaint;
        _menu[3] = hasItem;
        _menu[4] = pyramidState;

        c.Next = Number;

        return _menu.Run(
        [
            Round(c,
                chance => Climb(c, chance),
                () => ClimberChance(c)),

            Round(c,
                () => WaitForYourDoom(c),
                OptionHint.Saying("You can always encounter the unknown", StartBattle)),

            Round(c,
                _ => CallUponASaint(c),
                OptionHint.Saying("Select a person and a saint.", StartBattle),
                () => SaintHint(c)),

            Round(c,
                chance => UseAPotion(c, chance),
                OptionHint.Saying("Select a person and a potion.", StartBattle),
                () => PotionHint(c, c.MenuSlot)),

            Round(c,
                chance => HumanPyramid(c, chance),
                () => PyramidChance(c)),

            Round(c,
                chance => DigOut(c, chance),
                () => DigChance(c)),
        ]);
    }

    /// <summary>
    /// Both overloads run the action first. They then re-pick Chosen[0] only if c.Next still points
    /// to this card, so an action that leaves the card keeps its chosen member.
    /// </summary>
    private static MenuLine Round(CardContext c, Action action, Func<OptionHint> hint) =>
        new(() =>
        {
            action();

            if (c.Next != CardNumber)
                return;

            c.PartyMaxEffectiveAgility();
            c.Variables.Chosen[0] = c.BestMember;
        }, hint);

    private static MenuLine Round(CardContext c, Action<int> action, Func<OptionHint> hint, Func<OptionHint> popup = null) =>
        new(chance =>
        {
            action(chance);

            if (c.Next != CardNumber)
                return;

            c.PartyMaxEffectiveAgility();
            c.Variables.Chosen[0] = c.BestMember;
        }, hint, popup);

    /// <summary>
    /// Closing an option sets it to Shown, so it stays visible for the rest of this visit.
    /// </summary>
    private void CloseOption(int option) => _menu[option] = OptionState.Shown;

    private static OptionHint ClimberChance(CardContext c)
    {
        var best = c.PartyMaxEffectiveAgility();
        c.Variables.Chosen[0] = c.BestMember;
        return OptionHint.ChanceOf(best, c.BestMember);
    }

    private void Climb(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(1, TextFrame.OnPicture);
            c.BattleSetup.Mode = 1;
            c.Next = StartBattle;
            return;
        }

        // A failed climb adds Random(10) + 1 to attribute 0 of the climber in Chosen[0]. The climb
        // option is then closed.
        c.AddAttribute(c.Variables.Chosen[0], 0, c.Random(10) + 1);
        c.Screen.Text(2, TextFrame.OnPicture);
        CloseOption(ClimberOption);
        c.Next = CardNumber;
    }

    private static void WaitForYourDoom(CardContext c)
    {
        // Waiting uses up Random(6) hours before moving to the dwarf cells.
        c.PassHours(c.Random(6));
        c.Next = DwarfCells;
    }

    private static OptionHint SaintHint(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;

        var saint = c.CardSaints[c.MenuEntrySlot];
        var low = c.SaintChanceLow(c.MenuMember, saint);

        // The hint text covers the range between the saint's low and high chances for the selected
        // member.
        return OptionHint.Say(c.ChanceText(low, c.SaintChanceHigh(c.MenuMember, saint)), StartBattle);
    }

    private void CallUponASaint(CardContext c)
    {
        var result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);

        switch (result)
        {
            // A result of -1 leaves c.Next unchanged and does not close the option.
            case -1:
                return;

            case 0:
                CloseOption(SaintOption);
                return;

            default:
                switch (c.MenuSlot)
                {
                    case 0 or 1 or 2:
                        c.Screen.Text(3, TextFrame.OnPicture);
                        break;

                    case 3:
                        c.Screen.Text(4, TextFrame.OnPicture);
                        break;

                    // For menu slots above 3, a successful saint leaves c.Next unchanged and shows
                    // no text.
                    default:
                        return;
                }

                c.BattleSetup.Mode = 1;
                c.Next = StartBattle;
                return;
        }
    }

    private static OptionHint PotionHint(CardContext c, int slot)
    {
        c.Variables.Chosen[0] = c.MenuMember;

        // Slot 0 is presented as certain. Slot 1's chance is the party's average attribute 2 plus
        // 40, and any other slot gets a fixed text.
        return slot switch
        {
            0 => OptionHint.Say("Success is assured.", c.MenuMember),
            1 => OptionHint.ChanceOf(c.PartyAverageAttribute(2) + 40, c.MenuMember),
            _ => OptionHint.Say("screwed up.", StartBattle),
        };
    }

    private void UseAPotion(CardContext c, int chance)
    {
        // The item is removed before its effect is applied. For slots other than 0 and 1, it is
        // used up with no further effect and c.Next stays as it was.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);

        switch (c.MenuSlot)
        {
            case 0:
                c.Screen.Text(5, TextFrame.OnPicture);
                c.BattleSetup.Mode = 1;
                c.Next = StartBattle;
                return;

            case 1:
                var endurance = c.Random(10) + 3;
                var agility = c.Random(10) + 3;
                // The injury is applied before the escape roll, so it happens whether or not the
                // roll succeeds.
                c.Injure(StartBattle, agility, endurance, 10);

                // The roll is compared against the chance computed by PotionHint for slot 1.
                if (c.Random(100) <= chance)
                {
                    c.Screen.Text(6, TextFrame.OnPicture);
                    c.BattleSetup.Mode = 1;
                    c.Next = StartBattle;
                }
                else
                {
                    c.Screen.Text(7, TextFrame.OnPicture);
                    c.Next = CardNumber;
                }
                return;
        }
    }

    private static OptionHint PyramidChance(CardContext c)
    {
        var leaderAgility = c.PartyAverageAttribute(2);
        var leaderCharisma = c.PartyAverageAttribute(1);
        // The chance is the mean of the two party averages, clamped to 1–99. Averages of 40 and 60
        // give 50.
        var chance = Math.Clamp((leaderAgility + leaderCharisma) / 2, 1, 99);

        return OptionHint.ChanceOf(chance, StartBattle);
    }

    private void HumanPyramid(CardContext c, int chance)
    {
        // The leader is named in the pyramid texts, rather than the agile member picked by Round.
        c.Variables.Chosen[0] = c.Leader;

        if (c.Random(100) <= chance)
        {
            c.Screen.Text(8, TextFrame.OnPicture);
            c.BattleSetup.Mode = 1;
            c.Next = StartBattle;
            return;
        }

        c.Screen.Text(9, TextFrame.OnPicture);
        CloseOption(PyramidOption);
        c.Next = CardNumber;
    }

    private static OptionHint DigChance(CardContext c) =>
        OptionHint.ChanceOf(c.PartyAverageSkill(14), StartBattle);

    private static void DigOut(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            // Success takes Random(4) + 1 hours and practises skill 14 with 1 as its third
            // argument. Failure below uses Random(6) + 1 hours and 0.
            c.PassHours(c.Random(4) + 1);
            c.PracticeSkill(c.Leader, 14, 1, 10, 0);
            c.Screen.Text(10, TextFrame.OnPicture);
            c.BattleSetup.Mode = 1;
            c.Next = StartBattle;
            return;
        }

        c.PassHours(c.Random(6) + 1);
        c.PracticeSkill(c.Leader, 14, 0, 10, 0);
        c.Screen.Text(11, TextFrame.OnPicture);
        c.Next = DwarfCells;
    }
}
