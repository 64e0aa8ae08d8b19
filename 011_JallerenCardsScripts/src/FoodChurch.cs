/*
 * Defines three location cards, 247, 245 and 248, which share one pattern. Run shows the card's
 * picture and sets c.Next to the card's own number, so the card repeats unless a handler changes
 * it. It then builds a ten-entry menu, enables some entries, registers four saints whose usability
 * sets entry 2, and passes menu.Run one MenuLine per entry, each holding an action and a hint.
 * Handlers leave the card by setting c.Next to 12, 246, 180 or a saved card. The monastery card
 * picks its variant from the last digit of c.Here, and the glade card's search and prayer results
 * depend on whether quest 10 is active at this location.
 */
namespace Jalleren.Cards.Scripts;

using System;
using Jalleren.Core.Characters;
using Jalleren.Core.World;

/// <summary>
/// Card #247 — a night visitor in the cell.  The visitor differs with
/// the sex of the chosen party member.
/// </summary>
public sealed class NightVisitorInTheCell : Card
{
    public override int Number => 247;

    /// <summary>0 when the chosen member is a woman; 1 otherwise.</summary>
    private static int VisitorBlock(CardContext c)
        => c.IsFemale(c.Variables.Chosen[0]) ? 0 : 1;

    /// <summary>
    /// Leaves for whatever card State.SavedCard holds rather than a fixed number;
    /// WalledMonasteryApproach stores 246 there before it sends weakened parties to card 180.
    /// </summary>
    private static void KeepVirtue(CardContext c)
    {
        c.Screen.Text(5, TextFrame.OnPicture);
        c.PracticeSkill(c.Variables.Chosen[0], 9, 7, 20);
        c.Next = c.State.SavedCard;
    }

    private static OptionHint Unknown(CardContext c)
        => OptionHint.Say("You can always encounter the unknown",
                          c.Variables.Chosen[0]);

    private static OptionHint Assured() => OptionHint.Say("Success is assured.");

    /// <summary>
    /// Entries 3 to 9 are never enabled here, so the party's choices come from entries 0 to 2.
    /// </summary>
    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = Number;
        // The visitor's text block depends on the chosen member's sex: 0 for a woman, 1 for anyone
        // else.
        var menu = Menu(c, VisitorBlock(c));
        menu.Set(OptionState.Enabled, 0, 1, 2);

        c.SetCardSaints(17, 53, 68, 126);
        menu[2] = c.SaintsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();

        // Entry 0 does nothing, so c.Next stays at this card's number and the card shows again.
        // Entry 2 invokes the saint in the selected slot for the selected member.
        return menu.Run(
            new MenuLine(_ => { },                  () => Unknown(c)),
            new MenuLine(_ => KeepVirtue(c),        () => Unknown(c)),
            new MenuLine(p => c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]),
                         () => OptionHint.Say("Select a person and a saint.",
                                              c.Variables.Chosen[0])),
            new MenuLine(_ => c.PassHours(0),       Assured),
            new MenuLine(_ => c.PassHours(0),       Assured),
            new MenuLine(_ => c.PassHours(0),       Assured),
            new MenuLine(_ => c.PassHours(0),       Assured),
            new MenuLine(_ => c.PassHours(0),       Assured),
            new MenuLine(_ => c.PassHours(0),       Assured),
            new MenuLine(_ => c.PassHours(0),       Assured));
    }
}

/// <summary>
/// Card #245 — the walled monastery approach.  The party may ask for
/// admittance, talk with those in the fields, or pray for insight.
/// </summary>
public sealed class WalledMonasteryApproach : Card
{
    /// <summary>
    /// The monastery backdrop, which the handlers show again after each interim picture.
    /// </summary>
    private const int MonasteryPicture = 179;

    public override int Number => 245;

    private static OptionHint Assured() => OptionHint.Say("Success is assured.");

    /// <summary>The kind of monastery, 0, 1 or 2, taken from the
    /// location number.</summary>
    internal static int MonasteryKind(CardContext c)
    {
        // Only the last digit of the location number counts. 0–4 gives kind 0, 5–7 gives 1, and
        // 8–9 gives 2; for example, Here 137 gives 7, which is kind 1.
        var lot = c.Here % 10;
        return lot >= 5 && lot < 8 ? 1 : lot >= 8 ? 2 : 0;
    }

