/*
 * Runs the night visit to one of two revolt houses. Run derives option states from recorded facts
 * and the house's allegiance setting, then hands the menu one handler per option. Each handler
 * rolls against the chance its hint computed, passes time, trains skills, adjusts reputation and
 * sets c.Next. Failed attempts record a revolt event whose type depends on which house this is,
 * and can mark options as tried through the _menu field, which Run must assign before any handler
 * runs.
 */
using System;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 17 - the revolt's house at night: watch the house, knock at
/// the back door, pick the lock, use a potion or fight.
/// </summary>
public sealed class RevolutionHouseAtNight : Card
{
  public const int CardNumber = 17;

  const int Picture = 0;
  const int ByDay = 16;
  const int Outskirts = 1;
  const int SideStreet = 9;
  const int SideStreetAtNight = 10;
  const int Fight = 95;
  const int RevoltAnswers = 116;
  const int RevoltAnswersSkipped = 121;
  const int Watch = 60;

  /// <summary>
  /// Kept so failure handlers can change option states after Run has built the menu.
  /// </summary>
  CardMenu _menu = null!;

  public override int Number => CardNumber;

  public override int Run(CardContext c)
  {
    Show(c, Picture);
    var a = new OptionState[10];
    a[0] = a[1] = a[2] = a[3] = OptionState.Enabled;
    a[9] = OptionState.Enabled;
    var firstSide = RevolutionSupport.AtFirstSidesHouse(c);
    var log = c.Events;
    // Fact 33 for the first house or 34 for the second marks the break-in options as tried.
    if (firstSide
      ? log.Fact(2, 33, c.Here)
      : log.Fact(2, 34, c.Here))
    {
      a[2] = a[3] = OptionState.Shown;
    }

    // Fact value 0 of quest 2 holds the allegiance setting: -1 at the first house or 1 at the
    // second hides options 2 to 4; the reverse pairing hides knocking and enables fighting. Any
    // other value leaves option 4 at the enum default.
    if (log.FactValue(2, 0, c.Here)
      == -1 && firstSide)
    {
      a[2] = a[3]
        = a[4]
        = OptionState.Hidden;
    }
    else if (log.FactValue(2, 0, c.Here)
        == 1
      && !firstSide)
    {
      a[2] = a[3] = a[4]
        = OptionState.Hidden;
    }
    else if (log.FactValue(2, 0, c.Here)
        == 1 && firstSide
      || log.FactValue(2, 0, c.Here)
        == -1
      && !firstSide)
    {
      a[1] = OptionState.Hidden;
      a[4] = OptionState.Enabled;
    }

    c.SetCardItems(Fight, 101, 102);
    // Option 3 is overwritten by item usability after the checks above, so their effect on it does
    // not reach the menu.
    a[3] = c.ItemsUsable();
    _menu = Menu(c, 0, true);
    _menu.Enable(
      0, 1, 2, 3,
      4, 9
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
        chance => WatchTheHouse(c, chance),
        () => WatchChance(c)),
      new MenuLine(
        chance => KnockAtTheBackDoor(c, firstSide, chance),
        () => KnockChance(c, firstSide)),
      new MenuLine(
        chance => PickTheLock(c, firstSide, chance),
        () => LockChance(c)),
      new MenuLine(
        chance => UseAPotion(c, firstSide, chance),
        OptionHint.Saying("Select a person and a potion.", -2),
        () => PotionPopupHint(c)),
      new MenuLine(() =>
        {
          // Fighting shows text 9 and involves no roll.
          c.Screen.Text(9, TextFrame.OnPicture);
          c.Next = Fight;
        },
        OptionHint.Saying(
          "You can always encounter the unknown",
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
      new MenuLine(() => c.PassHours(0),
        OptionHint.Saying(
          "Success is assured.",
          -2)),
      new MenuLine(() =>
      {
        // The hour passes before the daylight test, so leaving near dawn can land on the day
        // street.
        c.PassHours(1);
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
    // Goes to card 16 when it is light, otherwise stays on this card.
    return c.IsDaylight ? ByDay : CardNumber;
  }

  static void WhisperEvent(
    CardContext c,
    bool firstSide,
    int firstType,
    int hours)
  {
    // Event types come in pairs: the first house uses firstType, the second firstType + 1, for
    // example 29 or 30.
    RevolutionSupport.NewRevoltEvent(
      c,
      firstSide ? firstType : firstType + 1,
      hours);
  }

  static OptionHint WatchChance(CardContext c)
  {
    var streetAtNight = c.PartyMaxSkill(16);
    var guard = c.PartyMaxSkill(15);
    // Average of the party's best skills 16 and 15: 40 and 60 give 50, clamped to 0..99.
    return OptionHint.ChanceOf(
      Math.Clamp((streetAtNight + guard) / 2, 0, 99),
      -2);
  }

  void WatchTheHouse(CardContext c, int chance)
  {
    // Both outcomes wait until hour 5; the third PracticeSkill argument is 1 on success and 0 on
    // failure.
    if (c.Random(100) <= chance)
    {
      c.WaitUntilHour(5);
      c.Screen.Text(1, TextFrame.BlankPage);
      c.PracticeSkill(
        -2, 15, 1,
        8, 0);
      c.PracticeSkill(
        -2, 16, 1,
        7, -1);
      // After the wait, daylight decides whether the day card follows.
      c.Next = NightOrDay(c);
    }
    else
    {
      c.WaitUntilHour(5);
      // Failure costs 8 in both reputation values and leads to card 60.
      c.AdjustReputation(c.Here, -8, -8);
      c.Screen.Text(2, TextFrame.BlankPage);
      c.PracticeSkill(
        -2, 15, 0,
        8, 0);
      c.PracticeSkill(
        -2, 16, 0,
        7, -1);
      c.Next = Watch;
    }
  }

  static OptionHint KnockChance(
    CardContext c,
    bool firstSide)
  {
    var setting = c.Events.FactValue(
      2,
      0,
      c.Here);
    // Setting -1 at the first house or 1 at the second shows a zero chance, though
    // KnockAtTheBackDoor then skips the roll.
    if (setting == -1 && firstSide
      || setting == 1 && !firstSide)
    {
      return OptionHint.ChanceOf(0, -2);
    }

    var side = firstSide
      ? c.SideStrength(-1)
      : c.SideStrength(1);
    var standingTerm = (Math.Abs(c.HereQuery(0))
        + c.Attribute(c.Leader, 5)
        + c.Skill(
          c.Leader,
          10))
      / 2;
    // Example: PartyGet(4) 400, side strength 30, standing 20, attribute 40, skill 30 give 400 /
    // 20 - 30 + (20 + 40 + 30) / 2 = 20 - 30 + 45 = 35.
    var chance = c.PartyGet(4) / 20 - side
      + standingTerm;
    // The second argument is 99 only when the raw chance exceeded 99, otherwise 0.
    return OptionHint.ChanceOf(
      Math.Clamp(chance, 0, 99),
      chance > 99 ? 99 : 0);
  }

  void KnockAtTheBackDoor(
    CardContext c,
    bool firstSide,
    int chance)
  {
    var setting = c.Events.FactValue(
      2,
      0,
      c.Here);
    // These settings send the party straight to card 121 without a roll, with the side street
    // saved as the return card.
    if (setting == -1 && firstSide)
    {
      c.State.SavedCard = c.IsDaylight
        ? SideStreet
        : SideStreetAtNight;
      c.Next = RevoltAnswersSkipped;
    }
    else if (setting == 1 && !firstSide)
    {
      c.State.SavedCard = c.IsDaylight
        ? SideStreet
        : SideStreetAtNight;
      c.Next = RevoltAnswersSkipped;
    }
    else if (c.Random(100) <= chance)
    {
      // Reputation rises by 1 whether the knock succeeds or fails.
      c.AdjustReputation(c.Here, 1, 1);
      c.Screen.Text(3, TextFrame.OnPicture);
      c.PracticeSkill(
        c.Leader,
        10,
        1,
        7,
        0);
      c.State.SavedCard = c.IsDaylight
        ? SideStreet
        : SideStreetAtNight;
      c.Next = RevoltAnswers;
    }
    else
    {
      c.AdjustReputation(c.Here, 1, 1);
      // A failed knock records event 29 or 30 for 30 and keeps the party on this card.
      WhisperEvent(c, firstSide, 29, 30);
      c.PracticeSkill(
        c.Leader,
        10,
        0,
        7,
        -1);
      c.Screen.Text(4, TextFrame.OnPicture);
      c.Next = CardNumber;
    }
  }

  static OptionHint LockChance(CardContext c)
  {
    var lockDifficulty = 125;
    lockDifficulty -= c.PartyAverageSkill(15);
    var lockpicking = c.PartyMaxSkill(14);
    var streetAtNight = c.PartyMaxSkill(16);
    // Difficulty is 125 minus the party's average skill 15; with average 50, best skill 14 of 100
    // and best skill 16 of 90 the chance is 95 - 75 = 20.
    var chance = (streetAtNight + lockpicking) / 2 - lockDifficulty;
    return OptionHint.ChanceOf(
      Math.Clamp(chance, 0, 99),
      c.BestMember);
  }

  void PickTheLock(CardContext c, bool firstSide, int chance)
  {
    c.PassHours(1);
    var lockpicking = c.PartyMaxSkill(14);
    // The best member, also named in the hint, is the one trained on skill 14 below.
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
        10, -1);
      c.Screen.Text(5, TextFrame.OnPicture);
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
        10, -1);
      c.AdjustReputation(c.Here, -4, -4);
      // Marks both break-in options as tried for the rest of this menu.
      _menu[3] = OptionState.Shown;
      _menu[4] = OptionState.Shown;
      WhisperEvent(c, firstSide, 33, 26);
      c.Screen.Text(6, TextFrame.OnPicture);
      c.Next = Outskirts;
    }
  }

  static OptionHint PotionPopupHint(CardContext c)
  {
    // Computing the hint stores the selected member in Chosen[0] as a side effect.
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
    var roll = c.Random(100);
    // A roll at or below the chance succeeds and leads to the fight card.
    if (roll <= chance)
    {
      c.PracticeSkill(
        -2, 15, 1,
        10, -1);
      c.Screen.Text(7, TextFrame.OnPicture);
      c.Next = Fight;
      return;
    }

    WhisperEvent(c, firstSide, 33, 26);
    _menu[3] = OptionState.Shown;
    _menu[4] = OptionState.Shown;
    c.Screen.Text(8, TextFrame.OnPicture);
    c.PracticeSkill(
      -2, 15, 0,
      10, 0);
    // A failure within twice the chance leads to card 60, a larger roll to the outskirts: with
    // chance 30, rolls 31 to 60 give card 60 and 61 or more give card 1.
    if ((chance << 1) < roll)
    {
      c.State.SavedCard = c.IsDaylight
        ? SideStreet
        : SideStreetAtNight;
      c.Next = Outskirts;
    }
    else
    {
      c.State.SavedCard = c.IsDaylight
        ? SideStreet
        : SideStreetAtNight;
      c.Next = Watch;
    }
  }
}
