// Card 29 — the inn by day; the day counterpart to card 30.
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Day inn: same structure as the night inn, with random music, a back-room picture for a despised
/// party, and helpers for stables and stores.
/// </summary>
public sealed class InnByDay : Card
{
    public const int CardNumber = 29;

    private const int Picture = 337;
    private const int BackRoomPicture = 338;
    private const int RoomPicture = 339;
    private const int Challenged = 1;
    private const int MainStreet = 6;
    private const int MainStreetAtNight = 8;
    private const int SideStreet = 9;
    private const int SideStreetAtNight = 10;
    private const int InnAtNight = 30;
    private const int News = 102;
    private const int Companions = 170;
    private const int InnClosed = 181;
    private const int Closed = 81;               // an event card

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        // Music 9 or 10, picked at random.
        c.PlayMusic(c.Random(2) != 0 ? 9 : 10);
        int picture = Picture;
        Show(c, picture);

        var disabled = new[]
        {
            OptionState.Enabled, OptionState.Enabled, OptionState.Enabled, OptionState.Enabled,
            OptionState.Enabled, OptionState.Hidden, OptionState.Enabled, OptionState.Enabled,
            OptionState.Enabled, OptionState.Hidden,
        };

        if (c.HereQuery(QueryStat.StablesReputation) != 0)
        {
            disabled[5] = OptionState.Enabled;  // barter with the stableman
        }

        // Standing here is stored for the hint and the common-room roll.
        c.StandingSeen = c.Reputation(c.Here);
        int innCost = c.HereQuery(QueryStat.InnCost);
        if (c.StandingSeen <= -40)
        {
            disabled[1] = OptionState.Hidden;
            disabled[2] = OptionState.Hidden;
            disabled[4] = OptionState.Shown;
            picture = BackRoomPicture;
            ShowPicture(c, picture);
        }

        // Price kept in Money[0] for TakeRooms and the camp line's recheck.
        c.Variables.Money[0] = Money.FromPfennigs(c.ServicePrice(c.StandingSeen, innCost));
        if (c.State.Party.Purse < c.Variables.Money[0])
        {
            disabled[1] = OptionState.Shown;
        }

        int mGate = (byte)disabled[2] == 0 ? 3 : 0;

        var menu = Menu(c, mGate, true);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        for (int i = 0; i <= 9; i++)
        {
            menu[i] = disabled[i];
        }
        c.Next = CardNumber;