    private static OptionHint AdmittanceHint(CardContext c)
    {
        var skill = c.HereQuery(0);
        int chance;
        // A non-negative location query combined with strong skill 10 and attribute 5 guarantees
        // the top chance. Otherwise the chance is a sum: for query 5, attribute 5 of 20 and skill
        // 10 of 30, it is 5 + 10 + 10 = 25.
        if (skill > -10 && c.Skill(-1, 10) > 25 && c.Attribute(-1, 5) > 25)
        {
            chance = 99;
        }
        else
        {
            chance = skill + c.Attribute(-1, 5) / 2 + c.Skill(-1, 10) / 3;
        }
        // The hint always shows a chance between 1 and 99.
        return OptionHint.ChanceOf(Math.Clamp(chance, 1, 99), c.Leader);
    }

    private static void AskForAdmittance(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.PassHours(1);
            ShowPicture(c, 292);
            c.Screen.Text(2, TextFrame.OnPicture);
            // Counts the occupied slots whose attribute 1 is more than 10 below its maximum. For
            // example, a maximum of 40 and a current value of 29 gives 30 > 29, so that member
            // counts as weak.
            var weak = 0;
            for (var i = 0; i < c.PartySize; i++)
            {
                if (c.Status(i) == CharacterStatus.Empty)
                {
                    continue;
                }
                if (c.AttributeMaximum(i, 1) - 10 > c.Attribute(i, 1))
                {
                    ++weak;
                }
            }
            // A single weak member is enough to divert the party to card 180, with 246 saved so
            // that a later card can return there.
            if (weak != 0)
            {
                ShowPicture(c, 263);
                c.Screen.Text(16, TextFrame.OnPicture);
                c.State.SavedCard = 246;
                c.Next = 180;
                return;
            }
            switch (MonasteryKind(c))
            {
                case 0:
                    ShowPicture(c, 313);
                    c.Screen.Text(13, TextFrame.OnPicture);
                    break;
                case 1:
                    ShowPicture(c, 155);
                    c.Screen.Text(14, TextFrame.OnPicture);
                    break;
                default:
                    ShowPicture(c, 290);
                    c.Screen.Text(15, TextFrame.OnPicture);
                    break;
            }
            // Without weak members, the party is admitted to card 246 after the text that matches
            // the monastery kind.
            c.Next = 246;
        }
        else
        {
            // After a refusal, the entry can only be shown, not chosen. Event 90 makes later
            // visits show entries 0 and 1 the same way.
            menu[0] = OptionState.Shown;
            c.EventHere(90, 168);
            c.PassHours(1);
            c.Screen.Text(17, TextFrame.BlankPage);
            c.Next = 12;
        }
    }

    private void TalkInTheFields(CardContext c, CardMenu menu, int chance)
    {
        // This is set when a successful roll finds someone at the front. Kind 0 always succeeds,
        // kind 1 always succeeds, and kind 2 succeeds on a coin flip.
        var front = false;

        if (c.Random(100) <= chance)
        {
            var kind = MonasteryKind(c);
            if (kind == 0)
            {
                ShowPicture(c, 302);
                c.Screen.Text(5, TextFrame.OnPicture);
                front = true;
            }
            else if (kind == 1 || c.Random(2) != 0)
            {
                ShowPicture(c, 160);
                c.Screen.Text(6, TextFrame.OnPicture);
                front = true;
            }
        }

        if (!front)
        {
            ShowPicture(c, 302);
            c.Screen.Text(4, TextFrame.OnPicture);
        }
        // Whatever the result, talking can't be repeated, and event 91 keeps it shown-only on
        // later visits.
        menu[1] = OptionState.Shown;
        c.EventHere(91, 168);
        c.PassHours(1);
        ShowPicture(c, MonasteryPicture);
        c.Next = Number;
    }

    private void PrayForInsight(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        var r = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 returns at once with no time spent; c.Next keeps the card number that Run
        // set.
        if (r == -1)
        {
            return;
        }
        if (r == 1)
        {
            ShowPicture(c, MonasteryPicture);
            // A successful prayer shows text 7, 8 or 9, one for each monastery kind.
            c.Screen.Text(7 + MonasteryKind(c), TextFrame.OnPicture);
        }
        else
        {
            ShowPicture(c, 16);
            c.Screen.Text(12, TextFrame.OnPicture);
        }
        ShowPicture(c, MonasteryPicture);
        c.Next = Number;
    }

    public override int Run(CardContext c)
    {
        Show(c, MonasteryPicture);
        c.Next = Number;
        // The opening text block alternates with the parity of the location number.
        var menu = Menu(c, c.Here % 2 == 0 ? 1 : 0);
        menu.Set(OptionState.Enabled, 0, 1, 2, 7);
        if (c.EventAtHere(90))
        {
            menu.Set(OptionState.Shown, 0, 1);
        }
        if (c.EventAtHere(91))
        {
            menu[1] = OptionState.Shown;
        }

        c.SetCardSaints(61, 66, 17, 93);
        menu[2] = c.SaintsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();

        // The talk chance for the leader is skill 10 + 2 × attribute 5 + skill 18 / 5, clamped to
        // 1–99. For example, 20 + 30 + 5 gives 55.
        return menu.Run(
            new MenuLine(p => AskForAdmittance(c, menu, p), () => AdmittanceHint(c)),
            new MenuLine(p => TalkInTheFields(c, menu, p),
                         () => OptionHint.ChanceOf(Math.Clamp(
                             c.Skill(-1, 10) + c.Attribute(-1, 5) * 2 +
                             c.Skill(-1, 18) / 5, 1, 99), c.Leader)),
            new MenuLine(_ => PrayForInsight(c),
                         () => OptionHint.Say("Select a person and a saint.")),
            new MenuLine(_ => c.PassHours(0), Assured),
            new MenuLine(_ => c.PassHours(0), Assured),
            new MenuLine(_ => c.PassHours(0), Assured),
            new MenuLine(_ => c.PassHours(0), Assured),
            new MenuLine(_ => { c.Next = 12; },     Assured),
            new MenuLine(_ => c.PassHours(0), Assured),
            new MenuLine(_ => c.PassHours(0), Assured));
    }
}

