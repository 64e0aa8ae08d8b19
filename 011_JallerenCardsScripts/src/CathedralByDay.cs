/*
 * Runs the daytime cathedral card. Run derives nine menu options from the party purse, location
 * queries 0x25 and 0x26, relic items, reputation and the canon's quest events, then dispatches to
 * the chosen action. Amounts are handled as pfennig totals and split back into florins, groschen
 * and pfennigs by Pfennigs. Run records standing in c.StandingSeen, which the chance hints and
 * AcceptTheRelic read later. Errand paths store return data in c.State.SavedCard and SavedCard2
 * before jumping to card 111, 144 or 337. Ordinary actions return to this card, or to card 51
 * after dark.
 */
using System;
using Jalleren.Core.Economy;
using Jalleren.Core.Time;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// The cathedral by day: mass, a priest, a donation, a patron and a relic
/// errand.
/// </summary>
public sealed class CathedralByDay : Card
{
    public const int CardNumber = 50;

    private const string MsgName = "$Cathe00";
    private const int Picture = 18;
    private const int MassPicture = 272;
    private const int NavePicture = 268;
    private const int AltarPicture = 270;
    private const int ChapelPicture = 271;
    private const int CanonPicture = 243;
    private const int CathedralAtNight = 51;
    private const int Church = 19;
    private const int Sanctuary = 129;
    private const int ErrandOffered = 144;
    private const int Errand10Offered = 337;
    private const int CanonsErrand = 111;
    private const uint Relic = 0x1000;          /* 1 << 12 */
    private const int Canon = 3;
    private const int MerchantBusy = 7;
    private const int Politics = 2;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        c.Screen.Show(MsgName, PictureNames.Of(Picture));

        // Ten states are built, but only indices 0 to 8 are copied into the menu below.
        OptionState[] options = new OptionState[10];
        for (int i = 0; i < options.Length; i++) options[i] = OptionState.Enabled;
        options[2] = OptionState.Enabled;
        options[5] = OptionState.Shown;
        options[8] = OptionState.Hidden;
        options[9] = OptionState.Hidden;

        int standing = c.Reputation(c.Here);
        c.StandingSeen = standing;

        // Option 2, the donation, needs at least 7200 pfennigs, which is 30 florins at 240
        // pfennigs a florin.
        long purse = c.State.Party.Purse.TotalPfennigs;
        if (purse < 7200)
            options[2] = OptionState.Hidden;

        // Money[0] holds a third of the purse and Money[1] the rest. For example, 9000 pfennigs
        // gives 3000 (12 florins 10 groschen) and 6000 (25 florins).
        long donation = purse / 3;
        c.Variables.Money[0] = Pfennigs(donation);
        c.Variables.Money[1] = Pfennigs(purse - donation);

        // A zero answer to query 0x26 hides patron option 3, and a zero answer to query 0x25 hides
        // relic request option 4.
        if (c.HereQuery(0x26) == 0) options[3] = OptionState.Hidden;
        if (c.HereQuery(0x25) == 0) options[4] = OptionState.Hidden;
        // Option 5 moves from Shown to Enabled when the party holds any relic-flagged item.
        if (c.CountItemsWithFlags(-2, Relic) != 0) options[5] = OptionState.Enabled;
        if (!c.Hostile() && standing > -10) options[6] = OptionState.Shown;

        // A resolved quest 10 or quest 3 of the canon here reveals option 8 and hides option 4.
        // Either quest still carrying a value, or an event of type 7 for the canon here, also
        // hides option 4.
        if (c.Events.ResolvedQuestAt(10, Canon, c.Here) || c.Events.ResolvedQuestAt(Canon, Canon, c.Here))
        {
            options[8] = OptionState.Enabled;
            options[4] = OptionState.Hidden;
        }
        if (c.Events.QuestWithValue(10, Canon, c.Here) || c.Events.QuestWithValue(Canon, Canon, c.Here) || c.EventTypeAtHere(MerchantBusy, Canon))
            options[4] = OptionState.Hidden;

        c.SetCardItems();
        c.SetCardSaints();

