/*
 * Runs a roadside caravan encounter whose menu each option body rebuilds in place. Each handler
 * sets a Block and a new set of Enabled and Hidden options and keeps Next on this card, or else
 * leaves for the map or moves to another card. A hidden roll stored in State.SavedCard marks the
 * caravan as bandits in disguise. When that flag is set, the news, trade and ride options divert
 * to FaceTheDisguisedBandits. _cardPicture remembers the current backdrop, so a prayer can show
 * its own picture and then restore it. Every fight route ends in FightTheBandits, which turns the
 * battle result into text and leaves for the map.
 */
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 260 — Merchant Caravan on the Road. A peddler caravan offers trade, news, or a ride along.
/// </summary>
public sealed class MerchantCaravanOnTheRoad : Card
{
    private const int CaravanPicture = 357;
    private const int BanditLeaderPicture = 81;
    private const int FleePicture = 145;

    /// <summary>
    /// Backdrop to return to after a prayer's own picture. Run resets it to the caravan, and only a
    /// spotted bandit leader changes it.
    /// </summary>
    private int _cardPicture;

    public override int Number => 260;

    public override int Run(CardContext c)
    {
        _cardPicture = CaravanPicture;
        Show(c, CaravanPicture);
        c.Next = Number;

        var menu = Menu(c, 0, true);
        menu.Set(OptionState.Enabled, 1, 2, 3, 4);

        // Disguised treats any nonzero value here as bandits in disguise, so a roll of 8 or less
        // sets the flag for this visit.
        c.State.SavedCard = c.Random(100) <= 8 ? 1 : 0;
        // Trip length in days, which TravelWithTheCaravan uses for both the hours passed and the
        // bonus. For example, a roll of 2 gives (2 + 1) * 2 = 6 days.
        c.Variables.Numbers[0] = (c.Random(4) + 1) * 2;
        c.PartyMaxAttribute(3);
        c.Variables.Chosen[0] = c.BestMember;

        // When event 87 has started, the card opens directly on the merchants' menu (block 13),
        // with option 2 added to options 1 and 4.
        if (c.Events.Started(87))
        {
            TalkingWithTheMerchants(c, menu);
            menu[2] = OptionState.Enabled;
        }

        c.SetCardSaints(17, 37, 67, 93);
        // Only an option that is still enabled takes the saints check, so the prayer stays hidden
        // on the merchants' menu.
        if (menu[3] == OptionState.Enabled)
        {
            menu[3] = c.SaintsUsable();
        }
        menu.Popup = c.SaintPopupChanceHint;

        // Options 0-4 form the opening menu, options 5-6 follow a granted ride, and options 7-9
        // belong to the bandit menus. For option 2 the chance is (Skill 10 / 2 + Attribute 5 +
        // party average Skill 9) / 2, clamped to 1-99. For example, 40, 20 and 30 give (20 + 20 +
        // 30) / 2 = 35. AskToTravelAlong and RunAway compare the value p their lines receive
        // against a roll.
        return menu.Run(
            new MenuLine(_ => ExchangeNews(c, menu), Unknown),
            new MenuLine(_ => Trade(c, menu), Unknown),
            new MenuLine(p => AskToTravelAlong(c, menu, p),
                () => OptionHint.ChanceOf(
                          Math.Clamp(
                              (c.Skill(-1, 10) / 2
                               + c.Attribute(-1, 5)
                               + c.PartyAverageSkill(9)) / 2,
                              1, 99),
                          c.Leader)),
            new MenuLine(_ => PrayForInsight(c, menu), () => OptionHint.Say("XXX Saint % success msg XXX.", -2)),
            new MenuLine(_ => LetThemPass(c), () => OptionHint.Say("Success is assured.", -2)),
            new MenuLine(_ => TravelWithTheCaravan(c), Unknown),
            new MenuLine(_ => { c.Screen.Text(15, TextFrame.OnPicture); c.LeaveForTheMap(); }, Unknown),
            new MenuLine(_ => FightTheBandits(c, ambushed: false), () => OptionHint.Say("Enter Combat", -2)),
            new MenuLine(_ => LetThemPass(c), Unknown),
            new MenuLine(p => RunAway(c, p),
                () => OptionHint.ChanceOf(
                          Math.Clamp(c.PartyAverageEffectiveAgility() + c.PartyMaxSkill(18), 1, 99),
                          -2)));
    }

    private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown", -2);

    /// <summary>
    /// Any nonzero value in State.SavedCard counts, not only the 1 set by Run's roll.
    /// </summary>
    private static bool Disguised(CardContext c) => c.State.SavedCard != 0;

    // ---- Menu option bodies ---------------------------------------------

