/*
 * Runs the bog card: Chosen[0] marks the member found by PartyMinEffectiveAgility as the one
 * stuck, and each rescue choice either frees them, usually at the cost of part of their gear, and
 * leaves for the map, or keeps Next on this card so the menu returns. Failed hauls go through
 * StillStuck, which marks the tried options as shown, and LeaveThemToTheirFate later reads option
 * 1 to tell whether any haul was tried before the member is abandoned.
 */
using System; // Math.Clamp

namespace Jalleren.Cards.Scripts;

/// <summary>
/// A Mucky Peat Bog (ordinal 278): a member of the party is stuck in a bog and the others
/// try to pull them out, call a saint, use a potion or leave them to their fate.
/// </summary>
public sealed class PeatBog : Card
{
    /// <inheritdoc />
    public override int Number => 278;

    /// <inheritdoc />
    public override int Run(CardContext c)
    {
        Show(c, 331);
        c.Next = Number;

        // A different menu text is picked when only one member is present.
        var menu = Menu(c, c.PresentCount() == 1 ? 5 : 0, true);
        menu.Set(OptionState.Enabled, 0, 1, 2, 3, 4, 5);

        c.PartyMinEffectiveAgility();
        c.Variables.Chosen[0] = c.BestMember;

        // Without an item carrying these flags anywhere in the party, the rope option is only
        // shown, not enabled.
        if (c.CountItemsWithFlags(-2, 100u) == 0)
            menu[0] = OptionState.Shown;

        c.SetCardItems(106, 109, 112, 110);
        c.SetCardSaints(18, 50, 51, 60);
        menu[4] = c.ItemsUsable();
        menu[3] = c.SaintsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();

        return menu.Run(
            new MenuLine(p => ThrowARope(c, menu, p), () => HaulHint(c, strength: 3, burdened: true)),
            new MenuLine(p => PullByHand(c, menu, p), () => HaulHint(c, strength: 2, burdened: true)),
            new MenuLine(p => StripAndPull(c, menu, p), () => HaulHint(c, strength: 3, burdened: false)),
            new MenuLine(_ => CallASaint(c), () => OptionHint.Say("Select a person and a saint.", -2)),
            new MenuLine(p => UseAPotion(c, p), () => OptionHint.Say("Select a person and a potion.", -2), () => PotionHint(c)),
            new MenuLine(_ => LeaveThemToTheirFate(c, menu), () => OptionHint.Say("Success is assured.", -2)),
            new MenuLine(_ => c.PassHours(0)),
            new MenuLine(_ => c.PassHours(0)),
            new MenuLine(_ => c.PassHours(0)),
            new MenuLine(_ => c.PassHours(0))
        );
    }

    private static OptionHint HaulHint(CardContext c, int strength, bool burdened)
    {
        // The chance is the party average of attribute 2 plus strength times the average of
        // attribute 1, less the stuck member's encumbrance when burdened, clamped to 1 to 99;
        // averages 20 and 15 with strength 3 and encumbrance 10 give 20 + 45 - 10 = 55.
        int hauling = c.PartyAverageAttribute(2) + c.PartyAverageAttribute(1) * strength;
        if (burdened)
            hauling -= (sbyte)c.Encumbrance(c.Variables.Chosen[0]);
        return OptionHint.ChanceOf(Math.Clamp(hauling, 1, 99), -2);
    }

    private static OptionHint PotionHint(CardContext c)
    {
        int member = c.MenuMember;
        // Integer maths: quality 10 gives 15, so the second potion slot shows 36; this result is
        // not clamped, and slot 3 is always 99.
        int presence = c.ItemQuality(member, c.CardItems[c.MenuEntrySlot]) * 3 / 2;

        int chance = c.MenuSlot switch
        {
            0 => presence + 9,
            1 => presence + 21,
            2 => presence - 1,
            _ => 99,
        };
        return OptionHint.ChanceOf(chance, member);
    }

