/*
 * Two interactive city cards, one for a bank office and one for a guild street, plus small cards
 * that only name a message file. Each Run builds a CardMenu, sets each option's state, and returns
 * menu.Run with one MenuLine per option. A MenuLine pairs an action with a hint that supplies the
 * chance the action later receives. The order of the MenuLines fixes the option indices used with
 * menu[...] and menu.Enable. Actions choose the following card by setting c.Next. The guild card
 * keeps its progress in politics-quest facts, which it reads with Fact and sets with NoteFact.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Events;
using Jalleren.Core.Items;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 69 is the Medici bank office: letters of credit, deposits and commissions.
/// </summary>
public sealed class MediciBank : Card
{
    /// <summary>
    /// Identifies this banking house in every BankingHouses call here: commission pending or done,
    /// giving a commission, and the three-day busy period.
    /// </summary>
    private const int House = 6;
    private const int OfficePicture = 356;
    private const int PursePicture = 194;

    public override int Number => 69;

    /// <summary>
    /// Option indices follow the MenuLine order: 0 redeem, 1 buy a letter, 2 ask for a commission,
    /// 3 report it, 4, 5, 8 and 9 leave, 6 and 7 pass time. The second Menu argument is 0 only when
    /// both the local standing and MediciStanding are non-negative, and 2 otherwise.
    /// </summary>
    public override int Run(CardContext c)
    {
        _ = c.Memory;
        Show(c, OfficePicture);
        // Read once when Run starts. Both the EachRound check and the commission hint capture this
        // value.
        var standing = c.LocationQuery(c.Here, 0);
        var menu = Menu(
            c,
            standing >= 0 && c.State.MediciStanding >= 0 ? 0 : 2,
            true);
        menu.Enable(0, 1, 2, 6, 7);
        // By default every action returns to this same card unless it sets another.
        c.Next = Number;
        c.Variables.Chosen[0] = c.Leader;
        c.RandomName(c.City.Ordinal + 6, 0, 0);
        // The bank-note florins are cast to int and shown through Money[0]. With no notes, the
        // redeem option is hidden.
        if (c.State.Party.BankNotes.Florins > 0)
            c.Variables.Money[0] = Money.From((int)c.State.Party.BankNotes.Florins, 0, 0);
        else
            menu[0] = OptionState.Hidden;
        // A purse of at most one florin moves the buy option from Enabled down to Shown.
        if (c.State.Party.Purse.Florins <= 1) menu[1] = OptionState.Shown;
        // Asking for a commission is hidden while one is pending, or when either the place query
        // or MediciStanding is negative.
        if (BankingHouses.CommissionPending(c, House) || c.HereQuery(0) < 0 || c.State.MediciStanding < 0)
            menu[2] = OptionState.Hidden;
        // Option 3 is not in the Enable list above, so a finished commission is the only way the
        // report option appears.
        if (BankingHouses.CommissionDone(c, House))
        {
            menu[2] = OptionState.Hidden;
            menu[3] = OptionState.Enabled;
        }

        // Fires when the combined standing is -100 or lower. For example, -60 plus -40 gives -100,
        // which is not above -100, so it shows picture 236 and text 5 and sends the party to card
        // 21.
        menu.EachRound = () =>
        {
            if (standing + c.State.MediciStanding > -100) return;
            ShowPicture(c, 236);
            c.Screen.Text(5, TextFrame.OnPicture);
            c.Next = 21;
        };
        menu.OnChoice = () => c.Variables.Chosen[0] = c.Leader;

        // The commission hint clamps PartyGet(4) + MediciStanding + standing to 10..50. For
        // example, 30 + 5 - 40 = -5, which becomes 10.
        return menu.Run(
            new MenuLine(
                (_) => RedeemLetters(c, menu),
                () => new OptionHint(100, "Success is assured.", c.Leader)),
            new MenuLine(
                (_) => BuyALetter(c, menu),
                OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(
                chance => AskForACommission(c, menu, chance),
                () => new OptionHint(Math.Clamp(
                    c.PartyGet(4) + c.State.MediciStanding + standing,
                    10,
                    50), "", c.Leader)),
            new MenuLine(
                (_) => ReportTheCommission(c, menu),
                OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(
                (_) => Leave(c),
                OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(
                (_) => Leave(c),
                OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(
                (_) =>
                {
                    // Leads to card 21 by day or 22 by night.
                    c.PassHours(0);
                    c.Next = c.IsDaylight ? 21 : 22;
                },
                OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(
                (_) =>
                {
                    // Leads to card 9 by day or 10 by night.
                    c.PassHours(0);
                    c.Next = c.IsDaylight ? 9 : 10;
                },
                OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(
                (_) => Leave(c),
                OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(
                (_) => Leave(c),
                OptionHint.Saying("Success is assured.", -2)));
    }

    private void RedeemLetters(CardContext c, CardMenu menu)
    {
        // Option 0 is hidden after redeeming, so the letters cannot be redeemed twice in one
        // visit.
        BankingHouses.RedeemLetters(c);
        menu[0] = OptionState.Hidden;
        ShowPicture(c, PursePicture);
        c.Screen.Text(6, TextFrame.OnPicture);
        c.Next = Number;
    }

    private void BuyALetter(CardContext c, CardMenu menu)
    {
        ShowPicture(c, 190);
        c.Screen.Text(3, TextFrame.OnPicture);
        ShowPicture(c, OfficePicture);
        // When the deposit reports true, redeeming becomes available at once, without leaving the
        // card.
        if (BankingHouses.DepositFlorins(c)) menu[0] = OptionState.Enabled;
        c.Next = Number;
    }

    private void AskForACommission(CardContext c, CardMenu menu, int chance)
    {
        // Asking is marked Shown before the roll, so it changes state whether the roll succeeds or
        // fails.
        menu[2] = OptionState.Shown;
        if (c.Succeeds(chance))
            BankingHouses.GiveACommission(c, House, Number, 50, 195, 1, TextFrame.OnPicture);
        else
        {
            c.Screen.Text(10, TextFrame.OnPicture);
            // A refusal makes the house busy as well, as the failure path.
            BankingHouses.BusyForThreeDays(c, House);
        }
    }

    private void ReportTheCommission(CardContext c, CardMenu menu)
    {
        // Hidden first, so every branch below leaves the report option gone.
        menu[3] = OptionState.Hidden;
        // Reads location query slot 2, not slot 0 as Run does.
        var standing = c.LocationQuery(c.Here, 2);
        if (c.Events.ResolvedQuestAt(3, House, c.Here))
        {
            // A detail of 0 means a money reward. Any other value is an item id, whose name is
            // shown instead.
            var reward = c.EventDetail(c.LastEvent);
            if (reward == 0)
            {
                // Shifting left by one doubles the amount. For example, a query value of 15 pays
                // 30 florins, and Money[0] queries the slot again to display the same 30.
                c.State.Party.Purse = c.State.Party.Purse.Add(standing << 1, 0, 0);
                c.Variables.Money[0] = Money.From(c.LocationQuery(c.Here, 2) << 1, 0, 0);
                ShowPicture(c, PursePicture);
                c.Screen.Text(7, TextFrame.OnPicture);
                c.Variables.Location = BankingHouses.NearestCastle(c);
                // Before going to card 145, it records this card and the house number, plus the
                // nearest castle, so that card can use them.
                c.SavedCard = Number;
                c.Next = 145;
                c.State.SavedCard2 = House;
                BankingHouses.BusyForThreeDays(c, House);
            }
            else
            {
                c.Variables.Named[1] = c.World.ItemName(reward);
                ShowPicture(c, OfficePicture);
                c.Screen.Text(8, TextFrame.OnPicture);
            }
        }
        else if (c.Events.ResolvedQuestAt(10, House, c.Here))
        {
            // A type-10 quest pays the slot value once, not doubled.
            c.State.Party.Purse = c.State.Party.Purse.Add(standing, 0, 0);
            c.Variables.Money[0] = Money.From(c.LocationQuery(c.Here, 2), 0, 0);
            ShowPicture(c, PursePicture);
            c.Screen.Text(7, TextFrame.OnPicture);
            BankingHouses.BusyForThreeDays(c, House);
            // Card 338 receives the event found here as SavedCard and this card's number as
            // SavedCard2.
            c.SavedCard = c.Events.Find(36, -1, c.Here, House, 10, -1);
            c.State.SavedCard2 = Number;
            c.Next = 338;
        }
        else
        {
            // Reporting without a resolved quest costs one point of MediciStanding.
            c.State.MediciStanding--;
            ShowPicture(c, 40);
            c.Screen.Text(9, TextFrame.OnPicture);
            c.Next = c.IsDaylight ? 21 : 22;
        }
    }

    /// <summary>
    /// Shared by four menu options. It shows text 0, then goes to card 4.
    /// </summary>
    private static void Leave(CardContext c)
    {
        c.Screen.Text(0, TextFrame.OnPicture);
        c.PassHours(0);
        c.Next = 4;
    }
}

/// <summary>
/// Card 70 loads $Medic01 for the Medici house placeholder.
/// </summary>
public sealed class MediciHousePlaceholder_Medic01 : PlaceholderScene
{
    public override int Number => 70;

    protected override string MessageFile => "$Medic01";
}

/// <summary>
/// Card 75 is the guild street: the shop, gossip, audiences, accusing the
/// guild leader with evidence, and sneaking into the guild hall.
/// </summary>
public sealed class BlacksmithsGuild : Card
{
    /// <summary>
    /// Guild is used for SideOf, SetSide and GuildCode, while PoliticsQuest is the quest type for
    /// every fact read or written here.
    /// </summary>
    private const int Guild = 2;
    private const int PoliticsQuest = 2;
    private const int FactKind = 28;
    private const int StreetPicture = 1;
    private const int CityStreets = 23;
    /// <summary>
    /// Indexed by the secret computed from (query 33 + 2) % 7, so its seven entries cover 0..6. The
    /// value 120 appears at both 0 and 2.
    /// </summary>
    private static readonly int[] EvidenceForSecret = [120, 121, 120, 124, 126, 127, 128];

    public override int Number => 75;

    /// <summary>
    /// Options: 0 shop, 1 gossip, 2 audience, 3 accuse, 4 sneak, 5 sneak in under cover, 6 city
    /// streets, 7 and 8 leave, 9 does nothing.
    /// </summary>
    public override int Run(CardContext c)
    {
        Show(c, StreetPicture);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 4, 5, 6);
        // Without the politics quest here, only the shop, audience and leaving options stay
        // usable.
        if (!c.Events.QuestAt(PoliticsQuest, c.Here))
            menu[1] = menu[3] = menu[4] = menu[5] = OptionState.Hidden;
        else
        {
            // Bit 2 of a fact marks an action already tried: facts 3, 4 and 5 are set by gossip,
            // audience and sneaking. Fact 9, set by successful gossip, enables the accusation.
            if ((Fact(c, 3) & 2) != 0) menu[1] = OptionState.Shown;
            if ((Fact(c, 4) & 2) != 0) menu[2] = OptionState.Shown;
            if ((Fact(c, 5) & 2) != 0) menu[4] = menu[5] = OptionState.Shown;
            if ((Fact(c, 9) & 2) != 0) menu[3] = OptionState.Enabled;
            if (c.Events.FactValue(PoliticsQuest, 23, c.Here) == 2)
                menu[4] = menu[5] = OptionState.Hidden;
        }

        c.Support[0] = c.SideOf(Guild);
        var standing = c.LocationQuery(c.Here, 0);
        c.SetCardItems(95, 101, 97, 102);
        // The cover option stays Enabled only if ItemsUsable allows it for the four items just
        // set.
        if (menu[5] == OptionState.Enabled) menu[5] = c.ItemsUsable();

        return menu.Run(
            new MenuLine(_ => VisitTheShop(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(
                chance => ListenForGossip(c, menu, chance),
                () => GossipChance(c, standing)),
            new MenuLine(chance => SeekAnAudience(c, menu, chance), () => AudienceChance(c)),
            new MenuLine(
                chance => AccuseTheGuildLeader(c, ref standing, chance),
                () => AccusationChance(c)),
            new MenuLine(chance => SneakIn(c, chance), () => SneakChance(c)),
            new MenuLine(
                chance => SneakInUnderCover(c, chance),
                OptionHint.Saying("Select a person and a potion.", -2),
                () => PotionCoverHint(c)),
            new MenuLine(
                (_) =>
                {
                    // Goes straight to the city streets card.
                    c.PassHours(0);
                    c.Next = CityStreets;
                },
                OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(
                (_) =>
                {
                    c.Screen.Text(0, TextFrame.OnPicture);
                    c.PassHours(0);
                    c.Next = 4;
                },
                () => new OptionHint(100, "Success is assured.", c.Leader)),
            new MenuLine(
                (_) =>
                {
                    c.PassHours(0);
                    c.Next = 4;
                },
                OptionHint.Saying("Success is assured.", -2)),
            new MenuLine((_) => { }, OptionHint.Saying("screwed up.", -2)));
    }

    /// <summary>
    /// The sbyte cast turns stored values above 127 negative. For example, 255 becomes -1, which
    /// still passes the &amp; 2 test.
    /// </summary>
    private static int Fact(CardContext c, int type) => (sbyte)c.Events.FactValue(PoliticsQuest, type, c.Here);

    /// <summary>
    /// Passing PoliticsQuest (2) as the value with EventUpdate.Or sets exactly the bit that
    /// Fact(...) &amp; 2 tests.
    /// </summary>
    private static void NoteFact(CardContext c, int type) =>
        c.Events.Update(-2, c.Here, FactKind, type, PoliticsQuest, PoliticsQuest, EventUpdate.Or);

    /// <summary>
    /// Card 75 by day, card 76 by night.
    /// </summary>
    private static int StreetCard(CardContext c) => c.IsDaylight ? 75 : 76;

    private void VisitTheShop(CardContext c)
    {
        c.OpenShop(0, null, 255, 1024);
        ShowPicture(c, StreetPicture);
        c.PassHours(1);
        c.Next = StreetCard(c);
    }

    private static OptionHint GossipChance(CardContext c, int standing)
    {
        // The chance is the smaller of two sums, clamped to 0..99. For example, with attributes 30
        // and 25 (55) and skill 20 plus standing -10 (10), the chance is 10.
        var bound = c.Skill(c.Leader, 10) + standing;
        return new OptionHint(
            Math.Clamp(Math.Min(c.Attribute(c.Leader, 4) + c.Attribute(c.Leader, 3), bound), 0, 99),
            "",
            c.Leader);
    }

    private static void ListenForGossip(CardContext c, CardMenu menu, int chance)
    {
        c.Variables.Chosen[0] = c.Leader;
        var enough = c.Random(100);
        c.Support[0] = c.SideOf(Guild);
        // On success, chance minus the roll is at least 1, so the division below cannot be by
        // zero.
        if (enough < chance)
        {
            chance -= enough;
            // A larger margin means less waiting. A margin of 20 gives 100/20 = 5, capped at 4
            // hours, while a margin of 50 gives 2 hours.
            c.PassHours(Math.Min(4, 100 / chance));
            if (c.Events.FactValue(PoliticsQuest, 23, c.Here) == 2)
            {
                c.Screen.Text(22, TextFrame.BlankPage);
                c.Screen.Text(2, TextFrame.OnPicture);
            }
            else if ((Fact(c, 8) & 2) == 0) c.Screen.Text(1, TextFrame.BlankPage);
            else
            {
                // C# % keeps the sign of the left side, so a negative query gives a negative
                // secret and the range check skips it. A query of 10 gives 12 % 7 = 5, which shows
                // text 18.
                var secret = (c.LocationQuery(c.Here, 33) + 2) % 7;
                if (secret is >= 0 and <= 6)
                    c.Screen.Text(13 + secret, TextFrame.BlankPage);
                // Setting fact 9 is what enables the accusation option the next time Run builds
                // the menu.
                NoteFact(c, 9);
                c.PracticeSkill(c.Leader, 10, 7, 10);
            }
        }
        else
        {
            c.PracticeSkill(c.Leader, 10, 0, 10);
            c.PassHours(2);
            c.Screen.Text(1, TextFrame.BlankPage);
        }

        // Runs after both outcomes, so any attempt marks gossip as tried.
        menu[1] = OptionState.Shown;
        NoteFact(c, 3);
    }

    private static OptionHint AudienceChance(CardContext c)
    {
        // When the audience fact is already settled, the hint is fixed instead of computed.
        if (c.Events.FactValue(PoliticsQuest, 23, c.Here) == 2 &&
            c.Events.FactValue(PoliticsQuest, 0, c.Here) == -1) return OptionHint.Say("Success is assured.", -2);

        return new OptionHint(
            Math.Clamp(c.HereQuery(0) + c.Skill(c.Leader, 10) + c.Attribute(c.Leader, 5), 1, 99),
            "",
            c.Leader);
    }

    /// <summary>
    /// Once fact 23 is 2, fact 0 picks card 116 (value 0) or card 121 (value -1), each returning to
    /// the city streets. Otherwise a successful roll leads to card 106 only when fact 0 is not 0.
    /// </summary>
    private static void SeekAnAudience(CardContext c, CardMenu menu, int chance)
    {
        menu[2] = OptionState.Shown;
        NoteFact(c, 4);
        if (c.Events.QuestAt(PoliticsQuest, c.Here))
        {
            if (c.Events.FactValue(PoliticsQuest, 23, c.Here) == 2)
            {
                var section = c.Events.FactValue(PoliticsQuest, 0, c.Here);
                if (section == 0)
                {
                    c.GuildCode = 0;
                    c.SavedCard = CityStreets;
                    c.Next = 116;
                }
                else if (section == -1)
                {
                    c.GuildCode = 0;
                    c.SavedCard = CityStreets;
                    c.Next = 121;
                }
                else
                {
                    c.Screen.Text(22, TextFrame.BlankPage);
                    c.Screen.Text(3, TextFrame.BlankPage);
                    c.PassHours(1);
                    c.Next = StreetCard(c);
                }
            }
            else if (c.Succeeds(chance) && c.Events.FactValue(PoliticsQuest, 0, c.Here) != 0)
            {
                c.PracticeSkill(c.Leader, 10, 1, 6);
                c.PassHours(2);
                c.GuildCode = Guild;
                c.SavedCard = StreetCard(c);
                c.Next = 106;
            }
            else
            {
                c.PracticeSkill(c.Leader, 10, 0, 6);
                c.Screen.Text(3, TextFrame.BlankPage);
                // Waits half the hours until 19 as given by HoursUntil, capped at 3. For example,
                // if that returns 6, the wait is 3 hours.
                c.PassHours(Math.Min(Jalleren.Core.Time.TimeOfDay.HoursUntil((int)c.State.Date.Hour, 19) / 2, 3));
                c.Next = StreetCard(c);
            }
        }
        else OfferAJourneyman(c);
    }

    private static void OfferAJourneyman(CardContext c)
    {
        // The cast and % bind tighter than +, so the offset is 0..14 minus 5. For example, 20 + 37
        // % 15 - 5 = 22, and a negative query wraps through ushort before the %.
        var location = c.HereQuery(4) + (ushort)c.HereQuery(33) % 15 - 5;
        // Each of the two type-40 events is created only when absent, so repeated visits add no
        // duplicates.
        if (!c.EventTypeAtHere(40, 0))
            c.Events.Create(-2, c.Here, location, 40, 0, 50, 0, 168);
        if (!c.EventTypeAtHere(40, 1))
            c.Events.Create(-2, c.Here, location, 40, 1, 50, 0, 168);
        c.Variables.Money[0] = Money.From(0, 0, Math.Clamp(c.Random(location + 100), 80, 150));
        c.PassHours(1);
        c.Screen.Text(23, TextFrame.OnPicture);
        c.Next = 23;
    }

    private static OptionHint AccusationChance(CardContext c)
    {
        c.Variables.Chosen[0] = c.Leader;
        // For example, attribute 20 plus twice skill 15 plus 5 gives 55. If the evidence for the
        // secret is carried, this doubles to 110 and is clamped to 99.
        var chance = c.Attribute(c.Leader, 5) + (c.Skill(c.Leader, 10) << 1) + c.HereQuery(0);
        if ((Fact(c, 8) & 2) != 0)
        {
            var secret = (c.LocationQuery(c.Here, 33) + 2) % 7;
            if (secret is >= 0 and <= 6 &&
                c.CountItems(-2, EvidenceForSecret[secret]) != 0) chance <<= 1;
        }

        return new OptionHint(Math.Clamp(chance, 0, 99), "", -2);
    }

    /// <summary>
    /// Facts 8 and 9 become -3, whose bits leave value 2 clear, so afterwards gossip shows text 1
    /// and the accusation is no longer enabled. The evidence item is taken before the roll,
    /// whatever the outcome.
    /// </summary>
    private static void AccuseTheGuildLeader(CardContext c, ref int standing, int chance)
    {
        c.Events.Update(-2, c.Here, FactKind, 8, -3, PoliticsQuest, EventUpdate.Set);
        c.Events.Update(-2, c.Here, FactKind, 9, -3, PoliticsQuest, EventUpdate.Set);
        var secret = (c.LocationQuery(c.Here, 33) + 2) % 7;
        if (secret is >= 0 and <= 6) c.TakeItem(-2, EvidenceForSecret[secret]);
        if (c.Succeeds(chance))
        {
            c.PracticeSkill(c.Leader, 10, 7, 10);
            // The guild's new side is Random(3) minus one.
            c.Support[0] = c.Random(3) - 1;
            c.SetSide(Guild, c.Support[0]);
            c.Screen.Text(11, TextFrame.OnPicture);
            // Because standing is passed by ref, this lowers Run's captured local, so later gossip
            // hints in the same menu use the new value.
            --standing;
            c.LocationSet(c.Here, 0, standing);
            c.PassHours(3);
            c.Next = 23;
        }
        else
        {
            c.PracticeSkill(c.Leader, 10, 0, 10);
            c.Screen.Text(12, TextFrame.OnPicture);
            c.PassHours(3);
            c.Next = 23;
            NoteFact(c, 4);
        }
    }

    private static OptionHint SneakChance(CardContext c)
    {
        var a = c.PartyMinSkill(15);
        var b = c.PartyMinSkill(16);
        // This picks the lower of the two party minimums.
        return new OptionHint(b > a ? a : b, "", -2);
    }

    /// <summary>
    /// Returns whichever of skills 15 and 16 the member has higher, and 15 on a tie.
    /// </summary>
    private static int SneakingSkill(CardContext c, int member) =>
        c.Skill(member, 16) > c.Skill(member, 15)
            ? 16
            : 15;

    private static void SneakIn(CardContext c, int chance)
    {
        var enough = c.Random(100);
        NoteFact(c, 5);
        // The guild hall path runs when the roll is above chance. Otherwise each able member
        // practises with 0 instead of 1.
        if (chance < enough)
        {
            for (var i = 0; i < c.PartySize; ++i)
                if (c.Status(i) == CharacterStatus.Able)
                    c.PracticeSkill(-2, SneakingSkill(c, i), 1, 10);
            c.Screen.Text(5, TextFrame.BlankPage);
            c.PassHours(1);
            IntoTheGuildHall(c, setGuildForBoth: false);
        }
        else
        {
            for (var i = 0; i < c.PartySize; ++i)
                if (c.Status(i) == CharacterStatus.Able)
                    c.PracticeSkill(-2, SneakingSkill(c, i), 0, 10);
            // For example, with chance 50, a roll of 20 gives 40 ≤ 50 and shows text 4, while a
            // roll of 30 gives 60 and shows text 20.
            c.Screen.Text(enough * 2 <= chance ? 4 : 20, TextFrame.BlankPage);
            c.PassHours(2);
            c.Next = StreetCard(c);
        }
    }

    private static OptionHint PotionCoverHint(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int[] bonus = [25, 30, 37, 45];
        // The slot is clamped to 0..3 to pick the bonus. For example, a minimum skill of 40 in
        // slot 2 gives 77.
        var option = Math.Clamp(c.MenuSlot, 0, bonus.Length - 1);
        return new OptionHint(Math.Clamp(c.PartyMinSkill(15, 16) + bonus[option], 0, 99), "", c.MenuMember);
    }

    private void SneakInUnderCover(CardContext c, int chance)
    {
        var enough = c.Random(100);
        NoteFact(c, 5);
        if (chance < enough)
        {
            // Entering gives each able member a 16% chance of up to 4 points. Otherwise the chance
            // is 8% and the gain at most 2.
            ImproveSneaking(c, 16, 4);
            c.Screen.Text(6, TextFrame.BlankPage);
            c.PassHours(1);
            IntoTheGuildHall(c, true);
        }
        else
        {
            ImproveSneaking(c, 8, 2);
            if (enough * 2 <= chance)
            {
                // The slot is not clamped here, so a slot outside 0..3 shows no text.
                switch (c.MenuSlot)
                {
                    case 0: c.Screen.Text(7, TextFrame.BlankPage); break;
                    case 1: c.Screen.Text(8, TextFrame.BlankPage); break;
                    case 2:
                        ShowPicture(c, 19);
                        c.Screen.Text(9, TextFrame.BlankPage);
                        // Puts the street picture back after picture 19.
                        Show(c, StreetPicture);
                        break;
                    case 3: c.Screen.Text(10, TextFrame.BlankPage); break;
                }
            }
            else c.Screen.Text(21, TextFrame.BlankPage);
            c.PassHours(1);
            c.Next = StreetCard(c);
        }
    }

    private static void ImproveSneaking(CardContext c, int percent, int most)
    {
        for (var i = 0; i < c.PartySize; ++i)
            if (c.Status(i) == CharacterStatus.Able)
            {
                var skill = SneakingSkill(c, i);
                // Each able member rolls separately. A roll of percent or below adds ImproveRoll's
                // amount to that member's higher sneaking skill.
                if (c.Random(100) <= percent)
                    c.AddSkill(i, skill, c.ImproveRoll(c.Skill(i, skill), 1, most));
            }
    }

    /// <summary>
    /// Both paths return to the city streets. Once fact 23 is 2, the party goes to card 95 with
    /// GuildCode always set. Otherwise it goes to card 108, and GuildCode is set only on the
    /// undercover path.
    /// </summary>
    private static void IntoTheGuildHall(CardContext c, bool setGuildForBoth)
    {
        if (c.Events.FactValue(PoliticsQuest, 23, c.Here) == 2)
        {
            c.SavedCard = CityStreets;
            c.GuildCode = Guild;
            c.Next = 95;
            return;
        }

        c.SavedCard = CityStreets;
        if (setGuildForBoth) c.GuildCode = Guild;
        c.Next = 108;
    }
}

/// <summary>
/// Card 72 loads $Hanse01 for the Hanseatic house placeholder.
/// </summary>
public sealed class HanseHousePlaceholder_Hanse01 : PlaceholderScene
{
    public override int Number => 72;

    protected override string MessageFile => "$Hanse01";
}

/// <summary>
/// Card 73 loads $Pawns00 for the pawnshop placeholder.
/// </summary>
public sealed class PawnshopPlaceholder_Pawns00 : PlaceholderScene
{
    public override int Number => 73;

    protected override string MessageFile => "$Pawns00";
}

/// <summary>
/// Card 74 loads $Pawns01 for the pawnshop placeholder.
/// </summary>
public sealed class PawnshopPlaceholder_Pawns01 : PlaceholderScene
{
    public override int Number => 74;

    protected override string MessageFile => "$Pawns01";
}
