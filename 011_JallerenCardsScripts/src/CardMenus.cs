/*
 * Two road encounter cards, 267 and 265, run the same option menu over picture 286 with items 101
 * and 102 and saints 54, 61 and 131. Each Run sets c.Next to the card's own number before the menu
 * runs, so any handler that leaves Next alone makes the card show again. Handlers that succeed set
 * Next to 12 instead. The two cards differ in three places: which options are enabled, what option
 * 7 does, and what option 8 does.
 */
using Jalleren.Cards;

namespace Jalleren.Cards.Scripts;

/// <summary>Two small unfinished card menus encountered on the roads: a patrol of army scouts and a band of
/// bandits.</summary>


public sealed class UnfinishedArmyScouts_Meeta03 : Card
{
    public override int Number => 267;

    public override int Run(CardContext c)
    {
        Show(c, 286);
        c.Next = Number;

        var m = Menu(c, 0);
        m.DrawsOptions = false;
        // ItemsUsable and SaintsUsable overwrite options 2 and 3 below. Those options therefore
        // end up in whatever state those calls return, not Enabled.
        m.Set(OptionState.Enabled, 0, 1, 2, 3, 4, 5, 6, 7);
        c.SetCardItems(101, 102);
        c.SetCardSaints(54, 61, 131);
        m[2] = c.ItemsUsable();
        m[3] = c.SaintsUsable();
        m.Popup = c.SaintPopupChanceHint;
        // The ten lines map to options 0 to 9 in order. Option 8 runs RunAndHide here; in card 265
        // it does nothing.
        return m.Run(
            new MenuLine(_ => { }, () => OptionHint.Say("You can always encounter the unknown", -2)),
            new MenuLine(_ => { }, () => OptionHint.ChanceOf(100, c.Variables.Chosen[0])),
            new MenuLine(p => ThrowAPotion(c, p), () => OptionHint.Say("Of course the potion will work!", -2), () => FullChanceForTheMember(c)),
            new MenuLine(_ => Pray(c), () => OptionHint.Say("XXX Saint % success msg XXX.", -2)),
            new MenuLine(_ => { c.PassHours(1); c.Screen.Text(10, TextFrame.OnPicture); c.Next = 12; }, () => OptionHint.Say("Success is assured.", -2)),
            new MenuLine(p => SneakPast(c, p), () => OptionHint.ChanceOf(100, -2)),
            new MenuLine(_ => { }, () => OptionHint.Say("Enter Combat", -2)),
            new MenuLine(p => { c.PracticeSkill(-2, 18, c.Random(100) <= p ? 7 : 0, 10, 0); c.Next = 267; },
                  () => OptionHint.ChanceOf(100, -2)),
            new MenuLine(p => RunAndHide(c, p), () => OptionHint.ChanceOf(100, -2)),
            new MenuLine(_ => { })
        );
    }

    /// <summary>
    /// Besides returning the hint, this stores the picked member in Chosen[0], where later steps
    /// can read it.
    /// </summary>
    private static OptionHint FullChanceForTheMember(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        return OptionHint.ChanceOf(100, c.MenuMember);
    }

    /// <summary>
    /// The roll is compared to the chance the menu passes in. On failure, text 5 shows and Next
    /// stays at the card number set in Run, so the card comes back. No item is removed in this
    /// method.
    /// </summary>
    private static void ThrowAPotion(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(4, TextFrame.OnPicture);
            c.Next = 12;
            return;
        }
        c.Screen.Text(5, TextFrame.OnPicture);
    }

    private static void Pray(CardContext c)
    {
        // The saint comes from MenuEntrySlot, but the success text is chosen by MenuSlot. A result
        // of -1 returns at once and leaves Next at 267.
        int r = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (r == -1) return;
        if (r == 1)
        {
            // a different text for each saint
            switch (c.MenuSlot)
            {
                // For example, slot 2 shows text 8. A slot above 3 shows no text but still goes on
                // to card 12.
                case 0 or 1: c.Screen.Text(7, TextFrame.BlankPage); break;
                case 2: c.Screen.Text(8, TextFrame.BlankPage); break;
                case 3: c.Screen.Text(9, TextFrame.BlankPage); break;
            }
            c.Next = 12;
            return;
        }
        c.Screen.Text(6, TextFrame.OnPicture);
        c.Next = 267;
    }

    /// <summary>
    /// Success practises skill 18 with 7 and leaves for card 12. Failure practises the same skill
    /// with 0 and stays on this card.
    /// </summary>
    private static void SneakPast(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(12, TextFrame.OnPicture);
            c.PracticeSkill(-2, 18, 7, 10, 0);
            c.Next = 12;
            return;
        }
        c.PracticeSkill(-2, 18, 0, 10, 0);
        c.Next = 267; // try again
    }

    /// <summary>
    /// Same as SneakPast on success. On failure it also shows text 16, and it relies on Run's Next
    /// rather than setting it again.
    /// </summary>
    private static void RunAndHide(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(12, TextFrame.OnPicture);
            c.PracticeSkill(-2, 18, 7, 10, 0);
            c.Next = 12;
            return;
        }
        c.Screen.Text(16, TextFrame.OnPicture);
        c.PracticeSkill(-2, 18, 0, 10, 0);
        // Next still 267 (Run already set it), so the card shows itself again
    }
}