        // Lines: common room, rooms, camp, stables, back-room store, room store, companions, main
        // street, and two side-street exits.
        return menu.Run(
            new MenuLine(chance => SitInTheCommonRoom(c, chance), () => CommonRoomHint(c)),
            new MenuLine(() => { TakeRooms(c, picture); c.SavePreBed(c.IsDaylight ? CardNumber : InnAtNight); }, OptionHint.Saying("Success is assured.")),
            new MenuLine(() =>
            {
                c.Camp(0);
                c.Next = c.EventAtHere(Closed) ? InnClosed : (c.IsDaylight ? CardNumber : InnAtNight);
                if (c.State.Party.Purse < c.Variables.Money[0])
                {
                    menu[1] = OptionState.Shown;
                }
            }, OptionHint.Saying("Success is assured.")),
            new MenuLine(() => VisitTheStables(c, picture), OptionHint.Saying("Success is assured.")),
            new MenuLine(() => { UseTheStore(c, BackRoomPicture, 5, picture); c.PassHours(1); c.Next = CardNumber; }, OptionHint.Saying("Success is assured.")),
            new MenuLine(() => { UseTheStore(c, RoomPicture, 6, picture); c.PassHours(1); c.Next = CardNumber; }, OptionHint.Saying("Success is assured.")),
            new MenuLine(() => { c.PassHours(2); c.State.SavedCard = CardNumber; c.State.SavedCard2 = InnAtNight; c.Next = Companions; }, OptionHint.Saying("Success is assured.")),
            new MenuLine(() => { c.PassHours(1); c.Next = c.IsDaylight ? MainStreet : MainStreetAtNight; }, OptionHint.Saying("Success is assured.")),
            new MenuLine(() => { c.PassHours(1); c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight; }, OptionHint.Saying("Success is assured.")),
            new MenuLine(() => { c.PassHours(1); c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight; }, OptionHint.Saying("Success is assured."))
        );
    }

    /// <summary>
    /// Above −40 success is assured; otherwise −10 − StandingSeen, so −50 gives 40.
    /// </summary>
    private static OptionHint CommonRoomHint(CardContext c)
    {
        if (c.StandingSeen > -40)
        {
            return OptionHint.Say("Success is assured.");
        }
        return OptionHint.ChanceOf(-10 - c.StandingSeen);
    }

    private static void SitInTheCommonRoom(CardContext c, int chance)
    {
        for (int i = 0; i < 5; i++)
        {
            if (c.Status(i) != CharacterStatus.Empty)
            {
                int max = c.AttributeMaximum(i, Attribute.Endurance);
                // Adds an eighth of the maximum, capped at the maximum. With max 36, 30 becomes 34
                // and 34 becomes 36 instead of 38.
                int candidate = c.Attribute(i, Attribute.Endurance) + max / 8;
                c.SetAttribute(i, Attribute.Endurance, Math.Min(candidate, max));
            }
        }

        // Only a party at -40 or below rolls. Endurance has already been raised by then.
        if (c.StandingSeen <= -40 && c.Random(100) > chance)
        {
            ShowPicture(c, Picture);
            c.Screen.Text(4, TextFrame.OnPicture);
            c.Next = Challenged;
            return;
        }

        c.PassHours(2);
        c.State.SavedCard = c.IsDaylight ? CardNumber : InnAtNight;
        c.Next = News;
    }

    private void TakeRooms(CardContext c, int picture)
    {
        // The room picture and text 2 show, then the inn picture returns before stats change.
        ShowPicture(c, RoomPicture);
        c.Screen.Text(2, TextFrame.OnPicture);
        Show(c, picture);

        // Absent slots are skipped. Each member present gets Endurance to full and Strength up by 1
        // if below its maximum.
        for (int i = 0; i < 5; i++)
        {
            if (c.Status(i) != CharacterStatus.Empty)
            {
                c.SetAttribute(i, Attribute.Endurance, c.AttributeMaximum(i, Attribute.Endurance));
                if (c.Attribute(i, Attribute.Strength) < c.AttributeMaximum(i, Attribute.Strength))
                {
                    c.AddAttribute(i, Attribute.Strength, 1);
                }
            }
        }
        // Debits the price set in Run.
        c.State.Party.Purse = c.State.Party.Purse.Subtract(c.Variables.Money[0]);
    }

    /// <summary>
    /// Text 1 if anyone is mounted, 7 otherwise. An hour passes before the barter with the whole
    /// party over items matching flag 8192, then play returns to the inn for the hour.
    /// </summary>
    private void VisitTheStables(CardContext c, int picture)
    {
        ShowPicture(c, BackRoomPicture);
        c.Screen.Text(c.PartyGet(QueryStat.AnyMounted) != 0 ? 1 : 7, TextFrame.OnPicture);
        Show(c, picture);
        c.PassHours(1);
        c.Barter(PartyStat.All, 8192L, "Stablemaster");
        c.Next = c.IsDaylight ? CardNumber : InnAtNight;
    }

    /// <summary>
    /// Shows the given picture and text, restores the inn picture, then opens this location's
    /// store; callers pass the hour and set the next card.
    /// </summary>
    private void UseTheStore(CardContext c, int storePicture, int text, int picture)
    {
        ShowPicture(c, storePicture);
        c.Screen.Text(text, TextFrame.OnPicture);
        Show(c, picture);
        c.OpenItemStore(c.Here);
    }
}
