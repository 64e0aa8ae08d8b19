/*
 * Runs card 314, a pile of burned books. The first line offers praying, leaving or searching on.
 * Both a successful prayer and searching on end in StudyTheBook, which raises skill 11 for the
 * best member and retreats to -3. Searching on first costs the leader attributes, and a failed
 * prayer shows only a text.
 */
using System;

namespace Jalleren.Cards.Scripts;

public sealed class PileOfBurnedBooks : Card
{
    private const int BurnedBooksPicture = 135;
    private const int BookPicture = 134;

    public override int Number => 314;

    public override int Run(CardContext c)
    {
        Show(c, BurnedBooksPicture);

        c.Next = Number;
        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2);
        c.SetCardItems();
        c.SetCardSaints(63, 125, 15, 111);
        menu[1] = c.SaintsUsable();

        Func<OptionHint> stranger = OptionHint.Saying("You can always encounter the unknown");
        MenuLine leave = new(_ =>
        {
            c.BattleMode = BattleMode.Retreat;
            c.Next = CardEventClear.DoNothing;
        }, stranger);
        MenuLine repeat = new(_ => ShowTheRoomAgain(c), stranger);
        return menu.Run(
            new MenuLine(_ => menu.Offer(1, 3, 4), stranger),
            new MenuLine(_ => PurifyTheRoom(c),
                OptionHint.Saying("Select a person and a saint."), c.SaintPopupChanceHint),
            leave,
            leave,
            new MenuLine(_ => KeepSearching(c), stranger),
            repeat, repeat, repeat, repeat, repeat);
    }

    private void PurifyTheRoom(CardContext c)
    {
        // A -1 result leaves everything as it was, including Next, which is still this card.
        int saintEffect = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (saintEffect == -1)
            return;

        if (saintEffect == 0)
        {
            c.Screen.Text(5, TextFrame.OnPicture);
            return;
        }

        // The book picture is shown for text 4, and the burned books are shown again before text
        // 3.
        Show(c, BookPicture);
        c.Screen.Text(4, TextFrame.OnPicture);
        Show(c, BurnedBooksPicture);
        c.Screen.Text(3, TextFrame.OnPicture);
        StudyTheBook(c);
    }

    private static void KeepSearching(CardContext c)
    {
        c.Screen.Text(2, TextFrame.OnPicture);
        // Searching on costs the leader 2 Perception and 1 Divine Favor, then gives the same study
        // reward as the prayer.
        c.AddAttribute(c.Leader, (int)Core.Characters.Attribute.Perception, -2);
        c.AddAttribute(c.Leader, (int)Core.Characters.Attribute.DivineFavor, -1);
        StudyTheBook(c);
    }

    private static void StudyTheBook(CardContext c)
    {
        // The return value is dropped. The call is there so that BestMember holds the member found
        // for skill 11 before the 15 points are added.
        c.PartyMaxSkill(11);
        c.AddSkill(c.BestMember, 11, 15);
        c.BattleMode = BattleMode.Retreat;
        c.Next = -3;
    }

    private static void ShowTheRoomAgain(CardContext c)
    {
        c.Screen.Text(0, TextFrame.OnPicture);
        c.PassHours(0);
        c.Next = 98;
    }
}
