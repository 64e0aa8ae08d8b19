/*
 * Runs card 311, a tilting floor trap. If TrapDisarmedFact, recorded by HallOfHorns, exists
 * anywhere, the party passes with text 0 and Retreat. Otherwise a menu offers leaping, disarming,
 * jamming with a potion or praying. Success goes through Across with the do-nothing code, while a
 * failed leap, disarm or prayer sends Next to the DungeonCell card, 305.
 */
using System;

namespace Jalleren.Cards.Scripts;

public sealed class TiltingFloorTrap : Card
{
    private const int Picture = 178;
    private const int TiltingPicture = 188;
    private const int FallPicture = 164;
    private const int TrapDisarmedFact = 27;
    private const int DungeonCell = 305;
    private const int UnusedLineCard = 98;

    public override int Number => 311;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        // The tag 1 and fact 27 match the event created by HallOfHorns when its stag horns are
        // twisted.
        if (c.Events.FactAnywhere(1, TrapDisarmedFact))
        {
            c.Screen.Text(0, TextFrame.OnPicture);
            c.BattleMode = BattleMode.Retreat;
            // Next is set and returned here, so no menu is built on this path.
            return c.Next = CardEventClear.DoNothing;
        }

        ShowPicture(c, TiltingPicture);

        c.Next = Number;
        CardMenu menu = Menu(c, 1, true);
        menu.Enable(0, 1, 2, 3, 4);
        c.SetCardItems(104, 102, 99, 103);
        // Slot 2 holds -1, so MenuEntrySlot 2 passes -1 to InvokeSaint.
        c.SetCardSaints(89, 97, -1, 21);
        menu[2] = c.ItemsUsable();
        menu[3] = c.SaintsUsable();

        Func<OptionHint> stranger = OptionHint.Saying("You can always encounter the unknown");
        return menu.Run(
            new MenuLine(chance => Leap(c, chance),
                () => OptionHint.ChanceOf(c.PartyMinEffectiveAgility(), c.BestMember)),
            new MenuLine(chance => Disarm(c, chance),
                () => OptionHint.ChanceOf(c.PartyMaxSkill((int)Core.Characters.Skill.Artifice) / 2, c.BestMember)),
            new MenuLine(_ => JamItWithAPotion(c),
                OptionHint.Saying("Select a person and a potion."),
                () => c.MemberPopupHint("You can always encounter the unknown")),
            new MenuLine(_ => Pray(c),
                OptionHint.Saying("Select a person and a saint."), c.SaintPopupChanceHint),
            new MenuLine(_ => RepeatOpening(c), stranger),
            new MenuLine(_ => RepeatOpening(c), stranger),
            new MenuLine(_ => RepeatOpening(c), stranger),
            new MenuLine(_ => RepeatOpening(c), stranger),
            new MenuLine(_ => RepeatOpening(c), stranger),
            new MenuLine(_ => RepeatOpening(c), stranger));
    }

    private static void Across(CardContext c, int battleMode)
    {
        // Only a leap passes with Normal. Disarming, a potion and a prayer all pass with Retreat.
        c.BattleMode = battleMode;
        c.Next = CardEventClear.DoNothing;
    }

    private static void Leap(CardContext c, int chance)
    {
        // This is a strict comparison, so a roll equal to the chance fails, and a chance of 0 can
        // never succeed.
        if (c.Random(100) < chance)
        {
            c.Screen.Text(2, TextFrame.OnPicture);
            Across(c, BattleMode.Normal);
            return;
        }

        ShowPicture(c, FallPicture);
        c.Screen.Text(3, TextFrame.OnPicture);
        c.Next = DungeonCell;
    }

    private static void Disarm(CardContext c, int chance)
    {
        if (c.Random(100) < chance)
        {
            ShowPicture(c, Picture);
            c.Screen.Text(4, TextFrame.OnPicture);
            Across(c, BattleMode.Retreat);
            return;
        }

        c.Screen.Text(5, TextFrame.OnPicture);
        c.Next = DungeonCell;
    }

    private static void JamItWithAPotion(CardContext c)
    {
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        ShowPicture(c, Picture);
        c.Screen.Text(6, TextFrame.OnPicture);
        Across(c, BattleMode.Retreat);
    }

    private static void Pray(CardContext c)
    {
        // A -1 result returns with Next still on this card. A zero result falls into the cell, the
        // same as a failed leap.
        int saintEffect = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (saintEffect == -1)
            return;

        if (saintEffect == 0)
        {
            ShowPicture(c, FallPicture);
            c.Screen.Text(8, TextFrame.OnPicture);
            c.Next = DungeonCell;
            return;
        }

        c.Screen.Text(7, TextFrame.OnPicture);
        Across(c, BattleMode.Retreat);
    }

    private static void RepeatOpening(CardContext c)
    {
        c.Screen.Text(0, TextFrame.OnPicture);
        c.PassHours(0);
        c.Next = UnusedLineCard;
    }
}