    private static void LoseSomeThings(CardContext c)
    {
        int member = c.Variables.Chosen[0];
        // Attribute 2 plus 50, clamped to 1 to 95, is passed to KeepItems; attribute 20 gives 70.
        c.KeepItems(member, Math.Clamp(c.Attribute(member, 2) + 50, 1, 95));
    }

    private static void StillStuck(CardContext c, CardMenu menu, params int[] tried)
    {
        // Marking the tried options as shown takes them off the next pass; every failed haul,
        // whichever it was, marks option 1.
        menu.Block = 3;
        menu.Set(OptionState.Shown, tried);
        c.PassHours(1);
    }

    private static void ThrowARope(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
        {
            LoseSomeThings(c);
            c.Screen.Text(1, TextFrame.OnPicture);
            c.PassHours(1);
            c.LeaveForTheMap();
        }
        else
        {
            StillStuck(c, menu, 0, 1);
            c.Screen.Text(2, TextFrame.OnPicture);
            c.Next = 278;
        }
    }

    private static void PullByHand(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
        {
            LoseSomeThings(c);
            c.Screen.Text(4, TextFrame.OnPicture);
            c.PassHours(1);
            c.LeaveForTheMap();
        }
        else
        {
            StillStuck(c, menu, 1);
            c.Next = 278;
        }
    }

    private static void StripAndPull(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.KeepItems(c.Variables.Chosen[0], 5);
            c.Screen.Text(6, TextFrame.OnPicture);
            c.PassHours(1);
            c.LeaveForTheMap();
        }
        else
        {
            StillStuck(c, menu, 0, 1, 2);
            c.Next = 278;
        }
    }

    private static void CallASaint(CardContext c)
    {
        // The saint caller goes into Chosen[1] so that Chosen[0] still names the stuck member
        // whose items are kept on success.
        c.Variables.Chosen[1] = c.MenuMember;
        int answer = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (answer == -1)
            return;

        if (answer == 1)
        {
            switch (c.MenuSlot)
            {
                case 0:
                case 1:
                case 2:
                    c.Screen.Text(13, TextFrame.OnPicture);
                    break;
                case 3:
                    c.Screen.Text(14, TextFrame.OnPicture);
                    break;
            }
            c.PassHours(1);
            c.KeepItems(c.Variables.Chosen[0], 90);
            c.LeaveForTheMap();
        }
        else
        {
            c.Screen.Text(16, TextFrame.OnPicture);
            c.PassHours(1);
            c.Next = 278;
        }
    }

    private static void UseAPotion(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            // On success every potion except the one in slot 3 also costs the stuck member part of
            // their gear.
            switch (c.MenuSlot)
            {
                case 0:
                    LoseSomeThings(c);
                    c.Screen.Text(9, TextFrame.OnPicture);
                    break;
                case 1:
                    LoseSomeThings(c);
                    c.Screen.Text(10, TextFrame.OnPicture);
                    break;
                case 2:
                    LoseSomeThings(c);
                    c.Screen.Text(11, TextFrame.OnPicture);
                    break;
                case 3:
                    c.Screen.Text(12, TextFrame.OnPicture);
                    break;
            }
            c.PassHours(1);
            c.LeaveForTheMap();
        }
        else
        {
            c.Screen.Text(15, TextFrame.OnPicture);
            c.Next = 278;
        }
    }

    private static void LeaveThemToTheirFate(CardContext c, CardMenu menu)
    {
        // Option 1 is shown only after a failed haul, so walking away without trying costs the
        // whole party these attribute and maximum penalties.
        if (menu[1] != OptionState.Shown)
        {
            c.Screen.Text(8, TextFrame.OnPicture);
            c.AddAttribute(-2, 6, -99);
            c.AddAttributeMaximum(-2, 6, -2);
            c.AddAttribute(-2, 5, -5);
            c.AddAttribute(-2, 1, -3);
            c.AddAttributeMaximum(-2, 1, -1);
        }
        else
        {
            c.Screen.Text(7, TextFrame.OnPicture);
        }

        int member = c.Variables.Chosen[0];
        c.DeleteMember(member);
        c.SetStatus(member, default);
        c.PassHours(0);
        c.LeaveForTheMap();
    }
}
