/*
 * Runs card 362, an encounter offering a fight, leaving, a saint or an ambush, with the remaining
 * menu lines taken from the shared CardMenu table. A saved card of -1 starts a surprised fight
 * before the menu is built. The ambush always ends in Fight, which turns the battle result into
 * rest time, text and sometimes an event before Leave. A successful saint goes straight to Leave,
 * which clears the location and sets the next card to 12.
 */
using System.Collections.Generic;
using Jalleren.Core.Economy;
using Jalleren.Core.Time;

namespace Jalleren.Cards.Scripts;

public sealed class BanditsNearTheCamp : Card
{
    public override int Number => 362;

    private const int Picture = 0;
    private const int LeftInPeace = 96;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3);
        // SavedCard is both copied into Chosen[0] and tested; -1 means the fight runs at once.
        var availability = c.State.SavedCard;
        c.Variables.Chosen[0] = availability;
        if (availability == -1)
        {
            c.Screen.Text(1, TextFrame.OnPicture);
            Fight(c, surprised: true);
        }
        c.SetCardSaints(54, 61, 35);
        menu[2] = c.SaintsUsable();
        var unknown = OptionHint.Saying(CardTexts.Unknown);
        var lines = new List<MenuLine>
        {
            new MenuLine(_ =>
            {
                c.Screen.Text(1, TextFrame.OnPicture);
                Fight(c, surprised: true);
            }, unknown, null),
            new MenuLine(_ => Leave(c), unknown),
            new MenuLine(_ => CallOnASaint(c, menu), OptionHint.Saying(CardTexts.SelectSaint), c.SaintPopupChanceHint),
            new MenuLine(chance => LayAnAmbush(c, chance), () => AmbushChance(c)),
        };
        // Skipping the table's first four entries leaves indexes 0 to 3 to the four lines above.
        lines.AddRange(CardMenu.FirstTextAndEndTable(c, CardTexts.SuccessAssured, true)[4..]);
        return menu.Run(lines.ToArray());
    }

    private void CallOnASaint(CardContext c, CardMenu menu)
    {
        c.Variables.Chosen[1] = c.MenuMember;
        var zero = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // Only 1 counts as success here; -1 changes nothing, so c.Next keeps this card as set in
        // Run.
        if (zero == -1)
        {
            return;
        }

        if (zero == 1)
        {
            c.EventHere(LeftInPeace, 168);
            c.Screen.Text(2, TextFrame.OnPicture);
            Leave(c);
        }
        else
        {
            menu.Block = 6;
            c.Next = Number;
        }
    }

    private static OptionHint AmbushChance(CardContext c)
    {
        // Each term is divided before adding: agility 40, attribute 32, average skill 30 and best
        // skill 45 give 40 + 4 + 10 + 15 = 69.
        return OptionHint.ChanceOf(c.PartyAverageEffectiveAgility() + c.Attribute(-1, 4) / 8 + c.PartyAverageSkill(15) / 3 + c.PartyMaxSkill(18) / 3, c.Leader);
    }

    private static void LayAnAmbush(CardContext c, int chance)
    {
        // A roll equal to the chance still succeeds; either way an unsurprised fight follows.
        if (c.Random(100) <= chance)
        {
            c.PassHours(c.Random(5) + 1);
            c.Variables.Chosen[0] = c.Leader;
            c.Screen.Text(3, TextFrame.OnPicture);
        }
        else
        {
            c.PassHours(c.Random(5) + 1);
            c.PartyMinEffectiveAgility();
            c.Variables.Chosen[0] = c.BestMember;
            c.Screen.Text(4, TextFrame.OnPicture);
        }
        Fight(c, surprised: false);
    }

    private static void Fight(CardContext c, bool surprised)
    {
        var lore = c.PartyLoreLevel();
        var trapTarget = (lore % 3) + 1;
        var observation = lore > 5 ? 22 : 18;
        // Lore 6 with a roll of 1 gives 1 + 2 + 2 = 5, raised to the present count if that is
        // higher; Math.Clamp throws if the present count exceeds 7.
        var size = System.Math.Clamp(c.Random(4) + (lore / 3) + 2, c.PresentCount(), 7);
        var variance = c.Random(2) + (lore / 4) + 1;
        switch (c.RunBattle(surprised ? 48 : 47, -1, new[] { 7, variance, size, observation, trapTarget, 1, -1, 0, 0 }))
        {
            default:
                break;
            case 0:
                c.EventHere(LeftInPeace, 168);
                c.PassHours(1);
                c.Variables.Chosen[0] = c.Leader;
                c.Screen.Text(7, TextFrame.OnPicture);
                Leave(c);
                break;
            case 1:
            case 2:
                c.PassHours(1);
                c.RejoinAway();
                c.Screen.Text(8, TextFrame.OnPicture);
                Leave(c);
                break;
            case 3:
            case 4:
                c.EventHere(LeftInPeace, 168);
                c.PassHours(1);
                c.Screen.Text(9, TextFrame.OnPicture);
                Leave(c);
                break;
        }
    }

    private static void Leave(CardContext c)
    {
        c.State.CurrentLocation = -1;
        c.Next = 12;
    }
}