    private static void TalkingWithTheMerchants(CardContext c, CardMenu menu)
    {
        // Block 13 offers only trade (1) and let them pass (4). A caller that also wants option 2
        // enables it after this call, as Run does.
        menu.Block = 13;
        menu.Set(OptionState.Enabled, 1, 4);
        menu.Set(OptionState.Hidden, 0, 2, 3, 5, 6, 7, 8, 9);
    }

    private void FaceTheDisguisedBandits(CardContext c, CardMenu menu)
    {
        // Spotting the disguise needs the party's best attribute 3 plus a roll to reach 60, so 45
        // + 15 succeeds and 45 + 14 does not. Success opens block 12 with fight (7) and run (9);
        // failure starts the ambushed battle.
        if (c.PartyMaxAttribute(3) + c.Random(20) >= 60)
        {
            _cardPicture = BanditLeaderPicture;
            ShowPicture(c, BanditLeaderPicture);
            menu.Block = 12;
            menu.Set(OptionState.Hidden, 0, 1, 2, 3, 4, 5, 6, 8);
            menu.Set(OptionState.Enabled, 7, 9);
            c.Next = Number;
        }
        else
        {
            ShowPicture(c, FleePicture);
            c.Screen.Text(7, TextFrame.OnPicture);
            FightTheBandits(c, ambushed: true);
        }
    }

    private void ExchangeNews(CardContext c, CardMenu menu)
    {
        // Without the disguise, this switches to the merchants' menu and calls EventHere(87, 3).
        // It then stores this card's number in both saved-card slots and hands control to card
        // 110.
        if (Disguised(c))
        {
            FaceTheDisguisedBandits(c, menu);
            return;
        }
        TalkingWithTheMerchants(c, menu);
        c.EventHere(87, 3);
        c.State.SavedCard = Number;
        c.State.SavedCard2 = Number;
        c.Next = 110;
    }

    private void Trade(CardContext c, CardMenu menu)
    {
        if (Disguised(c))
        {
            FaceTheDisguisedBandits(c, menu);
            return;
        }
        c.State.CurrentLocation = -1;
        // The shop offered depends on the last digit of the map Y. A negative Y gives a negative
        // remainder in C#, which matches no case, so no shop opens.
        switch (c.State.MapPosition.Y % 10)
        {
            case 0: c.OpenShop(-1, "merchant", 1, 0); break;
            case 1: c.OpenShop(-1, "merchant", 2, 0); break;
            case 2: c.OpenShop(-1, "merchant", 4, 0); break;
            case 3: c.OpenShop(-1, "merchant", 32, 4); break;
            case 4: c.OpenShop(-1, "merchant", 0, 2096); break;
            case 5: c.OpenShop(-1, "merchant", 0, 1024); break;
            case 6: c.OpenShop(-1, "merchant", 64, 0); break;
            case 7: c.OpenShop(-1, "merchant", 128 | 2, 0); break;
            case 8: c.OpenShop(-1, "merchant", short.MinValue, 4096 | 1); break;
            case 9: c.OpenShop(-1, "merchant", 1024, 0); break;
        }
        menu.Block = 13;
        menu[0] = OptionState.Hidden;
        menu[1] = OptionState.Enabled;
        // A ride request that was already refused stays Shown rather than being enabled again.
        if (menu[2] != OptionState.Shown)
        {
            menu[2] = OptionState.Enabled;
        }
        menu[4] = OptionState.Enabled;
        menu.Set(OptionState.Hidden, 3, 5, 6, 7, 8, 9);
        c.Next = Number;
    }

    private void AskToTravelAlong(CardContext c, CardMenu menu, int chance)
    {
        if (Disguised(c))
        {
            FaceTheDisguisedBandits(c, menu);
            return;
        }
        // Success opens block 1, where option 5 rides with the caravan and option 6 declines and
        // leaves for the map. Failure shows text 2 and falls back to the merchants' menu.
        if (c.Random(100) <= chance)
        {
            menu.Block = 1;
            menu.Set(OptionState.Enabled, 5, 6);
            menu.Set(OptionState.Hidden, 0, 1, 2, 3, 4, 7, 8, 9);
            c.Next = Number;
            return;
        }
        c.Screen.Text(2, TextFrame.OnPicture);
        TalkingWithTheMerchants(c, menu);
        // This is set after TalkingWithTheMerchants has hidden option 2, so the refused request
        // stays visible as Shown.
        menu[2] = OptionState.Shown;
        c.Next = Number;
    }