        CardMenu menu = Menu(c, 0);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8);
        for (int i = 0; i <= 8; i++)
            menu[i] = options[i];

        // Set before the menu runs so that any choice that does not assign c.Next comes back to
        // this card.
        c.Next = Number;
        return menu.Run(
            new MenuLine(() => AttendMass(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(chance => TalkToAPriest(c, chance), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => Donate(c), () => OptionHint.Say("Success is assured.", c.Leader)),
            new MenuLine(chance => AskAboutThePatron(c, chance), () => PatronChance(c)),
            new MenuLine(chance =>
            {
                // Whatever the outcome, the request option 4 is hidden for the rest of this menu
                // run.
                AskForARelic(c, chance);
                menu[4] = OptionState.Hidden;
            }, () => RelicChance(c)),
            new MenuLine(() => menu[5] = DonateARelic(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => { c.PassHours(0); c.Next = Sanctuary; }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => { c.PassHours(0); c.Next = Church; }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => AcceptTheRelic(c), () => AcceptHint(c)));
    }

    /// <summary>
    /// Returns this card by daylight and card 51 otherwise; most actions use it to decide where to
    /// return after time has passed.
    /// </summary>
    private static int CathedralForTheHour(CardContext c) =>
        c.IsDaylight ? CardNumber : CathedralAtNight;

    private static void BackToTheNave(CardContext c)
    {
        ShowPicture(c, Picture);
    }

    private static void AttendMass(CardContext c)
    {
        bool conducted = false;
        int holiness = c.HereQuery(2);
        int slot = 6;
        // Band 2 always holds mass. Bands 3, 4 and 5 need holiness 6, 7 and 8, and below that any
        // holiness above 3 moves the name slot to 18. Band 6 needs 5 and band 7 needs 7; other
        // bands never hold it. For example, band 4 with holiness 5 fails with slot 18.
        switch (TimeOfDay.BandFromOne((int)c.State.Date.Hour))
        {
            case 2:
                conducted = true;
                break;
            case 3:
            case 4:
            case 5:
                int bar = TimeOfDay.BandFromOne((int)c.State.Date.Hour) == 3 ? 6
                    : TimeOfDay.BandFromOne((int)c.State.Date.Hour) == 4 ? 7 : 8;
                if (holiness >= bar) conducted = true;
                else if (holiness > 3) slot = 18;
                break;
            case 6:
                if (holiness >= 5) conducted = true;
                break;
            case 7:
                if (holiness >= 7) conducted = true;
                break;
        }

        if (conducted)
        {
            // Each member gains attribute 6 by skill 8 / 60 + skill 11 / 40 + 1, so skills 60 and
            // 80 give 1 + 2 + 1 = 4.
            for (int m = 0; m < c.PartySize; m++)
                c.AddAttribute(m, 6, c.Skill(m, 8) / 60 + c.Skill(m, 11) / 40 + 1);
            // Waits until hour (band + 1) * 3, so band 2 waits until hour 9.
            c.WaitUntilHour((TimeOfDay.BandFromOne((int)c.State.Date.Hour) + 1) * 3);
            ShowPicture(c, MassPicture);
            c.Screen.Text(2, TextFrame.OnPicture);
            BackToTheNave(c);
            c.Next = CathedralForTheHour(c);
            return;
        }

        // On failure the slot is named into text slot 3 and the party returns to card 50 without
        // the daylight check.
        c.PassHours(0);
        c.NameToSlot(3, slot, 0);
        ShowPicture(c, NavePicture);
        c.Screen.Text(1, TextFrame.OnPicture);
        BackToTheNave(c);
        c.Next = CardNumber;
    }

    private static void TalkToAPriest(CardContext c, int chance)
    {
        // The hour passes before anything else, so the return card chosen at the end reflects the
        // later time.
        c.PassHours(1);
        int relic = c.HereQuery(0x25);
        c.Variables.Numbers[0] = relic;
        if (relic != 0)
            c.NameToSlot(0, relic, 0);

        // While quest 2 is at this location with a nonzero fact 0, the talk becomes a roll. A roll
        // below chance sends the party to card 111, with this cathedral saved as the return card.
        // Any other roll shows text 21.
        if (c.Events.QuestAt(Politics, c.Here) && c.Events.FactValue(Politics, 0, c.Here) != 0)
        {
            if (c.Random(100) < chance)
            {
                ShowPicture(c, CanonPicture);
                c.Screen.Text(20, TextFrame.OnPicture);
                c.State.SavedCard = CathedralForTheHour(c);
                c.Next = CanonsErrand;
                return;
            }
            ShowPicture(c, NavePicture);
            c.Screen.Text(21, TextFrame.OnPicture);
        }
        else
        {
            // Otherwise relic value 0, 1 or other picks text 3, 4 or 5 when there is no patron.
            // When the patron is named into slot 1, the same values pick text 6, 7 or 8.
            int also = c.HereQuery(0x26);
            if (also == 0)
            {
                ShowPicture(c, relic == 0 ? AltarPicture : ChapelPicture);
                c.Screen.Text(relic == 0 ? 3 : (relic == 1 ? 4 : 5), TextFrame.OnPicture);
            }
            else
            {
                c.NameToSlot(1, also, 1);
                ShowPicture(c, relic == 0 ? NavePicture : ChapelPicture);
                c.Screen.Text(relic == 0 ? 6 : (relic == 1 ? 7 : 8), TextFrame.OnPicture);
            }
        }
        BackToTheNave(c);
        c.Next = CathedralForTheHour(c);
    }

    /// <summary>A pfennig count as florins, groschen and pfennigs, so no field passes 16 bits.</summary>
    private static Money Pfennigs(long total) => Money.From((int)(total / 240), (int)(total % 240 / 12), (int)(total % 12));

    private static void Donate(CardContext c)
    {
        // Takes a third of the purse in whole pfennigs. With 9000 pfennigs, 3000 are removed and
        // attribute 6 rises by 3000 / 200 = 15; the rise is capped at 30.
        int given = (int)(c.State.Party.Purse.TotalPfennigs / 3);
        c.State.Party.Purse = c.State.Party.Purse.Subtract(Pfennigs(given));
        c.AddAttribute(-1, 6, Math.Clamp(given / 200, 0, 30));
        c.PracticeSkill(-1, 9, 7, 10, 0);

        // The reply follows the amount: under 240 pfennigs (one florin) gives text 9, under 1440
        // text 10, under 3600 text 11, and anything higher the chapel picture with text 12. A gift
        // of 3000 gives text 11.
        if (given < 240)
        { ShowPicture(c, NavePicture); c.Screen.Text(9, TextFrame.OnPicture); }
        else if (given < 1440)
        { ShowPicture(c, NavePicture); c.Screen.Text(10, TextFrame.OnPicture); }
        else if (given < 3600)
        { ShowPicture(c, NavePicture); c.Screen.Text(11, TextFrame.OnPicture); }
        else
        { ShowPicture(c, ChapelPicture); c.Screen.Text(12, TextFrame.OnPicture); }

        c.PassHours(1);
        BackToTheNave(c);
        c.Next = CathedralForTheHour(c);
    }

    private static OptionHint PatronChance(CardContext c)
    {
        int chance;
        // Any negative standing gives 0, which the clamp below raises to 1. Otherwise the chance
        // is (half faith + half piety + power + standing) / 3. Faith 60, piety 40, power 30 and
        // standing 20 give (30 + 20 + 30 + 20) / 3 = 33.
        if (c.StandingSeen < 0)
            chance = 0;
        else
        {
            int faith = c.Skill(-1, 9);
            int piety = c.Skill(-1, 8);
            int power = c.Skill(-1, 12);
            chance = (piety / 2 + faith / 2 + power + c.StandingSeen) / 3;
        }
        return OptionHint.ChanceOf(Math.Clamp(chance, 1, 99), c.Leader);
    }

    private static void AskAboutThePatron(CardContext c, int chance)
    {
        int patron = c.HereQuery(0x26);
        // Success costs (100 - skill 8) / 10 hours, 4 hours at skill 60, and teaches the leader
        // the patron saint from query 0x26. Failure costs one hour.
        if (c.Random(100) < chance)
        {
            c.PassHours((100 - c.Skill(-1, 8)) / 10);
            c.LearnSaint(-1, patron);
            c.Variables.Chosen[0] = c.Leader;
            ShowPicture(c, NavePicture);
            c.Screen.Text(13, TextFrame.OnPicture);
        }
        else
        {
            c.PassHours(1);
            ShowPicture(c, NavePicture);
            c.Screen.Text(14, TextFrame.OnPicture);
        }
        BackToTheNave(c);
        c.Next = CathedralForTheHour(c);
    }

    /// <summary>
    /// Only standing above 51 gives more than the minimum of 1; standing 70 shows 20.
    /// </summary>
    private static OptionHint RelicChance(CardContext c) =>
        OptionHint.ChanceOf(Math.Clamp(c.StandingSeen - 50, 1, 99), c.Leader);

    private static void AskForARelic(CardContext c, int chance)
    {
        int draw = c.Random(100);
        // One draw splits three ways. A draw at or below half the chance starts quest 3 towards
        // the nearest type-2 location and jumps to card 144. A draw at or below the full chance
        // starts quest 10 and jumps to 337. Higher draws are refused. With chance 20, these are
        // draws 0 to 10, 11 to 20 and 21 to 99.
        if (draw <= chance / 2)
        {
            Location here = c.State.Locations[c.Here];
            c.Variables.Location = c.NearestLocationOfType(here.X, here.Y, 2);
            c.StartQuest3(3, c.Variables.Location, c.City.Ordinal + 101, 15, 2, c.HereQuery(0x25));
            c.PassHours(6);
            c.State.SavedCard = CathedralForTheHour(c);
            c.State.SavedCard2 = c.Variables.Location;
            c.Next = ErrandOffered;
        }
        else if (draw <= chance)
        {
            ShowPicture(c, CanonPicture);
            c.Screen.Text(15, TextFrame.OnPicture);
            // The order is the reverse of the first branch: SavedCard takes StartQuest10's result
            // and SavedCard2 the return card.
            c.State.SavedCard = c.StartQuest10(0);
            c.State.SavedCard2 = CathedralForTheHour(c);
            c.Next = Errand10Offered;
        }
        else
        {
            ShowPicture(c, NavePicture);
            c.Screen.Text(16, TextFrame.OnPicture);
            c.PassHours(1);
            // A refusal records an event of type 95 at this location in addition to the hour
            // spent.
            c.Events.Create(-2, c.Here, 95, 7, 3, 0, 0, 72, 0, 0);
            BackToTheNave(c);
            c.Next = CathedralForTheHour(c);
        }
    }

    /// <summary>
    /// Returns the new state for option 5, which the menu line stores: Enabled while relic items
    /// remain, Shown after the last one is taken. The first relic is named into slot 0 before it is
    /// removed.
    /// </summary>
    private static OptionState DonateARelic(CardContext c)
    {
        c.AdjustReputation(c.Here, 30, 30);
        c.AddAttribute(-2, 6, 99);
        c.Variables.Chosen[0] = c.Leader;
        c.NameToSlot(0, c.FirstItemWithFlags(-2, Relic), 0);
        c.TakeItemWithFlags(-2, Relic);
        OptionState option = c.CountItemsWithFlags(-2, Relic) != 0 ? OptionState.Enabled : OptionState.Shown;
        ShowPicture(c, ChapelPicture);
        c.Screen.Text(18, TextFrame.OnPicture);
        BackToTheNave(c);
        c.PassHours(3);
        c.Next = CathedralForTheHour(c);
        return option;
    }

    private static OptionHint AcceptHint(CardContext c) =>
        c.StandingSeen <= -10 ? OptionHint.ChanceOf(0, -2)
        : OptionHint.Say("Success is assured.", -2);

    private static void AcceptTheRelic(CardContext c)
    {
        int relic = c.HereQuery(0x25);
        c.Variables.Item = relic;
        // With standing above -10 on menu entry, the relic from query 0x25 goes to the leader with
        // text 17 and two hours pass. Otherwise nothing is given and only one hour passes. This
        // matches the -10 boundary in AcceptHint.
        if (c.StandingSeen > -10)
        {
            c.AddItem(-1, relic);
            ShowPicture(c, CanonPicture);
            c.Screen.Text(17, TextFrame.OnPicture);
            c.PassHours(2);
        }
        else
        {
            /* not until trust is shown here */
            ShowPicture(c, CanonPicture);
            c.Screen.Text(Church, TextFrame.OnPicture);
            c.PassHours(1);
        }
        BackToTheNave(c);
        c.Next = CathedralForTheHour(c);
    }
}
