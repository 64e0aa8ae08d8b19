/*
 * Runs card 356, where the party can face the horseman, lose skill to despair, give up a member,
 * give up all florins or call on a saint. Several endings hand over item 144, one of the keys
 * GateOfTheSixKeys checks, and go to the courtyard battle setup. The lambdas capture background,
 * so after option 0 switches it to the horseman, the despair option redraws that picture.
 * PickAVictim, the hint of option 3, stores the victim in Chosen[0] that OfferALife reads, so the
 * hint must run first.
 */
using System;
using Jalleren.Core.Characters;
using Jalleren.Core.Time;

namespace Jalleren.Cards.Scripts;

public sealed class FamineHorseman : Card
{
    public override int Number => 356;

    private const int Picture = 300;
    private const int Despair = 301;
    private const int Horseman = 348;
    private const int Balance = 349;
    private const int TheBalance = 144;     // item 144

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        var background = Picture;
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 5);
        c.SetCardItems();
        c.SetCardSaints(10, 71);
        menu[1] = c.SaintsUsable();
        // Same wording as CardTexts.Unknown, written as a literal.
        var unknown = OptionHint.Saying("You can always encounter the unknown");
        return menu.Run(
            new MenuLine(_ =>
            {
                menu.Offer(3, 2, 3, 4, 5);
                background = Horseman;
                Show(c, Horseman);
                c.Variables.Chosen[0] = c.Leader;
            }, () => OptionHint.Say(CardTexts.SuccessAssured, c.Leader)),
            new MenuLine(_ => CallOnASaint(c, menu), OptionHint.Saying(CardTexts.SelectSaint), () => SaintHint(c)),
            new MenuLine(_ =>
            {
                Show(c, Despair);
                c.Screen.Text(4, TextFrame.OnPicture);
                Show(c, background);
                c.AddSkill(-2, 9, -99);
                c.AddAttribute(-2, 6, -99);
                c.Next = Number;
            }, unknown),
            new MenuLine(_ => OfferALife(c), () => PickAVictim(c)),
            new MenuLine(_ =>
            {
                Show(c, Balance);
                c.Screen.Text(7, TextFrame.OnPicture);
                // The with expressions zero only Florins and keep every other field of the purse
                // and of the bank notes.
                c.State.Party.Purse = c.State.Party.Purse with { Florins = 0 };
                c.State.Party.BankNotes = c.State.Party.BankNotes with { Florins = 0 };
                c.AddItem(-1, TheBalance);
                BackToTheCourtyard(c);
            }, unknown),
            new MenuLine(_ => BackToTheCourtyard(c), OptionHint.Saying(CardTexts.SuccessAssured)));
    }

    private void CallOnASaint(CardContext c, CardMenu menu)
    {
        var outcome = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (outcome == -1)
        {
            return;
        }
        menu[1] = OptionState.Shown;
        // Any non-zero outcome counts as success here, while -1 above leaves the menu untouched.
        if (outcome != 0)
        {
            c.Screen.Text(2, TextFrame.OnPicture);
            c.Events.Create(-2, c.Here, 0, 28, 25, 0, 0, 9999, 0, 1);
        }
        else
        {
            c.Screen.Text(1, TextFrame.OnPicture);
        }
        c.Next = Number;
    }

    private static OptionHint SaintHint(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        var low = c.SaintChanceLow(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        var high = c.SaintChanceHigh(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        return OptionHint.Say(c.ChanceText(low, high));
    }

    /// A random party member, skipping slots that are absent.
    private static OptionHint PickAVictim(CardContext c)
    {
        // Starts at a random slot and steps past empty ones, wrapping through five slots: with
        // slot 3 picked and empty and slot 4 filled, 4 is chosen. At least one of the five slots
        // must be filled for the loop to end.
        var who = c.Random(c.PartySize);
        while (c.Status(who % 5) == CharacterStatus.Empty) who++;
        who %= 5;
        c.Variables.Chosen[0] = who;
        return OptionHint.Say(CardTexts.Unknown, who);
    }

    private void OfferALife(CardContext c)
    {
        // With more than two present the chosen member is removed and the card stays; with two or
        // fewer the balance item is given instead.
        if (c.PresentCount() > 2)
        {
            c.Screen.Text(5, TextFrame.OnPicture);
            var victim = c.Variables.Chosen[0];
            c.SetStatus(victim, CharacterStatus.Empty);
            c.DeleteMember(victim);
            c.Variables.Chosen[0] = c.Leader;
            c.PassHours(0);
            c.Next = Number;
        }
        else
        {
            Show(c, Balance);
            c.Screen.Text(6, TextFrame.OnPicture);
            c.AddItem(-1, TheBalance);
            BackToTheCourtyard(c);
        }
    }

    private static void BackToTheCourtyard(CardContext c)
    {
        // The OR keeps bits set elsewhere; LancersOfWar sets 0x2020, which does not overlap
        // 0x1010.
        c.LastCastleFlags |= 0x1010;
        c.BattleMode = 0;
        c.BattleEnemy = 87;
        c.BattleSeed = c.Random(1000);
        c.Next = -2;
    }
}