    private void PrayForInsight(CardContext c, CardMenu menu)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int faith = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 returns with nothing changed. If the bandits are disguised, a nonzero
        // result reveals them, opens block 6 (fight 7, let pass 8) and restores the backdrop at
        // once. Otherwise a nonzero result shows text 4, zero shows text 3, and the card reruns.
        switch (faith)
        {
            case -1:
                return;
            case not 0 when Disguised(c):
                ShowPicture(c, BanditLeaderPicture);
                menu.Block = 6;
                menu.Set(OptionState.Enabled, 7, 8);
                menu.Set(OptionState.Hidden, 0, 1, 2, 3, 4, 5, 6, 9);
                ShowPicture(c, _cardPicture);
                return;
            case not 0:
                ShowPicture(c, 289);
                c.Screen.Text(4, TextFrame.OnPicture);
                break;
            default:
                ShowPicture(c, 16);
                c.Screen.Text(3, TextFrame.OnPicture);
                break;
        }
        c.Next = Number;
        ShowPicture(c, _cardPicture);
    }

    private static void LetThemPass(CardContext c)
    {
        ShowPicture(c, FleePicture);
        c.Screen.Text(5, TextFrame.OnPicture);
        c.PassHours(3);
        c.LeaveForTheMap();
    }

    private static void TravelWithTheCaravan(CardContext c)
    {
        c.Screen.Text(14, TextFrame.OnPicture);
        // The days in Numbers[0] become hours, so 6 days pass 144 hours.
        c.PassHours(c.Variables.Numbers[0] * 24);
        c.PracticeSkill(-2, 9, 7, 10, 0);
        for (int i = 0; i < 5; i++)
        {
            // Each present member gains, by Skill/5 plus the days, e.g. 37
            // and 6 give 13.
            if (c.Status(i) != CharacterStatus.Empty)
            {
                c.AddAttribute(i, 6, c.Skill(i, 8) / 5 + c.Variables.Numbers[0]);
            }
        }
        // The party ends up in the city nearest its map position, and Next moves on to card 12.
        var city = c.NearestCity(c.State.MapPosition.X, c.State.MapPosition.Y);
        c.State.CurrentLocation = city;
        c.LoadCity(city);
        c.Next = 12;
    }

    private static void RunAway(CardContext c, int chance)
    {
        // A roll within the chance escapes until hour 18; otherwise the bandits are fought without
        // the ambush flag.
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, FleePicture);
            c.Screen.Text(9, TextFrame.OnPicture);
            c.PassHours(c.HoursUntil(18));
            c.LeaveForTheMap();
        }
        else
        {
            FightTheBandits(c, ambushed: false);
        }
    }

    private static void FightTheBandits(CardContext c, bool ambushed)
    {
        // mixed puts 2 in both the first and fourth battle values, or 15 and 22 otherwise. For
        // example, lore 9 with a roll of 1 gives others = 1 + 2 + 1 = 4 and a fifth value of 9 % 3
        // + 1 = 1.
        int mixed = c.Random(2);
        int loreLevel = c.PartyLoreLevel();
        int count = c.Random(5) + 3;
        int others = c.Random(3) + loreLevel / 4 + 1;
        // Battle 48 is used when ambushed, 47 otherwise.
        var result = c.RunBattle(ambushed ? 48 : 47, -1,
        [
            mixed != 0 ? 2 : 15, others, count, mixed != 0 ? 2 : 22, loreLevel % 3 + 1, 1, -1, 0, 0,
        ]);
        // Results 0 to 4 each pick a picture and a text; any other result only leaves for the map.
        switch (result)
        {
            case 0:
                c.PassHours(1);
                ShowPicture(c, 3);
                c.Screen.Text(8, TextFrame.OnPicture);
                c.PracticeSkill(-2, 9, 7, 15, 0);
                break;
            case 1 or 2:
                // Results 1 and 2 call RejoinAway and then wait until hour 18.
                c.RejoinAway();
                c.PassHours(c.HoursUntil(18));
                ShowPicture(c, FleePicture);
                c.Screen.Text(9, TextFrame.OnPicture);
                break;
            case 3:
                LeftForDead(c);
                ShowPicture(c, 286);
                c.Screen.Text(11, TextFrame.OnPicture);
                break;
            case 4:
                LeftForDead(c);
                ShowPicture(c, BanditLeaderPicture);
                c.Screen.Text(10, TextFrame.OnPicture);
                break;
        }
        c.LeaveForTheMap();
    }

    private static void LeftForDead(CardContext c)
    {
        // BestMember is read after PartyMinAttribute(1). It is recorded in Chosen[0] and set Able
        // before DeleteMember is called on it, and the -2 target then gets attribute 0 set to 1
        // and attribute 1 set to a roll plus 1.
        c.LoseItems(-2);
        c.PartyMinAttribute(1);
        int survivor = c.BestMember;
        c.Variables.Chosen[0] = survivor;
        c.SetStatus(survivor, CharacterStatus.Able);
        c.DeleteMember(survivor);
        c.SetAttribute(-2, 0, 1);
        c.SetAttribute(-2, 1, c.Random(10) + 1);
        c.PracticeSkill(-2, 9, 0, 10, 0);
        c.PassHours(c.HoursUntil(18));
    }
}
