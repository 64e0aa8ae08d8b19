/*
 * Runs card 324. The first screen offers dispersing the line, walking away, joining it or
 * preaching. Joining re-offers the menu via Offer(0, 4, 5) and stores the outcome of a single roll
 * in menu.Block. Most later paths end through SabbatFieldFacts.BackToTheField or ReturnToTheField
 * at card 322. A failed preaching roll leads into FightTheLine, whose results 0 and 1 reuse
 * DisperseTheLine.
 */
using Jalleren.Cards.Scripts;

namespace Jalleren.Cards.Scripts;

public sealed class SabbatMockBaptism : Card
{
    private const int Picture = 141;
    private const int AngryCrowdPicture = 160;

    public override int Number => 324;

    public override int Run(CardContext c)
    {
        Show(c, Picture);

        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3);
        c.SetCardItems();
        c.SetCardSaints(29, 43, 63);

        var people = OptionHint.Saying("You can always encounter the unknown");
        var assured = OptionHint.Saying("Success is assured.");

        return menu.Run(
            new MenuLine(_ => DisperseTheLine(c), people),
            new MenuLine(_ => WalkAway(c), assured),
            new MenuLine(chance => GetInLine(c, menu, chance),
                () => OverhearingChance(c)),
            new MenuLine(chance => Preach(c, chance), () => PreachingChance(c)),
            new MenuLine(_ => WalkAway(c), assured),
            new MenuLine(_ => TakeTheSoaking(c), assured),
            new MenuLine(_ => PrayAtTheStream(c, menu),
                OptionHint.Saying("Select a person and a saint."),
                () => c.SaintPopupChanceHint()),
            new MenuLine(_ => SabbatFieldFacts.BackToTheField(c, 1, 1), assured),
            new MenuLine(_ => TakeTheSoaking(c), assured),
            new MenuLine(_ =>
            {
                c.Screen.Text(0, TextFrame.OnPicture);
                c.PassHours(0);
                c.Next = 98;
            }, assured));
    }

    /// <summary>
    /// Adds 2 Suspicion and notes InitiatorsCap for 72 hours; SabbatAltarPreparation's
    /// TalkToTheOldMan tests InitiatorsCap with Known.
    /// </summary>
    private static void DisperseTheLine(CardContext c)
    {
        c.Screen.Text(1, TextFrame.OnPicture);
        SabbatFieldFacts.Add(c, SabbatFieldFacts.Suspicion, 2);
        SabbatFieldFacts.Note(c, SabbatFieldFacts.InitiatorsCap, 72);
        SabbatFieldFacts.ReturnToTheField(c, 1);
    }

    private static void WalkAway(CardContext c)
    {
        c.Screen.Text(3, TextFrame.OnPicture);
        SabbatFieldFacts.BackToTheField(c, 1, 1);
    }

    private static OptionHint OverhearingChance(CardContext c) =>
        OptionHint.ChanceOf(c.PartyMaxAttribute(3), c.BestMember);

    private static void GetInLine(CardContext c, CardMenu menu, int chance)
    {
        menu.Offer(0, 4, 5);
        menu[6] = c.SaintsUsable();
        // The roll happens once here, when the line is joined: 4 is stored on success and 5 on
        // failure.
        menu.Block = c.Random(100) <= chance ? 4 : 5;
    }

    private static OptionHint PreachingChance(CardContext c) =>
        OptionHint.ChanceOf(
            c.Skill(c.BestMember, 10) +
            c.PartyMaxAttribute(5) / 2,
            c.BestMember);

    private static void Preach(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(6, TextFrame.OnPicture);
            c.PracticeSkill(-2, 10, 1, 10);
            c.PartyMaxSkill(9);
            c.AddSkill(c.BestMember, 9, 1);
            c.AddAttribute(-2, 6, 5);
            SabbatFieldFacts.BackToTheField(c, 1, 1);
        }
        else
        {
            ShowPicture(c, AngryCrowdPicture);
            c.Screen.Text(7, TextFrame.OnPicture);
            ShowPicture(c, Picture);
            FightTheLine(c);
        }
    }

    private static void FightTheLine(CardContext c)
    {
        // Results 0 and 1 end like dispersing the line, and results 2 to 4 go through DropAway to
        // card 334. Any other value leaves c.Next unchanged.
        int result = c.RunBattle(74, -1, 41, 3, 2, 13, 2, 6, -1, 0, 0);
        switch (result)
        {
            case 0 or 1:
                DisperseTheLine(c);
                break;
            case 2 or 3 or 4:
                c.DropAway();
                c.Next = 334;
                break;
        }
    }

    private static void TakeTheSoaking(CardContext c)
    {
        c.Screen.Text(8, TextFrame.OnPicture);
        // The soaking costs 20 of skill 9, 20 of attribute 6 and 5 of that attribute's maximum,
        // but it lowers Suspicion by 3.
        c.AddSkill(-2, 9, -20);
        c.AddAttribute(-2, 6, -20);
        c.AddAttributeMaximum(-2, 6, -5);
        SabbatFieldFacts.BackToTheField(c, -3, 1);
    }

    private static void PrayAtTheStream(CardContext c, CardMenu menu)
    {
        int saint = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (saint == -1)
            return;

        if (saint == 0)
        {
            // A zero result re-offers the menu with Offer(13, 7, 8), keeping play on this card.
            menu.Offer(13, 7, 8);
            return;
        }

        // Each saint slot has its own outcome. Slot 0 lowers Suspicion by 3. Slot 1 gives 10 of
        // attribute 6, notes InitiationsEnded for 16 hours and counts 3 sights. Slot 2 gives the
        // same attribute but raises Suspicion. Any other slot changes nothing and leaves play
        // here.
        switch (c.MenuSlot)
        {
            case 0:
                c.Screen.Text(9, TextFrame.OnPicture);
                SabbatFieldFacts.BackToTheField(c, -3, 1);
                break;
            case 1:
                c.Screen.Text(11, TextFrame.OnPicture);
                c.AddAttribute(-2, 6, 10);
                SabbatFieldFacts.Note(c, SabbatFieldFacts.InitiationsEnded, 16);
                SabbatFieldFacts.BackToTheField(c, -1, 3);
                break;
            case 2:
                c.Screen.Text(12, TextFrame.OnPicture);
                c.AddAttribute(-2, 6, 10);
                SabbatFieldFacts.BackToTheField(c, 1, 1);
                break;
        }
    }
}
