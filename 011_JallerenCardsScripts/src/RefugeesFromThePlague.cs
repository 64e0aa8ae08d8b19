/*
 * Runs a plague-refugee encounter that may turn into a bandit ambush. Run computes a gift from the
 * purse and offers giving, a prayer for a cure, or leaving. Later menus come from SenseTheAmbush
 * (block 4 or 12: spring the ambush, leave, and possibly pray for guidance) and SpringTheAmbush
 * (block 5: bargain, pray, fight, surrender), which replace the current options in place while
 * Next stays on this card. ShowCardPicture records each new backdrop in _cardPicture so that
 * PrayForGuidance can put it back. Fights, surrender, and the cure and stop-the-attack prayers on
 * success all leave for the map.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 263 — Refugees from the Plague. Refugees beg for food and clothing or a prayer for their cure.
/// </summary>
public sealed class RefugeesFromThePlague : Card
{
    private const int RefugeesPicture = 160;
    private const int RoadPicture = 286;
    private const int AmbushPicture = 33;
    private const int PrayerPicture = 289;

    private int _cardPicture;

    public override int Number => 263;

    public override int Run(CardContext c)
    {
        _cardPicture = RefugeesPicture;
        Show(c, RefugeesPicture);
        c.Next = Number;

        var menu = Menu(c, 0, true);
        menu.Set(OptionState.Enabled, 0, 1, 9);

        // A total of 2,000 gives 101; the result lies in 1-480.
        var gift = Money.From(0, 0, (int)Math.Clamp(c.State.Party.Purse.TotalPfennigs / 20 + 1, 1, 480));
        c.Variables.Money[0] = gift;
        // An empty purse still gives a gift of 1, so option 0 is set to Shown.
        if (c.State.Party.Purse < gift)
        {
            menu[0] = OptionState.Shown;
        }

        c.SetCardSaints(115, 117, 85);
        menu[1] = c.SaintsUsable();
        menu.Popup = c.SaintPopupChanceHint;

        // Options 3 and 9 both spend an hour and leave: option 3 belongs to the sensed-ambush menu
        // and option 9 to the opening menu. Bargain's chance is Skill 10 plus Attribute 5, clamped
        // to 1-99, so 35 + 20 gives 55.
        return menu.Run(
            new MenuLine(_ => GiveFoodAndClothing(c, menu, gift), Unknown),
            new MenuLine(_ => PrayForTheirCure(c, menu), SelectASaint),
            new MenuLine(_ => SpringTheAmbush(c, menu), Unknown),
            new MenuLine(_ => { c.PassHours(1); c.LeaveForTheMap(); }, () => OptionHint.Say("No risk.", -2)),
            new MenuLine(_ => PrayForGuidance(c, menu), SelectASaint),
            new MenuLine(p => Bargain(c, menu, p),
                () => OptionHint.ChanceOf(Math.Clamp(c.Skill(-1, 10) + c.Attribute(-1, 5), 1, 99), c.Leader)),
            new MenuLine(_ => PrayToStopTheAttack(c), SelectASaint),
            new MenuLine(_ => FightTheBandits(c), () => OptionHint.Say("Success is assured.", -2)),
            new MenuLine(_ => Surrender(c), () => OptionHint.Say("Success is assured.", -2)),
            new MenuLine(_ => { c.PassHours(1); c.LeaveForTheMap(); }, () => OptionHint.Say("No risk.", -2)));
    }

    private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown", -2);

    private static OptionHint SelectASaint() => OptionHint.Say("Select a person and a saint.", -2);

    private void ShowCardPicture(CardContext c, int picture)
    {
        _cardPicture = picture;
        ShowPicture(c, picture);
    }

    private static void SenseTheAmbush(CardContext c, CardMenu menu, int block, bool withPrayer)
    {
        // Only with withPrayer does option 4 get its own four saints. Otherwise the Set call
        // leaves it hidden, so guidance is offered only on the menu reached from
        // GiveFoodAndClothing.
        menu.Block = block;
        menu.Set(OptionState.Enabled, 2, 3);
        menu.Set(OptionState.Hidden, 0, 1, 4, 5, 6, 7, 8, 9);
        if (withPrayer)
        {
            c.SetCardSaints(93, 37, 17, 67);
            menu[4] = c.SaintsUsable();
        }
    }

    private void SpringTheAmbush(CardContext c, CardMenu menu)
    {
        ShowCardPicture(c, AmbushPicture);
        menu.Block = 5;
        menu.Set(OptionState.Enabled, 5, 6, 7, 8);
        menu.Set(OptionState.Hidden, 0, 1, 2, 3, 4, 9);
        // The saints are replaced here, so option 6 is checked against this set of three rather
        // than the earlier ones.
        c.SetCardSaints(54, 61, 131);
        menu[6] = c.SaintsUsable();
    }

    private void GiveFoodAndClothing(CardContext c, CardMenu menu, Money gift)
    {
        // A roll of 85 or less is a plain gift paid from the purse. Otherwise a second roll
        // against the party's best attribute 3 decides whether the ambush is sensed (block 4) or
        // sprung at once.
        if (c.Random(100) <= 85)
        {
            c.PassHours(1);
            c.State.Party.Purse = c.State.Party.Purse.Subtract(gift);
            ShowCardPicture(c, RefugeesPicture);
            c.Screen.Text(1, TextFrame.OnPicture);
            c.PracticeSkill(-2, 9, 7, 10, -1);
            c.LeaveForTheMap();
            return;
        }
        if (c.Random(100) <= c.PartyMaxAttribute(3))
        {
            // RoadPicture is shown without being recorded, so a later guidance prayer restores the
            // refugee picture.
            ShowPicture(c, RoadPicture);
            SenseTheAmbush(c, menu, 4, withPrayer: true);
            return;
        }
        SpringTheAmbush(c, menu);
    }

    private void PrayForTheirCure(CardContext c, CardMenu menu)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int faith = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (faith == -1)
        {
            return;
        }
        // The outcome is rolled independently of faith. On 85 or less the prayer ends the card,
        // with nonzero faith giving text 3 and practice 25, and zero faith giving text 2.
        // Otherwise nonzero faith senses the ambush and zero springs it.
        if (c.Random(100) <= 85)
        {
            if (faith != 0)
            {
                ShowPicture(c, PrayerPicture);
                c.Screen.Text(3, TextFrame.OnPicture);
                c.PracticeSkill(-2, 9, 7, 25, 0);
            }
            else
            {
                ShowPicture(c, PrayerPicture);
                c.Screen.Text(2, TextFrame.OnPicture);
                c.PracticeSkill(-2, 9, 0, 10, -1);
            }
            c.LeaveForTheMap();
            return;
        }
        if (faith != 0)
        {
            ShowCardPicture(c, 16);
            SenseTheAmbush(c, menu, 12, false);
        }
        else
        {
            SpringTheAmbush(c, menu);
        }
    }

    private void PrayForGuidance(CardContext c, CardMenu menu)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int faith = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (faith == -1)
        {
            return;
        }
        // Only a result of exactly 1 reveals the ambush; 0 and any other value except -1 show text
        // 2. Either way the backdrop is restored and the card reruns.
        if (faith == 1)
        {
            ShowPicture(c, 16);
            SenseTheAmbush(c, menu, 12, false);
        }
        else
        {
            ShowPicture(c, PrayerPicture);
            c.Screen.Text(2, TextFrame.OnPicture);
        }
        ShowPicture(c, _cardPicture);
        c.Next = Number;
    }

    private void Bargain(CardContext c, CardMenu menu, int chance)
    {
        // On success the bandits parley, and block 6 leaves only fight (7) and surrender (8). On
        // failure text 13 is shown and the fight starts at once.
        if (c.Random(100) <= chance)
        {
            ShowCardPicture(c, AmbushPicture);
            menu.Block = 6;
            menu.Set(OptionState.Enabled, 7, 8);
            menu.Set(OptionState.Hidden, 0, 1, 2, 3, 4, 5, 6, 9);
        }
        else
        {
            ShowPicture(c, AmbushPicture);
            c.Screen.Text(13, TextFrame.OnPicture);
            FightTheBandits(c);
        }
    }

    private static void PrayToStopTheAttack(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int faith = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 changes nothing, 0 leads to battle, and any other result shows text 7 and
        // leaves.
        switch (faith)
        {
            case -1:
                return;
            case 0:
                FightTheBandits(c);
                break;
            default:
                ShowPicture(c, PrayerPicture);
                c.Screen.Text(7, TextFrame.OnPicture);
                c.LeaveForTheMap();
                break;
        }
    }

    private static void Surrender(CardContext c)
    {
        c.LoseItems(-2);
        c.PassHours(1);
        ShowPicture(c, RoadPicture);
        c.Screen.Text(9, TextFrame.OnPicture);
        c.LeaveForTheMap();
    }

    private static void FightTheBandits(CardContext c)
    {
        // The battle values follow the party lore level. For example, lore 6 with a roll of 1
        // gives others = 1 + 1 + 1 = 3, a fourth value of 22 because 6 > 5, and a fifth value of 6
        // % 5 = 1.
        int loreLevel = c.PartyLoreLevel();
        int count = c.Random(5) + 3;
        int others = c.Random(3) + loreLevel / 4 + 1;
        var result = c.RunBattle(48, -1,
        [
            7, others, count, loreLevel > 5 ? 22 : 18, loreLevel % 5, 1, -1, 0, 0,
        ]);
        ShowPicture(c, RoadPicture);
        // Any result outside 0-4 only leaves for the map.
        switch (result)
        {
            case 0:
                c.PassHours(1);
                c.Screen.Text(8, TextFrame.OnPicture);
                break;
            case 1 or 2:
                // Each unconscious member is set Dead and loses their items. Chosen[0] ends on the
                // last such member, or keeps its earlier value if there is none.
                for (int i = 0; i < c.PartySize; i++)
                {
                    if (c.Status(i) == CharacterStatus.Unconscious)
                    {
                        c.SetStatus(i, CharacterStatus.Dead);
                        c.LoseItems(i);
                        c.Variables.Chosen[0] = i;
                    }
                }
                // This waits until hour 18, shows text 11, then waits again until hour 5.
                c.PassHours(c.HoursUntil(18));
                c.Screen.Text(11, TextFrame.OnPicture);
                c.PassHours(c.HoursUntil(5));
                break;
            // Results 3 and 4 differ only in the text shown, 10 or 9.
            case 3:
                c.PassHours(1);
                c.LoseItems(-2);
                c.Variables.Chosen[0] = c.Leader;
                c.Screen.Text(10, TextFrame.OnPicture);
                break;
            case 4:
                c.PassHours(1);
                c.LoseItems(-2);
                c.Variables.Chosen[0] = c.Leader;
                c.Screen.Text(9, TextFrame.OnPicture);
                break;
        }
        c.LeaveForTheMap();
    }
}
