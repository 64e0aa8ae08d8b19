/*
 * Runs card 328. Most options set c.Next straight to another card number, while the feast option
 * can turn the menu into a choice about the cook on this same card. After menu.Run finishes, the
 * chosen destination is saved in c.State.SavedCard, and the Suspicion check may then replace it
 * with card 335 or 336. The _picture field remembers whether the plain or the feast picture is
 * showing, so a prayer can restore it.
 */
using Jalleren.Cards.Scripts;

namespace Jalleren.Cards.Scripts;

public sealed class SabbatField : Card
{
    private const int Picture = 148;
    private const int FeastPicture = 138;
    private const int PrayerAnsweredPicture = 158;
    private const int NewsPicture = 146;
    private const int PrayerUnansweredPicture = 218;

    /// <summary>
    /// Reset to Picture at the start of every Run, switched to FeastPicture by GoToTheFeast and
    /// back by RefuseTheCook; PrayInASecludedSpot redraws it last.
    /// </summary>
    private int _picture;

    public override int Number => 328;

    public override int Run(CardContext c)
    {
        _picture = Picture;
        Show(c, Picture);

        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5, 6);
        c.SetCardItems();
        c.SetCardSaints(41, 53, 64, 135);
        // Slot 6 is the prayer line, so its state follows SaintsUsable rather than the Enable call
        // above.
        menu[6] = c.SaintsUsable();

        var assured = OptionHint.Saying("Success is assured.");
        menu.Run(
            new MenuLine(_ => c.Next = 330, assured),
            new MenuLine(_ => c.Next = 324, assured),
            new MenuLine(_ => c.Next = 325, assured),
            new MenuLine(_ => GoToTheFeast(c, menu), assured),
            new MenuLine(_ => c.Next = 329, assured),
            new MenuLine(_ => LeaveTheSabbat(c), assured),
            new MenuLine(_ => PrayInASecludedSpot(c),
                OptionHint.Saying("Select a person and a saint."),
                () => c.SaintPopupChanceHint()),
            new MenuLine(_ => RefuseTheCook(c, menu), assured),
            new MenuLine(_ => HelpTheCook(c), assured),
            new MenuLine(_ =>
            {
                c.Screen.Text(0, TextFrame.OnPicture);
                c.PassHours(0);
                c.Next = 98;
            }, assured));

        // Worked cases: Suspicion 7 without fact 17 gives 335, Suspicion 12 with fact 17 known
        // gives 336, and Suspicion 4 keeps the option's own choice. FoundOut is tested first, so
        // Suspicion 12 without fact 17 also gives 335.
        c.State.SavedCard = c.Next;
        c.Next = FoundOut(c) ? 335
            : SabbatFieldFacts.Value(c, SabbatFieldFacts.Suspicion) < 10 ? c.Next
            : 336;
        return c.Next;
    }

    private static bool FoundOut(CardContext c) =>
        SabbatFieldFacts.Value(c, SabbatFieldFacts.Suspicion) >= 5 &&
        !SabbatFieldFacts.Known(c, 17);

    private void GoToTheFeast(CardContext c, CardMenu menu)
    {
        // Without FeastSpoiled the feast is its own card, 323. With it, the menu is re-offered
        // here over the feast picture.
        if (!SabbatFieldFacts.Known(c, SabbatFieldFacts.FeastSpoiled))
        {
            c.Next = 323;
            return;
        }

        menu.Offer(6, 7, 8);
        _picture = FeastPicture;
        ShowPicture(c, _picture);
    }

    private static void LeaveTheSabbat(CardContext c)
    {
        c.Screen.Text(1, TextFrame.OnPicture);
        // A known FeastSpoiled at least doubles both penalties and also cuts the maximum of
        // attribute 6 by 2. AbandonSite then sets this place's ArrivalCard to 317.
        if (SabbatFieldFacts.Known(c, SabbatFieldFacts.FeastSpoiled))
        {
            c.AddSkill(-2, 9, -5);
            c.AddAttribute(-2, 6, -20);
            c.AddAttributeMaximum(-2, 6, -2);
        }
        else
        {
            c.AddSkill(-2, 9, -2);
            c.AddAttribute(-2, 6, -10);
        }

        SabbatFieldFacts.AbandonSite(c);
        c.Next = 12;
    }

    private void PrayInASecludedSpot(CardContext c)
    {
        int saint = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (saint == -1)
            return;

        if (saint == 0)
        {
            ShowPicture(c, PrayerUnansweredPicture);
            c.Screen.Text(4, TextFrame.OnPicture);
        }
        else
        {
            switch (c.MenuSlot)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                    ShowPicture(c, PrayerAnsweredPicture);
                    c.Screen.Text(2, TextFrame.OnPicture);
                    break;
            }

            ShowPicture(c, NewsPicture);
            c.Screen.Text(5, TextFrame.OnPicture);
        }

        ShowPicture(c, _picture);
    }

    private void RefuseTheCook(CardContext c, CardMenu menu)
    {
        SabbatFieldFacts.Add(c, SabbatFieldFacts.Suspicion, 1);
        menu.Offer(0, 0, 1, 2, 3, 4, 5);
        menu[6] = c.SaintsUsable();
        _picture = Picture;
        ShowPicture(c, _picture);
    }

    private static void HelpTheCook(CardContext c)
    {
        c.Screen.Text(7, TextFrame.OnPicture);
        SabbatFieldFacts.Add(c, SabbatFieldFacts.Suspicion, -1);
        c.Next = 330;
    }
}