/// <summary>Bandits on the road: the same card as <see cref="UnfinishedArmyScouts_Meeta03"/>.</summary>
public sealed class UnfinishedBanditEncounter_MeetB03 : Card
{
    public override int Number => 265;

    public override int Run(CardContext c)
    {
        Show(c, 286);
        c.Next = Number;

        var m = Menu(c, 0);
        m.DrawsOptions = false;
        // Unlike card 267, option 6 is left out of the enabled set.
        m.Set(OptionState.Enabled, 0, 1, 2, 3, 4, 5, 7);
        c.SetCardItems(101, 102);
        c.SetCardSaints(54, 61, 131);
        m[2] = c.ItemsUsable();
        m[3] = c.SaintsUsable();
        m.Popup = c.SaintPopupChanceHint;
        return m.Run(
            new MenuLine(_ => { }, () => OptionHint.Say("You can always encounter the unknown", -2)),
            new MenuLine(_ => { }, () => OptionHint.ChanceOf(100, c.Variables.Chosen[0])),
            new MenuLine(p => ThrowAPotion(c, p), () => OptionHint.Say("Of course the potion will work!", -2), () => FullChanceForTheMember(c)),
            new MenuLine(_ => Pray(c), () => OptionHint.Say("XXX Saint % success msg XXX.", -2)),
            new MenuLine(_ => { c.PassHours(1); c.Screen.Text(10, TextFrame.OnPicture); c.Next = 12; }, () => OptionHint.Say("Success is assured.", -2)),
            new MenuLine(p => SneakAway(c, p), () => OptionHint.ChanceOf(100, -2)),
            new MenuLine(_ => { }, () => OptionHint.Say("Enter Combat", -2)),
            new MenuLine(p => Scout(c, p), () => OptionHint.ChanceOf(100, -2)),
            new MenuLine(_ => { }),
            new MenuLine(_ => { })
        );
    }

    private static OptionHint FullChanceForTheMember(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        return OptionHint.ChanceOf(100, c.MenuMember);
    }

    private static void ThrowAPotion(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(4, TextFrame.OnPicture);
            c.Next = 12;
            return;
        }
        c.Screen.Text(5, TextFrame.OnPicture);
    }

    private static void Pray(CardContext c)
    {
        int r = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (r == -1) return;
        if (r == 1)
        {
            // a different text for each saint
            switch (c.MenuSlot)
            {
                case 0 or 1: c.Screen.Text(7, TextFrame.BlankPage); break;
                case 2: c.Screen.Text(8, TextFrame.BlankPage); break;
                case 3: c.Screen.Text(9, TextFrame.BlankPage); break;
            }
            c.Next = 12;
            return;
        }
        c.Screen.Text(6, TextFrame.OnPicture);
        // A failed prayer shows text 6 and brings this card, 265, back.
        c.Next = 265;
    }

    private static void SneakAway(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(12, TextFrame.OnPicture);
            c.PracticeSkill(-2, 18, 7, 10, 0);
            c.Next = 12;
            return;
        }
        c.PracticeSkill(-2, 18, 0, 10, 0);
        c.Next = 265; // try again
    }

    /// <summary>
    /// Always returns to card 265. Only the practice amount, 7 on a successful roll and 0
    /// otherwise, depends on the chance.
    /// </summary>
    private static void Scout(CardContext c, int chance)
    {
        c.PracticeSkill(-2, 18, c.Random(100) <= chance ? 7 : 0, 10, 0);
        c.Next = 265;
    }
}
