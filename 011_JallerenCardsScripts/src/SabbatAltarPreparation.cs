/*
 * Runs card 326, the altar preparation. Its opening choices open further options with Offer, and
 * most endings change Suspicion and SightsVisited through SabbatFieldFacts before moving to card
 * 322. Chance options roll c.Random(100) against the value of their hint method. A failed roll
 * leads into FightTheWitches, whose results 0 and 1 end in WanderOff and whose results 2 to 4 end
 * at card 334. c.Next starts as this card's Number, so a choice that leaves it untouched, such as
 * an aborted saint invocation, keeps play on this card.
 */
using Jalleren.Cards.Scripts;

namespace Jalleren.Cards.Scripts;

public sealed class SabbatAltarPreparation : Card
{
    private const int Picture = 148;
    private const int AfterTheFightPicture = 146;
    private const int OldManPicture = 155;
    private const int ForemanPicture = 149;

    public override int Number => 326;

    public override int Run(CardContext c)
    {
        Show(c, Picture);

        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1);
        c.SetCardItems();
        // PrayToPurifyThePlace reads the chosen saint back from c.CardSaints[c.MenuEntrySlot], so
        // this list sets which saints it can invoke.
        c.SetCardSaints(15, 43, 63, 111);

        var unknown = OptionHint.Saying("You can always encounter the unknown");
        var assured = OptionHint.Saying("Success is assured.");
        // Both final slots share this line, which shows text 0, calls PassHours(0) and moves to
        // card 98.
        var close = new MenuLine(_ =>
        {
            c.Screen.Text(0, TextFrame.OnPicture);
            c.PassHours(0);
            c.Next = 98;
        }, assured);

