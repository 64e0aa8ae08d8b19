/*
 * Night visit to a monastery, card 56. Run first reads the party's standing here into StandingSeen
 * and uses it, with recent events and the purse, to decide which options are enabled or only
 * shown, or to turn the party away at once to the church district. The chance hints from
 * OfferChance and CryOutChance feed the roll in OfferForPrayers and CryOutForHelp. Refusals leave
 * a Rebuffed event here, and a second refusal over prayers while that event still stands lowers
 * the stored standing by one. Most outcomes set Next to the church district, and a successful cry
 * for help goes on to card 180 with SavedCard as the way back.
 */
using System;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

public sealed class MonasteryAtNight : Card
{
    public const int CardNumber = 56;

    private const int Picture = 64;
    private const int TurnedAwayPicture = 313;
    private const int PrayersPicture = 233;
    private const int DoorPicture = 292;
    private const int WelcomePicture = 293;
    private const int SanctuaryPicture = 260;

    private const int MonasteryByDay = 54;
    private const int ChurchDistrict = 19;
    private const int Sanctuary = 180;
    private const int NoGo = 98;

    private const int PrayersBought = 48;
    private const int HealingAsked = 49;
    private const int Rebuffed = 53;
    private const int Strength = 1;
    private const int Charisma = 5;
    private const int DivineFavor = 6;
    private const int Religion = 8;
    private const int Virtue = 9;
    private const string HeraldryLabel = "\u008C Hÿeraldry";

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);

        // Options start enabled and drop to Shown (visible but not selectable) on a recent
        // purchase, a recent request or a short purse.
        var prayersState = OptionState.Enabled;
        var confessionState = OptionState.Enabled;

        c.StandingSeen = c.HereQuery(0);
        if (c.EventAtHere(PrayersBought))
        {
            prayersState = OptionState.Shown;
        }

        if (c.EventAtHere(HealingAsked))
        {
            confessionState = OptionState.Shown;
        }

        // The prayer price is 60 per party member in Money.From's third amount, so a four-member
        // party needs 240.
        c.Variables.Money[0] = Money.From(0, 0, c.PartySize * 60);
        if (c.State.Party.Purse < c.Variables.Money[0])
        {
            prayersState = OptionState.Shown;
        }

        // Turned away on standing of -40 or less, or when PartyGet(4) / 20 plus the best Virtue
        // skill reaches 20, e.g. 200 / 20 + 10 = 20.
        if (c.StandingSeen <= -40 || c.PartyGet(4) / 20 + c.PartyMaxSkill(Virtue) >= 20)
        {
            ShowPicture(c, TurnedAwayPicture);
            c.Screen.Text(1, TextFrame.OnPicture);
            c.Next = ChurchDistrict;
            // Returns before any menu is built, so none of the options can be chosen on this
            // visit.
            return c.Next;
        }

        var menu = Menu(c);
        // The Enable list is overridden just below for slots 0 and 3 with the states worked out
        // above.
        menu.Enable(0, 3, 4, 8);
        menu[0] = prayersState;
        menu[3] = confessionState;
        c.Next = Number;
        return menu.Run(
            new MenuLine(chance => OfferForPrayers(c, chance), () => OfferChance(c)),
            new MenuLine(() => c.Next = c.IsDaylight ? MonasteryByDay : CardNumber, OptionHint.Saying("screwed up.", -2)),
            new MenuLine(() => c.Next = c.IsDaylight ? MonasteryByDay : CardNumber, OptionHint.Saying("screwed up.", -2)),
            new MenuLine(chance => CryOutForHelp(c, chance), () => CryOutChance(c)),
            new MenuLine(() => SeekSanctuary(c), () => OptionHint.Say(HeraldryLabel, c.Leader)),
            new MenuLine(() => SleepingAbbot(c), () => OptionHint.Say(HeraldryLabel, c.Leader)),
            new MenuLine(() => SleepingAbbot(c), () => OptionHint.Say(HeraldryLabel, c.Leader)),
            new MenuLine(() => c.Next = ChurchDistrict, OptionHint.Saying("screwed up.", -2)),
            new MenuLine(() => c.Next = ChurchDistrict, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() =>
            {
                c.Screen.Text(0, TextFrame.OnPicture);
                c.PassHours(0);
                c.Next = NoGo;
            }, OptionHint.Saying("Success is assured.", -2)));
    }

    /// <summary>
    /// Chance is standing / 2 + the leader's Virtue / 4 + Charisma / 2, clamped to 0..99; standing
    /// 20, Virtue 40 and Charisma 30 give 10 + 10 + 15 = 35.
    /// </summary>
    private static OptionHint OfferChance(CardContext c)
    {
        var leader = c.Leader;
        return OptionHint.ChanceOf(Math.Clamp(c.StandingSeen / 2 + c.Skill(leader, Virtue) / 4 + c.Attribute(leader, Charisma) / 2, 0, 99), c.Leader);
    }

    private static void OfferForPrayers(CardContext c, int chance)
    {
        // The roll succeeds on Random(100) <= chance, matching CryOutForHelp.
        if (c.Random(100) <= chance)
        {
            // The price is worked out again here because Money[0] may have been overwritten since
            // Run set it.
            c.Variables.Money[0] = Money.From(0, 0, c.PartySize * 60);
            c.State.Party.Purse = c.State.Party.Purse.Subtract(c.Variables.Money[0]);
            c.Variables.Chosen[0] = c.Leader;
            ShowPicture(c, PrayersPicture);
            c.Screen.Text(2, TextFrame.OnPicture);
            ShowPicture(c, Picture);
            for (var member = 0; member < c.PartySize; member++)
            {
                if (c.Status(member) != CharacterStatus.Empty)
                {
                    // Each non-empty member gains DivineFavor of Religion / 10 + 1, so Religion 25
                    // gives 3.
                    c.AddAttribute(member, DivineFavor, c.Skill(member, Religion) / 10 + 1);
                }
            }

            c.EventHere(PrayersBought, 168);
        }
        else
        {
            // The first refusal only sets the Rebuffed event; a refusal while it is still active
            // lowers standing by one and writes it back to location field 0.
            if (c.EventAtHere(Rebuffed))
            {
                c.StandingSeen--;
                c.LocationSet(c.Here, 0, c.StandingSeen);
            }
            else
            {
                c.EventHere(Rebuffed, 8);
            }

            ShowPicture(c, PrayersPicture);
            c.Screen.Text(3, TextFrame.OnPicture);
        }

        c.Next = ChurchDistrict;
    }

    /// <summary>
    /// Starts at the party's average Virtue plus 10, but drops to 0 unless some member who is not
    /// Able has Strength at or below 80% of their maximum.
    /// </summary>
    private static OptionHint CryOutChance(CardContext c)
    {
        var chance = c.PartyAverageSkill(Virtue) + 10;
        var healthy = true;
        for (var member = 0; member < c.PartySize; member++)
        {
            // Integer maths: maximum Strength 10 gives a limit of 8, so a member at 8 counts.
            if (c.Status(member) != CharacterStatus.Able && c.Attribute(member, Strength) <= c.AttributeMaximum(member, Strength) * 8 / 10)
            {
                healthy = false;
            }
        }

        if (healthy)
        {
            chance = 0;
        }

        return OptionHint.ChanceOf(Math.Clamp(chance, 0, 99), -2);
    }

    private static void CryOutForHelp(CardContext c, int chance)
    {
        ShowPicture(c, DoorPicture);
        c.Screen.Text(4, TextFrame.OnPicture);
        c.PassHours(1);
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, WelcomePicture);
            c.Screen.Text(5, TextFrame.OnPicture);
            // SavedCard is set before moving to card 180 so the route back leads to the church
            // district.
            c.State.SavedCard = ChurchDistrict;
            c.Next = Sanctuary;
        }
        else
        {
            c.EventHere(Rebuffed, 8);
            ShowPicture(c, TurnedAwayPicture);
            c.Screen.Text(6, TextFrame.OnPicture);
            c.Next = ChurchDistrict;
        }
    }

    /// <summary>
    /// Always refused: it records Rebuffed, shows text 8 and leaves to the church district with no
    /// roll.
    /// </summary>
    private static void SeekSanctuary(CardContext c)
    {
        c.EventHere(Rebuffed, 8);
        ShowPicture(c, SanctuaryPicture);
        c.Screen.Text(8, TextFrame.OnPicture);
        c.Next = ChurchDistrict;
    }

    /// <summary>
    /// Sets no Next, so the party stays on this card, which Run set as Next, while SavedCard points
    /// to the church district.
    /// </summary>
    private static void SleepingAbbot(CardContext c)
    {
        c.EventHere(Rebuffed, 8);
        ShowPicture(c, DoorPicture);
        c.Screen.Text(7, TextFrame.OnPicture);
        c.State.SavedCard = ChurchDistrict;
    }
}