/// <summary>
/// Card #248 — a hermit's glade.  The party may wait, search the
/// lean-to, or pray for guidance.
/// </summary>
public sealed class HermitsGlade : Card
{
    private const int GladePicture = 100;

    public override int Number => 248;

    private static OptionHint Unknown()
        => OptionHint.Say("You can always encounter the unknown");

    private static OptionHint Assured() => OptionHint.Say("Success is assured.");

    public override int Run(CardContext c)
    {
        Show(c, GladePicture);
        c.Next = Number;
        var menu = Menu(c, 0);
        menu.Set(OptionState.Enabled, 0, 1, 2, 9);

        // When quest 10 is active here, its event detail is placed in name slot 0 before the menu
        // runs, so the texts can use that name.
        if (c.Events.QuestAt(10, c.Here))
        {
            c.Events.Find(8, -1, c.Here, -1, 10);
            c.NameToSlot(0, c.EventDetail(c.LastEvent), 0);
        }

        c.SetCardSaints(17, 53, 68, 69);
        menu[2] = c.SaintsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();

        // Entry 0 costs three hours and shows text 1. Entry 9, the only enabled exit, leaves for
        // card 12.
        return menu.Run(
            new MenuLine(_ => { c.PassHours(3); c.Screen.Text(1, TextFrame.OnPicture); c.Next = Number; },
                         Unknown),
            new MenuLine(_ => SearchTheLeanTo(c, menu), Unknown),
            new MenuLine(_ => PrayForGuidance(c),
                         () => OptionHint.Say("Select a person and a saint.")),
            new MenuLine(_ => { c.PassHours(8); c.AddAttribute(-2, 6, 1); c.Next = 12; }, Assured),
            new MenuLine(_ => { }, Assured),
            new MenuLine(_ => { }, Assured),
            new MenuLine(_ => { }, Assured),
            new MenuLine(_ => { }, Assured),
            new MenuLine(_ => { }, Assured),
            new MenuLine(_ => { c.Next = 12; }, () => OptionHint.Say("No risk.")));
    }

    private void SearchTheLeanTo(CardContext c, CardMenu menu)
    {
        // The lean-to can be searched only once on each visit to the card.
        menu[1] = OptionState.Shown;
        c.PassHours(1);
        if (c.Events.QuestAt(10, c.Here))
        {
            // The search completes quest 10 when it is active. Otherwise it costs a second hour,
            // two in all, and finds nothing.
            c.FinishQuest10(c.Here);
            ShowPicture(c, 331);
            c.Screen.Text(5, TextFrame.OnPicture);
            ShowPicture(c, GladePicture);
        }
        else
        {
            c.PassHours(1);
            c.Screen.Text(4, TextFrame.OnPicture);
        }
        c.Next = Number;
    }

    private void PrayForGuidance(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        var r = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (r == -1)
        {
            return;
        }
        // A failed invocation gives text 2. A success gives text 6 while the quest is active, or
        // picture 155 and text 3 when it is not.
        if (r != 1)
        {
            c.Screen.Text(2, TextFrame.OnPicture);
        }
        else if (c.Events.QuestAt(10, c.Here))
        {
            c.Screen.Text(6, TextFrame.OnPicture);
        }
        else
        {
            ShowPicture(c, 155);
            c.Screen.Text(3, TextFrame.OnPicture);
            ShowPicture(c, GladePicture);
        }
        c.Next = Number;
    }
}
