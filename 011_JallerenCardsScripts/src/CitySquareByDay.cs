/*
 * Runs the city square card. After an optional diversion to card 178, it builds a ten-entry option
 * table from location queries and the pillory event. It then rolls a watch challenge whose odds
 * come from the local watchfulness value. If the party is not challenged, each ordinary menu line
 * goes through Go, which rolls against the same watchfulness, passes hours and picks a
 * destination. After the menu, an alarm roll and RevolutionSupport.UprisingExits can still replace
 * the card held in c.Next.
 */
using System;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 18 - the city square by day. When location query 35 is set
/// and the busy-square event (47) is not active, the party is sent to
/// card 178 and the event is set for 24 hours. In a hostile city the
/// watch may challenge the party (picture 236) before the square menu
/// opens.
/// </summary>
public sealed class CitySquareByDay : Card
{
  public const int CardNumber = 18;

  const int Picture = 107;
  const int GuardsPicture = 236;
  const int Challenged = 1;

  const int Church = 19;
  const int Market = 21;
  const int MarketAtNight = 22;
  const int MainStreet = 6;
  const int MainStreetAtNight = 8;
  const int SideStreet = 9;
  const int SideStreetAtNight = 10;
  const int Outskirts = 4;
  const int Pillory = 77;
  const int SquareBusy = 47;
  const int PoliticsSettled = 62;

  /// <summary>
  /// Assigned by Run before the menu is built and read later by Safety and Go, so it must be set
  /// before either runs; zero means no challenge can happen.
  /// </summary>
  int _watchfulness;

  public override int Number => CardNumber;

  const int NoTime = -1;

  public override int Run(CardContext c)
  {
    c.PlayMusic(14);
    Show(c, Picture);

    if (c.HereQuery(35) != 0
      && !c.EventAtHere(SquareBusy))
    {
      c.Next = 178;
      c.EventHere(SquareBusy, 24);
      return c.Next;
    }

    c.Next = CardNumber;
    // Entries not assigned here (2 and 3) keep the enum's default value unless a later test
    // changes them.
    var options = new OptionState[10];
    options[0] = options[1] = options[4]
      = options[5] = options[6]
      = options[7] = options[8]
      = options[9] = OptionState.Enabled;
    if (c.HereQuery(24) == 0)
    {
      options[1] = OptionState.Hidden;
    }

    if (c.HereQuery(26) == 0)
    {
      options[3] = OptionState.Hidden;
    }

    if (c.HereQuery(27) == 0)
    {
      options[4] = OptionState.Hidden;
    }

    if (c.EventAtHere(Pillory))
    {
      options[2] = OptionState.Enabled;
    }

    c.StandingSeen = c.HereQuery(0);
    _watchfulness = c.Hostile() ? c.LocalPrice(40, 5) : 0;
    c.Variables.Chosen[0] = c.Leader;
    // Challenge when the roll is below two thirds of watchfulness: with 30, (30 << 1) / 3 = 20, so
    // rolls under 20 challenge. This returns Challenged (1) before any menu is shown.
    if ((_watchfulness << 1) / 3 > c.Random(100) && _watchfulness > 0)
    {
      ShowPicture(c, GuardsPicture);
      c.Screen.Text(1, TextFrame.OnPicture);
      return Challenged;
    }

    var menu = Menu(c, 0, true);
    // All ten lines are enabled first, then each takes the state computed above.
    menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
    for (var i = 0; i <= 9; i++)
    {
      menu[i] = options[i];
    }

    c.Next = Number;
    menu.Run(
      new MenuLine(chance =>
          Go(c, chance, 0, 1, () =>
          {
            // Records this card as the saved card before sending the party to 102.
            c.State.SavedCard = CardNumber;
            return 102;
          }),
        Safety),
      new MenuLine(chance =>
          Go(c, chance, 0, 0, () => 43),
        Safety),
      new MenuLine(chance =>
          Go(c, chance, NoTime, NoTime, () => 287),
        Safety),
      new MenuLine(chance =>
          Go(c, chance, 0, 0, () => 117),
        Safety),
      new MenuLine(chance =>
          Go(c, chance, 0, 0, () => 49),
        Safety),
      new MenuLine(chance =>
          Go(c, chance, 0, 1, () => Church),
        Safety),
      new MenuLine(chance =>
          Go(c, chance, 0, 1,
            () => c.IsDaylight ? Market : MarketAtNight),
        Safety),
      new MenuLine(chance =>
          Go(c, chance, 0, 1,
            () => c.IsDaylight ? MainStreet : MainStreetAtNight),
        Safety),
      new MenuLine(chance =>
          Go(c, chance, 0, 1,
            () => c.IsDaylight ? SideStreet : SideStreetAtNight),
        Safety),
      new MenuLine(() =>
          {
            // Leaving never rolls against the watch.
            c.PassHours(0);
            c.Next = Outskirts;
          },
        () => OptionHint.ChanceOf(
          100,
          c.Leader)));
    // This check runs after the menu has set c.Next, so a successful alarm roll overrides the
    // chosen destination, including a challenge.
    var locationIndex = c.Here;
    var log = c.Events;
    if (log.QuestAt(2, locationIndex)
      && log.FactValue(2, 0, locationIndex)
        == -1)
    {
      int alarm;
      if (log.FactValue(2, 0, locationIndex)
        == 1)
      {
        alarm = c.IsDaylight ? 15 : 25;
        alarm += -(c.PartyMaxAttribute(3) - 33);
      }
      else
      {
        // Alarm is 33 minus the party's best attribute 3: with 20, rolls of 13 or less send the
        // party to card 55 with this card saved.
        alarm = 33;
        alarm -= c.PartyMaxAttribute(3);
      }

      if (c.Random(100) <= alarm)
      {
        c.State.SavedCard = CardNumber;
        c.Next = 55;
      }
    }

    // The uprising helper gets the final say over the destination.
    c.Next = RevolutionSupport.UprisingExits(c, c.Next);
    return c.Next;
  }

  OptionHint Safety()
  {
    // The shown chance mirrors Go's test: with watchfulness 30 the option succeeds at 70 percent;
    // without watchfulness it cannot fail.
    return _watchfulness != 0
      ? OptionHint.ChanceOf(100 - _watchfulness, -2)
      : OptionHint.Say("Success is assured.", -2);
  }

  void Go(
    CardContext c,
    int chance,
    int failHours,
    int successHours,
    Func<int> destination)
  {
    // A failed roll only matters when the watch is present; hours pass unless NoTime is given, and
    // the result is a challenge.
    if (c.Random(100) >= chance && _watchfulness != 0)
    {
      if (failHours != NoTime)
      {
        c.PassHours(failHours);
      }

      c.Next = Challenged;
      return;
    }

    if (successHours != NoTime)
    {
      c.PassHours(successHours);
    }

    // destination is called after the hours pass, so the day-or-night choices use the updated
    // time.
    c.Next = destination();
  }

}