        return menu.Run(
            new MenuLine(_ => menu.Offer(1, 2, 3), unknown),
            new MenuLine(_ => menu.Offer(10, 6, 7), assured),
            new MenuLine(_ =>
            {
                SabbatFieldFacts.Add(c, SabbatFieldFacts.Suspicion, 2);
                c.Next = 322;
            }, unknown),
            new MenuLine(_ => PrayToPurifyThePlace(c, menu),
                OptionHint.Saying("Select a person and a saint."),
                () => c.SaintPopupChanceHint()),
            new MenuLine(_ =>
            {
                c.Screen.Text(5, TextFrame.OnPicture);
                FightTheWitches(c);
            }, assured),
            new MenuLine(chance => TalkToTheOldMan(c, chance), () => TalkingChance(c)),
            new MenuLine(_ => DrawThePentagrams(c), assured),
            new MenuLine(chance => SabotageTheAltar(c, chance), () => SabotageChance(c)),
            close, close);
    }

    private static void WanderOff(CardContext c, int suspicion)
    {
        SabbatFieldFacts.Add(c, SabbatFieldFacts.Suspicion, suspicion);
        ShowPicture(c, Picture);
        c.Screen.Text(4, TextFrame.OnPicture);
        SabbatFieldFacts.Add(c, SabbatFieldFacts.SightsVisited, 1);
        c.Next = 322;
    }

    private static void FightTheWitches(CardContext c)
    {
        // Results 0 and 1 go on through WanderOff with 2 more Suspicion, and results 2 to 4 go
        // through DropAway to card 334. Any other value matches no case and leaves c.Next
        // unchanged.
        int result = c.RunBattle(76, -1, 41, 3, 2, 13, 2, 6, -1, 0, 0);
        switch (result)
        {
            case 0 or 1:
                ShowPicture(c, AfterTheFightPicture);
                c.Screen.Text(6, TextFrame.OnPicture);
                WanderOff(c, 2);
                break;
            case 2 or 3 or 4:
                c.DropAway();
                c.Next = 334;
                break;
        }
    }

    private static void PrayToPurifyThePlace(CardContext c, CardMenu menu)
    {
        // Suspicion rises before the invocation, so it stays raised even when InvokeSaint returns
        // -1 and the method exits early.
        SabbatFieldFacts.Add(c, SabbatFieldFacts.Suspicion, 1);
        int saint = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (saint == -1)
            return;

        if (saint != 0)
        {
            ShowPicture(c, Picture);
            c.Screen.Text(2, TextFrame.OnPicture);
            SabbatFieldFacts.Note(c, SabbatFieldFacts.AltarPurified, 72);
            ShowPicture(c, Picture);
            c.Screen.Text(4, TextFrame.OnPicture);
            SabbatFieldFacts.Add(c, SabbatFieldFacts.SightsVisited, 1);
            c.Next = 322;
            return;
        }

        // A zero result keeps play here, re-offering the menu with Offer(3, 4, 5) over the old
        // man's picture.
        menu.Offer(3, 4, 5);
        ShowPicture(c, OldManPicture);
    }

    private static OptionHint TalkingChance(CardContext c) =>
        OptionHint.ChanceOf(c.PartyMaxSkillSum(10, 16), c.BestMember);

    private static void TalkToTheOldMan(CardContext c, int chance)
    {
        // The roll is compared inclusively: with a chance of 40, any roll up to 40 succeeds. On
        // success, a known InitiatorsCap adds text 11 after text 7.
        if (c.Random(100) <= chance)
        {
            if (SabbatFieldFacts.Known(c, SabbatFieldFacts.InitiatorsCap))
            {
                c.Screen.Text(7, TextFrame.OnPicture);
                c.Screen.Text(11, TextFrame.OnPicture);
            }
            else
            {
                c.Screen.Text(8, TextFrame.OnPicture);
            }

            SabbatFieldFacts.Add(c, SabbatFieldFacts.Suspicion, 1);
            c.PracticeSkill(-2, 16, 1, 10);
            ShowPicture(c, Picture);
            c.Screen.Text(4, TextFrame.OnPicture);
            SabbatFieldFacts.Add(c, SabbatFieldFacts.SightsVisited, 1);
            c.Next = 322;
        }
        else
        {
            c.Screen.Text(9, TextFrame.OnPicture);
            c.Screen.Text(5, TextFrame.OnPicture);
            FightTheWitches(c);
        }
    }

    private static void DrawThePentagrams(CardContext c)
    {
        ShowPicture(c, Picture);
        c.Screen.Text(12, TextFrame.OnPicture);
        // This is the only choice on this card that lowers Suspicion, paid for with skill 9 of
        // BestMember and 10 of attribute 6.
        SabbatFieldFacts.Add(c, SabbatFieldFacts.Suspicion, -1);
        c.AddSkill(c.BestMember, 9, -3);
        c.AddAttribute(-2, 6, -10);
        c.Screen.Text(4, TextFrame.OnPicture);
        SabbatFieldFacts.Add(c, SabbatFieldFacts.SightsVisited, 1);
        c.Next = 322;
    }

    /// <summary>
    /// Integer arithmetic: an average of 25 in skill 15 gives 25 * 3 = 75, then 75 / 2 = 37.
    /// </summary>
    private static OptionHint SabotageChance(CardContext c) =>
        OptionHint.ChanceOf(c.PartyAverageSkill(15) * 3 / 2);

    private static void SabotageTheAltar(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, ForemanPicture);
            c.Screen.Text(13, TextFrame.OnPicture);
            SabbatFieldFacts.Add(c, SabbatFieldFacts.Suspicion, 1);
            c.PracticeSkill(-2, 15, 1, 10);
            SabbatFieldFacts.Note(c, SabbatFieldFacts.AltarSabotaged, 72);
            ShowPicture(c, Picture);
            c.Screen.Text(4, TextFrame.OnPicture);
            SabbatFieldFacts.Add(c, SabbatFieldFacts.SightsVisited, 1);
            c.Next = 322;
        }
        else
        {
            // A failed sabotage shows text 14 over the foreman picture and starts the same fight
            // as option 4.
            ShowPicture(c, ForemanPicture);
            c.Screen.Text(14, TextFrame.OnPicture);
            FightTheWitches(c);
        }
    }
}
