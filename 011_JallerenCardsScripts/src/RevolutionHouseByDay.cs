/*
 * Runs the day visit to one of two revolt houses, offering social approaches before the break-in
 * options. Run sets StandingSeen, which the gossip, interview and services hints read. It marks
 * options already tried from facts 27/28, 31/32 and 33/34, calls RandomName with a city-dependent
 * first argument, and hides options by the allegiance setting. Each handler rolls against the
 * chance its hint computed. It then either moves to the revolt answer card with the side street
 * saved as return card, or records a paired revolt event, marks its option through _menu and goes
 * to the day or night card.
 */
using System;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 16 - the revolt's house by day: gather gossip, ask for an
/// interview, offer services, pick the lock, use a potion or fight.
/// Events 27/28, 31/32 and 33/34 (first/second house) mark the
/// options already tried.
/// </summary>
public sealed class RevolutionHouseByDay : Card
{
  public const int CardNumber = 16;

  const int Picture = 0;
  const int Night = 17;
  const int Outskirts = 1;
  const int SideStreet = 9;
  const int SideStreetAtNight = 10;
  const int Fight = 95;
  const int RevoltAnswers = 116;
  const int RevoltAnswersSkipped = 121;

  readonly bool _alternateOptionBlock;

  CardMenu _menu = null!;

  public override int Number => CardNumber;

  public override int Run(CardContext c)
  {
    Show(c, Picture);
    var a = new OptionState[10];
    a[0] = a[1] = a[2] = a[3] = a[4]
      = OptionState.Enabled;
    a[9] = OptionState.Enabled;
    // Must be set before the menu runs, because the chance hints take its absolute value.
    c.StandingSeen = c.HereQuery(0);
    var firstSide = RevolutionSupport.AtFirstSidesHouse(c);
    var log = c.Events;
    if (firstSide)
    {
      if (log.Fact(2, 27, c.Here))
      {
        a[0] = OptionState.Shown;
      }

      if (log.Fact(2, 31, c.Here))
      {
        a[2] = OptionState.Shown;
      }

      if (log.Fact(2, 33, c.Here))
      {
        a[3] = a[4] = OptionState.Shown;
      }

      // Second argument is 1 when location query 33 is a multiple of 5, otherwise 0; the second
      // house always passes 2.
      c.RandomName(
        c.City.Ordinal + 12,
        c.HereQuery(33) % 5 == 0 ? 1 : 0,
        0);
    }
    else
    {
      if (log.Fact(2, 28, c.Here))
      {
        a[0] = OptionState.Shown;
      }

      if (log.Fact(2, 32, c.Here))
      {
        a[2] = OptionState.Shown;
      }

      if (log.Fact(2, 34, c.Here))
      {
        a[3] = a[4] = OptionState.Shown;
      }

      c.RandomName(
        c.City.Ordinal + 22,
        2,
        0);
    }

    // Setting -1 at the first house or 1 at the second hides options 2 to 5; the reverse pairing
    // hides gossip, interview and services. Other values leave the states computed above.
    if (log.FactValue(2, 0, c.Here)
      == -1 && firstSide)
    {
      a[2] = a[3] = a[4]
        = a[5]
        = OptionState.Hidden;
    }
    else if (log.FactValue(2, 0, c.Here)
        == 1
      && !firstSide)
    {
      a[2] = a[3] = a[4]
        = a[5]
        = OptionState.Hidden;
    }
    else if (log.FactValue(2, 0, c.Here)
        == 1 && firstSide
      || log.FactValue(2, 0, c.Here)
        == -1
      && !firstSide)
    {
      a[0] = a[1] = a[2] = OptionState.Hidden;
    }

    c.SetCardItems(Fight, 101, 97, 102);
    // Item usability replaces option 4's state after all the checks above.
    a[4] = c.ItemsUsable();
    // The menu starts at option block 5 when _alternateOptionBlock is true, otherwise 0.
    _menu = Menu(
      c,
      _alternateOptionBlock ? 5 : 0,
      true);
    _menu.Enable(
      0, 1, 2, 3, 4,
      9
    );
    _menu[0] = a[0];
    _menu[1] = a[1];
    _menu[2] = a[2];
    _menu[3] = a[3];
    _menu[4] = a[4];
    _menu[9] = a[9];

    c.Next = Number;
    return _menu.Run(
      new MenuLine(
        chance => GatherGossip(c, firstSide, chance),
        () => GossipChance(c)),
      new MenuLine(
        chance => AskForAnInterview(c, firstSide, chance),
        () => InterviewChance(c, firstSide)),
      new MenuLine(
        chance => OfferYourServices(c, firstSide, chance),
        () => ServicesChance(c)),
      new MenuLine(
        chance => PickTheLock(c, firstSide, chance),
        () => LockChance(c)),
      new MenuLine(
        chance => UseAPotion(c, firstSide, chance),
        OptionHint.Saying(
          "Select a person and a potion.",
          -2),
        () => PotionPopupHint(c)),
      new MenuLine(() => c.Next = Fight,
        OptionHint.Saying(
          "Enter Combat",
          -2)),
      new MenuLine(() => c.PassHours(0),
        OptionHint.Saying(
          "Success is assured.",
          -2)),
      new MenuLine(() => c.PassHours(0),
        OptionHint.Saying(
          "Success is assured.",
          -2)),
      new MenuLine(() => c.PassHours(0),
        OptionHint.Saying(
          "Success is assured.",
          -2)),
      new MenuLine(() =>
      {
        c.PassHours(0);
        c.Next = c.IsDaylight
          ? SideStreet
          : SideStreetAtNight;
      },
      OptionHint.Saying(
        "Success is assured.",
        -2)));
  }

