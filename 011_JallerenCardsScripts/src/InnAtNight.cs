// Card 30 — the inn at night; the night counterpart to card 29.
// Card wants: (nothing).
// Card provides: (nothing).
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Night inn: prices a room from the standing here, adjusts line states for a despised party or a
/// reputed stable, and runs a ten-line menu of rest, trade and exits.
/// </summary>
public sealed class InnAtNight : Card
{
    public const int CardNumber = 30;

    private const int Picture = 340;
    private const int StablesPicture = 341;
    private const int RoomPicture = 342;
    private const int DespisedPicture = 343;
    private const int Challenged = 1;
    private const int CityOutskirts = 4;
    private const int MainStreet = 6;
    private const int MainStreetAtNight = 8;
    private const int SideStreet = 9;
    private const int SideStreetAtNight = 10;
    private const int InnByDay = 29;
    private const int News = 102;
    private const int Companions = 170;
    private const int InnClosed = 181;
    /// <summary>
    /// Event id checked after camping; when present the inn-closed card follows.
    /// </summary>
    private const int Closed = 81;               // an event card

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        c.PlayMusic(9);
        int picture = Picture;
        Show(c, picture);

        var disabled = new[]
        {
            OptionState.Enabled, OptionState.Enabled, OptionState.Enabled, OptionState.Enabled,
            OptionState.Enabled, OptionState.Hidden, OptionState.Enabled, OptionState.Enabled,
            OptionState.Enabled, OptionState.Hidden,
        };

        if (c.HereQuery(QueryStat.Standing) <= -40)
        {
            disabled[1] = OptionState.Hidden;
            disabled[2] = OptionState.Hidden;
            disabled[4] = OptionState.Shown;
            picture = DespisedPicture;
            ShowPicture(c, picture);
        }
        if (c.HereQuery(QueryStat.StablesReputation) != 0)
        {
            disabled[5] = OptionState.Enabled;  // barter with the stableman
        }

        // StandingSeen is stored on the context so CommonRoomHint and SitInTheCommonRoom read the
        // same value later.
        c.StandingSeen = c.ReputationHere;
        int innCost = c.HereQuery(QueryStat.InnCost);
        // The price is kept in Money[0] because TakeRooms debits it and the camp line rechecks it.
        c.Variables.Money[0] = Money.From(0, 0, c.ServicePrice(c.StandingSeen, innCost));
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

        // Lines: common room, rooms, camp, stables, store, stable barter, companions, main street,
        // side street, outskirts.
        return menu.Run(
            new MenuLine(chance => SitInTheCommonRoom(c, chance), () => CommonRoomHint(c)),
            new MenuLine(() => { TakeRooms(c, picture); c.SavePreBed(c.IsDaylight ? InnByDay : CardNumber); }, OptionHint.Saying("Success is assured.")),
            new MenuLine(() =>
            {
                // After camping the destination is the inn-closed card if the Closed event is
                // here, else the inn for the hour; the rooms line is downgraded to Shown if the
                // purse no longer covers the price.
                c.Camp(0);
                c.Next = c.EventAtHere(Closed) ? InnClosed : (c.IsDaylight ? InnByDay : CardNumber);
                if (c.State.Party.Purse < c.Variables.Money[0])
                {
                    menu[1] = OptionState.Shown;
                }
            }, OptionHint.Saying("Success is assured.")),
            new MenuLine(() =>
            {
                ShowPicture(c, StablesPicture);
                c.Screen.Text(1, TextFrame.OnPicture);
                Show(c, picture);
                c.Next = CardNumber;
            }, OptionHint.Saying("Success is assured.")),
            new MenuLine(() =>
            {
                ShowPicture(c, StablesPicture);
                c.Screen.Text(5, TextFrame.OnPicture);
                Show(c, picture);
                c.OpenItemStore(c.Here);
                c.PassHours(1);
                c.Next = CardNumber;
            }, OptionHint.Saying("Success is assured.")),
            new MenuLine(() =>
            {
                c.Screen.Text(6, TextFrame.BlankPage);
                c.OpenItemStore(c.Here);
                menu[5] = c.HereQuery(QueryStat.StablesReputation) != 0 ? OptionState.Enabled : OptionState.Hidden;
                c.PassHours(1);
                c.Next = CardNumber;
            }, OptionHint.Saying("Success is assured.")),
            new MenuLine(() =>
            {
                // Companions gets both inn cards so it can return to the right one by hour.
                c.PassHours(2);
                c.State.SavedCard = InnByDay;
                c.State.SavedCard2 = CardNumber;
                c.Next = Companions;
            }, OptionHint.Saying("Success is assured.")),
            new MenuLine(() => { c.PassHours(1); c.Next = c.IsDaylight ? MainStreet : MainStreetAtNight; }, OptionHint.Saying("Success is assured.")),
            new MenuLine(() => { c.PassHours(1); c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight; }, OptionHint.Saying("Success is assured.")),
            new MenuLine(() => { c.Screen.Text(0, TextFrame.OnPicture); c.PassHours(0); c.Next = CityOutskirts; }, OptionHint.Saying("Success is assured."))
        );
    }

    /// <summary>
    /// Above −40 success is assured; otherwise the chance is −10 − StandingSeen, so −60 gives 50
    /// and exactly −40 gives 30.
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
        // Each present member in the five slots gains a twelfth of their Endurance maximum, e.g. 36
        // gives 3.
        for (int i = 0; i < 5; i++)
        {
            if (c.Status(i) != CharacterStatus.Empty)
            {
                c.AddAttribute(i, Attribute.Endurance, c.AttributeMaximum(i, Attribute.Endurance) / 12);
            }
        }

        // Only a despised party rolls. The Endurance gain above applies even when it ends in a
        // challenge, and no hours pass then.
        if (c.StandingSeen <= -40 && c.Random(100) > chance)
        {
            ShowPicture(c, RoomPicture);
            c.Screen.Text(4, TextFrame.OnPicture);
            c.Next = Challenged;
            return;
        }

        // A peaceful sit costs two hours, then goes to the news card, which is told to come back
        // to the inn for the hour.
        c.PassHours(2);
        c.State.SavedCard = c.IsDaylight ? InnByDay : CardNumber;
        c.Next = News;
    }

    /// <summary>
    /// Endurance goes to full and Strength rises by at most 1 for each of the first PartySize
    /// members. The price set in Run is then debited.
    /// </summary>
    private void TakeRooms(CardContext c, int picture)
    {
        // The room picture and text 2 show before the current inn picture is restored.
        ShowPicture(c, RoomPicture);
        c.Screen.Text(2, TextFrame.OnPicture);
        Show(c, picture);

        for (int i = 0; i < c.PartySize; i++)
        {
            c.SetAttribute(i, Attribute.Endurance, c.AttributeMaximum(i, Attribute.Endurance));
            if (c.AttributeMaximum(i, Attribute.Strength) > c.Attribute(i, Attribute.Strength))
            {
                c.AddAttribute(i, Attribute.Strength, 1);
            }
        }
        // Affordability was only checked in Run when the line state was set.
        c.State.Party.Purse = c.State.Party.Purse.Subtract(c.Variables.Money[0]);
    }
}