  int NightOrDay(CardContext c)
  {
    // Stays on this card by daylight, otherwise moves to card 17.
    return c.IsDaylight ? CardNumber : Night;
  }

  static void WhisperEvent(
    CardContext c,
    bool firstSide,
    int firstType,
    int hours)
  {
    RevolutionSupport.NewRevoltEvent(
      c,
      firstSide ? firstType : firstType + 1,
      hours);
  }

  static OptionHint GossipChance(CardContext c)
  {
    // Example: attribute 5 of 30, skill 10 of 40, best skill 16 of 50 and standing 20 give 140 / 3
    // = 46.
    return OptionHint.ChanceOf(
      Math.Clamp(
        (c.Attribute(c.Leader, 5)
          + (c.Skill(c.Leader, 10)
            + c.PartyMaxSkill(16))
          + Math.Abs(c.StandingSeen)) / 3,
        0,
        99),
      c.Leader);
  }

  void GatherGossip(CardContext c, bool firstSide, int chance)
  {
    // Takes Random(2) + 1 hours before the roll, so daylight may change before NightOrDay is
    // checked.
    c.PassHours(c.Random(2) + 1);
    if (c.Random(100) <= chance)
    {
      // The second house shows texts 2 and 12 before the common lines, so text 2 appears twice for
      // it.
      if (!firstSide)
      {
        c.Screen.Text(2, TextFrame.BlankPage);
        c.Screen.Text(12, TextFrame.BlankPage);
      }

      // Location query 41 equal to 2 selects text 3, anything else text 4.
      if (c.HereQuery(41) == 2)
      {
        c.Screen.Text(2, TextFrame.BlankPage);
        c.Screen.Text(3, TextFrame.BlankPage);
      }
      else
      {
        c.Screen.Text(2, TextFrame.BlankPage);
        c.Screen.Text(4, TextFrame.BlankPage);
      }
    }
    else
    {
      c.Screen.Text(1, TextFrame.BlankPage);
    }

    // Success and failure both mark gossip as tried and record event 27 or 28 for 1440.
    _menu[0] = OptionState.Shown;
    WhisperEvent(c, firstSide, 27, 1440);
    c.Next = NightOrDay(c);
  }

  static OptionHint InterviewChance(
    CardContext c,
    bool firstSide)
  {
    var setting = c.Events.FactValue(
      2,
      0,
      c.Here);
    // Setting -1 at the first house or 1 at the second gives an assured hint, and the reverse
    // pairing gives zero. Otherwise the chance is half the sum of attribute 5, skill 10 and
    // standing: 40, 30 and 20 give 45.
    if (setting == -1 && firstSide
      || setting == 1 && !firstSide)
    {
      return OptionHint.Say(
        "Success is assured.",
        -2);
    }

    if (setting == 1 && firstSide
      || setting == -1 && !firstSide)
    {
      return OptionHint.ChanceOf(0, -2);
    }

    return OptionHint.ChanceOf(
      Math.Clamp(
        (c.Attribute(c.Leader, 5)
          + c.Skill(c.Leader, 10)
          + Math.Abs(c.StandingSeen)) / 2,
        0,
        99),
      c.Leader);
  }

  void AskForAnInterview(
    CardContext c,
    bool firstSide,
    int chance)
  {
    c.PassHours(1);
    if (c.Random(100) <= chance)
    {
      var setting = c.Events.FactValue(
        2,
        0,
        c.Here);
      // A success at a house with this setting skips to card 121; otherwise text 5 precedes card
      // 116. Both save the side street, chosen by daylight, as the return card.
      if (setting == -1 && firstSide
        || setting == 1 && !firstSide)
      {
        c.State.SavedCard = c.IsDaylight
          ? SideStreet
          : SideStreetAtNight;
        c.Next = RevoltAnswersSkipped;
      }
      else
      {
        c.Screen.Text(5, TextFrame.BlankPage);
        c.State.SavedCard = c.IsDaylight
          ? SideStreet
          : SideStreetAtNight;
        c.Next = RevoltAnswers;
      }
    }
    else
    {
      // Failure records event 29 or 30 for 12 and marks the interview option as tried.
      WhisperEvent(c, firstSide, 29, 12);
      c.Screen.Text(6, TextFrame.OnPicture);
      c.Next = NightOrDay(c);
      _menu[1] = OptionState.Shown;
    }
  }

  static OptionHint ServicesChance(CardContext c)
  {
    // Example: PartyGet(4) 60, attribute 1 of 40, best weapon skill 50 and standing 30 give 180 /
    // 3 = 60.
    return OptionHint.ChanceOf(
      Math.Clamp(
        (c.PartyGet(4)
          + (c.Attribute(c.Leader, 1)
            + c.BestWeaponSkill(c.Leader))
          + Math.Abs(c.StandingSeen)) / 3,
        0,
        99),
      c.Leader);
  }

  void OfferYourServices(
    CardContext c,
    bool firstSide,
    int chance)
  {
    // No time passes for this option.
    c.PassHours(0);
    if (c.Random(100) <= chance)
    {
      c.Screen.Text(5, TextFrame.BlankPage);
      c.State.SavedCard = c.IsDaylight
        ? SideStreet
        : SideStreetAtNight;
      c.Next = RevoltAnswers;
    }
    else
    {
      _menu[2] = OptionState.Shown;
      // A refusal records event 31 or 32 for 1440.
      WhisperEvent(c, firstSide, 31, 1440);
      c.Screen.Text(11, TextFrame.OnPicture);
      c.Next = NightOrDay(c);
    }
  }

  static OptionHint LockChance(CardContext c)
  {
    var lockDifficulty = 100;
    lockDifficulty -= c.PartyAverageSkill(15);
    var lockpicking = c.PartyMaxSkill(14);
    var streetByDay = c.PartyMaxSkill(16);
    // Difficulty here is 100 minus the average skill 15: average 40, best skill 14 of 70 and best
    // skill 16 of 90 give 80 - 60 = 20.
    var chance = (lockpicking + streetByDay) / 2 - lockDifficulty;
    return OptionHint.ChanceOf(
      Math.Clamp(chance, 0, 99),
      c.BestMember);
  }

  void PickTheLock(
    CardContext c,
    bool firstSide,
    int chance)
  {
    c.PassHours(1);
    var lockpicking = c.PartyMaxSkill(14);
    c.Variables.Chosen[0] = c.BestMember;
    if (c.Random(100) <= chance)
    {
      c.PracticeSkill(
        c.Variables.Chosen[0],
        14,
        1,
        10,
        0);
      c.PracticeSkill(
        -2, 15, 1,
        10, 0);
      c.Screen.Text(7, TextFrame.OnPicture);
      c.Next = Fight;
    }
    else
    {
      c.PracticeSkill(
        c.Variables.Chosen[0],
        14,
        0,
        10,
        0);
      c.PracticeSkill(
        -2, 15, 0,
        10, 0);
      // Failure costs 8 in both reputation values, marks the break-in options as tried, records
      // event 33 or 34 for 26 and sends the party to the outskirts card.
      c.AdjustReputation(c.Here, -8, -8);
      _menu[3] = OptionState.Shown;
      _menu[4] = OptionState.Shown;
      WhisperEvent(c, firstSide, 33, 26);
      c.Screen.Text(8, TextFrame.OnPicture);
      c.Next = Outskirts;
    }
  }

  static OptionHint PotionPopupHint(CardContext c)
  {
    // Computing the hint stores the selected member in Chosen[0].
    c.Variables.Chosen[0] = c.MenuMember;
    return OptionHint.Say(
      "Success is assured.",
      c.MenuMember);
  }

  void UseAPotion(
    CardContext c,
    bool firstSide,
    int chance)
  {
    c.PassHours(1);
    if (c.Random(100) <= chance)
    {
      c.PartyMinSkill(15);
      // Success trains the best member's skill 15 and leads to the fight card.
      c.PracticeSkill(
        c.BestMember,
        15,
        1,
        10,
        -1);
      c.Screen.Text(9, TextFrame.OnPicture);
      c.Next = Fight;
    }
    else
    {
      // Unlike the lock, a failed potion goes to this card or card 17 by daylight instead of the
      // outskirts.
      WhisperEvent(c, firstSide, 33, 26);
      _menu[3] = OptionState.Shown;
      _menu[4] = OptionState.Shown;
      c.Screen.Text(10, TextFrame.OnPicture);
      c.Next = NightOrDay(c);
    }
  }
}
