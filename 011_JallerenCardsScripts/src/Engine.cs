/*
 * Two city encounter cards built on Card. Each Run shows a picture and works out option data from
 * the location, party and reputation. It then hands a CardMenu one MenuLine per option, each
 * pairing an action with an optional chance-hint function. Actions report their outcome with
 * pictures and text, pass game hours and set c.Next, the card to go to afterwards. Run presets
 * c.Next to the card's own number, so an action that leaves it alone stays on this card. Failed
 * attempts at the watch card all end in FightTheWatch, whose battle result picks the exit card.
 */
using Jalleren.Core.Economy;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Watch encounter with seven options in fixed order: fight, flee, talk, bribe, bomb, saint,
/// surrender. The menu indices 3 to 5 set below refer to this order.
/// </summary>
public sealed class ChallengedByTheWatch : Card
{
  public const int CardNumber = 1;
  private const int Picture = 10;
  private const int CrowdPicture = 273;
  private const int WeaponPicture = 8;
  private const int ArrestPicture = 236;
  private const int BlastPicture = 20;
  private const int SmokePicture = 19;
  private const int GrovePicture = 47;
  private const int WatchPicture = 45;
  private const int RooftopPicture = 290;
  private const int StairsPicture = 13;
  private const int AlleyPicture = 3;
  private const int ChasePicture = 46;
  /// <summary>
  /// Event ids passed to EventAtHere and ExtendEventHere for the current location.
  /// </summary>
  private const int CrimeReported = 19;
  private const int WatchAlerted = 18;
  private const int Banned = 17;
  /// <summary>
  /// Card numbers, compared with State.PreviousCard or assigned to c.Next.
  /// </summary>
  private const int MainStreet = 6;
  private const int MainStreetAtNight = 8;
  private const int SideStreet = 9;
  private const int SideStreetAtNight = 10;
  private const int OverlandMap = 12;
  private const int Dungeon = 13;
  private const int Chase = 122;
  private const int Selection = 58;
  private const int Docks = 33;
  private const int DocksAtNight = 34;

  public override int Number => CardNumber;

  public override int Run(CardContext c)
  {
    Show(c, Picture);
    c.PassHours(1);
    // The bribe base is half of HereQuery(2), so 30 gives 15. A negative local reputation adds a
    // twentieth of its size with integer division, so -45 adds 2, for 17.
    int bribeAmount = c.HereQuery(2) / 2;
    if (c.Reputation(c.Here) < 0)
    {
      bribeAmount += Math.Abs(c.Reputation(c.Here) / 20);
    }
    // A result of zero or less is raised to 1, so the bribe is never zero.
    Money bribe = Money.From(bribeAmount <= 0 ? 1 : bribeAmount, 0, 0);
    c.Variables.Money[0] = bribe;

    // Bribing needs a purse that covers the bribe and an encounter that came from a side street,
    // by day or by night. Otherwise option 3 is only shown.
    bool canBribe = c.State.Party.Purse >= bribe
      && (c.State.PreviousCard == SideStreet || c.State.PreviousCard == SideStreetAtNight);
    // Snapshot of local reputation taken before any option changes it. ImploreASaint and the ban
    // length in FightTheWatch branch on this value.
    c.StandingSeen = c.Reputation(c.Here);
    c.Variables.Money[0] = Money.From(0, 0, 1);
    // The order of these lists matters because the bomb and saint options index them by c.MenuSlot
    // and c.MenuEntrySlot, and the switches below rely on it.
    c.SetCardItems([96, 101, 97, 104]);
    c.SetCardSaints([21, 54, 61, 114]);

    CardMenu menu = Menu(c, 0, true);
    menu.Enable([0, 1, 2, 3, 4, 5, 6]);
    menu[3] = canBribe ? OptionState.Enabled : OptionState.Shown;
    menu[4] = c.ItemsUsable();
    menu[5] = c.SaintsUsable();
    // Preset so that an action which leaves c.Next alone, such as a saint invocation returning -1,
    // replays this card.
    c.Next = Number;
    return menu.Run(
    [
      new MenuLine(() => FightTheWatch(c),
        OptionHint.Saying("Enter Combat", -2)),
      new MenuLine(() => { c.PassHours(1); c.Next = Chase; },
        OptionHint.Saying("You can always encounter the unknown", -2)),
      new MenuLine(chance => TalkYourWayOut(c, chance),
        () => TalkChance(c)),
      new MenuLine(chance => OfferABribe(c, chance, bribe),
        () => BribeChance(c, bribe)),
      new MenuLine(chance => ThrowABomb(c, chance),
        OptionHint.Saying("Select a person and a potion.", -2),
        () => BombChance(c, c.MenuSlot)),
      new MenuLine(_ => ImploreASaint(c),
        OptionHint.Saying("Select a person and a saint.", -2),
        () => SaintChance(c)),
      new MenuLine(() => Surrender(c),
        OptionHint.Saying("Success is assured.", -2)),
    ]);
  }

  /// <summary>
  /// The chance is the leader's skill 10 plus attribute 5, minus 25 while a crime report stands
  /// here, plus local reputation, clamped to 0..100. For example, 30 + 20 - 25 with reputation -10
  /// gives 15. The leader is also recorded in Variables.Chosen[0].
  /// </summary>
  private static OptionHint TalkChance(CardContext c)
  {
    int score = c.Skill(c.Leader, 10) + c.Attribute(c.Leader, 5);
    if (c.EventAtHere(CrimeReported))
    {
      score -= 25;
    }

    score = Math.Clamp(c.Reputation(c.Here) + score, 0, 100);
    c.Variables.Chosen[0] = c.Leader;
    return OptionHint.ChanceOf(score, c.Leader);
  }

  private static void TalkYourWayOut(CardContext c, int chance)
  {
    // The attempt fails when the roll exceeds chance. Failure brings the arrest text, a skill-10
    // practice with 0 as its third argument, and a fight. Success practices with 1 instead.
    if (c.Random(100) > chance)
    {
      ShowPicture(c, ArrestPicture);
      c.Screen.Text(8, TextFrame.OnPicture);
      c.PracticeSkill(c.Leader, 10, 0, 10, 0);
      FightTheWatch(c);
      return;
    }

    c.PracticeSkill(c.Leader, 10, 1, 10, 0);
    switch (c.Random(3))
    {
      case 0:
        c.Screen.Text(5, TextFrame.OnPicture);
        break;
      case 1:
        ShowPicture(c, CrowdPicture);
        c.Screen.Text(6, TextFrame.OnPicture);
        break;
      default:
        // Takes the leader's first equipped item and falls back to 7 when it is -1. The item
        // number is written into name slot 0 for text 7. A zero item gives the crowd text or the
        // plain text at even odds.
        int weaponName = c.EquippedItem(c.Leader, 0);
        if (weaponName == -1)
        {
          weaponName = 7;
        }
        c.NameToSlot(0, weaponName, 0);
        if (weaponName != 0)
        {
          ShowPicture(c, WeaponPicture);
          c.Screen.Text(7, TextFrame.OnPicture);
        }
        else if (c.Random(2) == 0)
        {
          ShowPicture(c, CrowdPicture);
          c.Screen.Text(6, TextFrame.OnPicture);
        }
        else
        {
          c.Screen.Text(5, TextFrame.OnPicture);
        }
        break;
    }

    c.PassHours(1);
    // A successful talk returns the party to the card it came from, one hour later.
    c.Next = c.State.PreviousCard;
  }

  private static OptionHint BribeChance(CardContext c, Money bribe)
  {
    // Converts the bribe into a count of 12-pfennig units, so 240 pfennigs gives 20. The chance is
    // reputation plus leader attribute 5 plus that count, clamped to 0..100.
    int groschen = (int)(bribe.TotalPfennigs / 12L);
    return OptionHint.ChanceOf(
      Math.Clamp(c.Reputation(c.Here) + c.Attribute(c.Leader, 5) + groschen, 0, 100), -2);
  }

  private static void OfferABribe(CardContext c, int chance, Money bribe)
  {
    // The bribe succeeds only on a roll strictly below chance, while talking also succeeds on a
    // roll equal to it.
    if (c.Random(100) >= chance)
    {
      ShowPicture(c, Picture);
      c.Screen.Text(10, TextFrame.OnPicture);
      FightTheWatch(c);
      return;
    }

    // The purse is charged only on success. A failed bribe costs no money but leads to a fight.
    c.State.Party.Purse = c.State.Party.Purse.Subtract(bribe);
    c.PassHours(1);
    ShowPicture(c, ArrestPicture);
    c.Screen.Text(9, TextFrame.OnPicture);
    c.Next = c.State.PreviousCard;
  }

  private static OptionHint BombChance(CardContext c, int slot)
  {
    // Strength of each card item, in SetCardItems order. The score is (strength - HereQuery(2)) *
    // 5, so slot 3 with 24 against 20 gives 20.
    int[] bomb = [4, 16, 10, 24];
    // Slots outside 0..3 give a text hint instead of a chance.
    if (slot < 0 || slot > 3)
    {
      return OptionHint.Say("screwed up.", -2);
    }

    int score = (bomb[slot] - c.HereQuery(2)) * 5;
    if (c.EventAtHere(WatchAlerted))
    {
      score -= 20;
    }
    // Slots 0 to 2 also add the mean of the party's average agility and skill 15. Slot 3 relies on
    // its strength alone.
    if (slot < 3)
    {
      int average = c.PartyAverageEffectiveAgility();
      score += (average + c.PartyAverageSkill(15)) / 2;
    }

    c.Variables.Chosen[0] = c.MenuMember;
    return OptionHint.ChanceOf(Math.Clamp(score, 0, 100), c.MenuMember);
  }

  private static void ThrowABomb(CardContext c, int chance)
  {
    // The potion is taken before the roll, so it is spent whether the throw succeeds or fails.
    c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
    if (c.Random(100) >= chance)
    {
      // Item numbers in the same order as SetCardItems in Run. The failed item's number goes into
      // name slot 0 for text 14.
      int[] bomb = [96, 101, 97, 104];
      int slot = c.MenuSlot;
      if (slot >= 0 && slot <= 3)
      {
        c.NameToSlot(0, bomb[c.MenuSlot], 0);
      }
      ShowPicture(c, ArrestPicture);
      c.Screen.Text(14, TextFrame.OnPicture);
      FightTheWatch(c);
      return;
    }

    // Success costs a little reputation, and the party escapes to the side street card that
    // matches the time of day.
    c.AdjustReputation(c.Here, 0, -3);
    switch (c.MenuSlot)
    {
      case 0:
      case 1:
        ShowPicture(c, BlastPicture);
        c.Screen.Text(11, TextFrame.OnPicture);
        break;
      case 2:
        ShowPicture(c, SmokePicture);
        c.Screen.Text(12, TextFrame.OnPicture);
        break;
      case 3:
        ShowPicture(c, Picture);
        c.Screen.Text(13, TextFrame.OnPicture);
        break;
    }

    c.PassHours(1);
    c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
  }

  /// <summary>
  /// The hint is a text range built from the saint's low and high chance for the selected member,
  /// not a single percentage.
  /// </summary>
  private static OptionHint SaintChance(CardContext c)
  {
    c.Variables.Chosen[0] = c.MenuMember;
    int saint = c.CardSaints[c.MenuEntrySlot];
    int low = c.SaintChanceLow(c.MenuMember, saint);
    return OptionHint.Say(c.ChanceText(low, c.SaintChanceHigh(c.MenuMember, saint)), -2);
  }

  private static void ImploreASaint(CardContext c)
  {
    int invocation = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
    // A result of -1 returns at once with c.Next as Run set it. Zero leads to the arrest text and
    // a fight. Any other value applies the saint's outcome according to MenuSlot.
    if (invocation == -1)
    {
      return;
    }
    if (invocation == 0)
    {
      ShowPicture(c, ArrestPicture);
      c.Screen.Text(15, TextFrame.OnPicture);
      FightTheWatch(c);
      return;
    }

    c.PassHours(1);
    switch (c.MenuSlot)
    {
      case 0:
        // Uses the snapshot from Run. Above -10 reputation rises; otherwise the same adjustment
        // runs with negated arguments.
        if (c.StandingSeen > -10)
        {
          c.AdjustReputation(c.Here, 3, 9);
        }
        else
        {
          c.AdjustReputation(c.Here, -3, -9);
        }
        ShowPicture(c, GrovePicture);
        c.Screen.Text(16, TextFrame.OnPicture);
        c.Next = OverlandMap;
        break;
      case 1:
      case 2:
        // Writes saint 54 or 61, matching the saint list in Run, into name slot 1 for text 17.
        c.NameToSlot(1, c.MenuSlot == 1 ? 54 : 61, 0);
        c.AdjustReputation(c.Here, 2, 6);
        ShowPicture(c, WatchPicture);
        c.Screen.Text(17, TextFrame.OnPicture);
        c.Next = c.State.PreviousCard;
        break;
      case 3:
        if (c.StandingSeen > -10)
        {
          c.AdjustReputation(c.Here, 2, 6);
        }
        else
        {
          c.AdjustReputation(c.Here, -2, -6);
        }
        ShowPicture(c, RooftopPicture);
        c.Screen.Text(18, TextFrame.OnPicture);
        c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
        break;
    }
  }

  /// <summary>
  /// Costs three hours and leads to the dungeon card.
  /// </summary>
  private static void Surrender(CardContext c)
  {
    ShowPicture(c, StairsPicture);
    c.Screen.Text(4, TextFrame.OnPicture);
    c.PassHours(3);
    c.Next = Dungeon;
  }

  private static void FightTheWatch(CardContext c)
  {
    int priorCard = c.State.PreviousCard;
    // The battle number follows the card the party came from: main street 19, side street 17,
    // docks 21, anything else 86.
    int battle = priorCard switch
    {
      MainStreet or MainStreetAtNight => 19,
      SideStreet or SideStreetAtNight => 17,
      Docks or DocksAtNight => 21,
      _ => 86,
    };

    // Opponent count is a roll plus 2, raised to at least the number present and capped at 7. For
    // example, a roll of 3 with 6 present gives 6.
    int actorCount = Math.Clamp(c.Random(7) + 2, c.PresentCount(), 7);
    int result = c.RunBattle(battle, priorCard + c.Here, [3, 1, actorCount, 0, 2, 1, -1, 0, 0]);
    // The reputation loss comes before the result is known, so it applies to every outcome, even a
    // win.
    c.AdjustReputation(c.Here, -15, -25);
    // The watch-alert length is 2000 divided by HereQuery(2), so 40 gives 50.
    int loitering = 2000 / c.HereQuery(2);
    switch (result)
    {
      case 0:
        ShowPicture(c, AlleyPicture);
        c.Screen.Text(1, TextFrame.OnPicture);
        c.ExtendEventHere(WatchAlerted, loitering);
        c.PassHours(0);
        // Returns to the previous card, unless that was the selection card, in which case the
        // party goes to the overland map.
        c.Next = c.State.PreviousCard == Selection ? OverlandMap : c.State.PreviousCard;
        break;
      // Results 1 and 2 both call ReportAway. Result 1 also alerts the watch and goes to a side
      // street; result 2 returns to the previous card.
      case 1:
        c.ReportAway();
        ShowPicture(c, ChasePicture);
        c.Screen.Text(2, TextFrame.OnPicture);
        c.ExtendEventHere(WatchAlerted, loitering);
        c.PassHours(1);
        c.Next = c.State.PreviousCard == Selection ? OverlandMap
          : c.IsDaylight ? SideStreet : SideStreetAtNight;
        break;
      case 2:
        c.ReportAway();
        ShowPicture(c, ChasePicture);
        c.Screen.Text(3, TextFrame.OnPicture);
        c.PassHours(1);
        c.Next = c.State.PreviousCard;
        break;
      // Results 3 and 4 end in the dungeon after three hours, the same outcome as Surrender.
      case 3:
      case 4:
        ShowPicture(c, StairsPicture);
        c.Screen.Text(4, TextFrame.BlankPage);
        c.PassHours(3);
        c.Next = Dungeon;
        break;
    }
    // Runs after every result. The ban lasts 240 when the snapshot reputation is at most -75,
    // otherwise 120.
    c.ExtendEventHere(Banned, c.StandingSeen <= -75 ? 240 : 120);
  }
}

/// <summary>
/// Gate card offering entry by toll, talk, sneaking, potion, saint or force, or a retreat to the
/// outskirts. Refusals set events such as TurnedAway or CaughtSneaking, which leave the matching
/// option shown but not enabled on a later run.
/// </summary>
public sealed class CityGate : Card
{
  public const int CardNumber = 2;
  private const int Picture = 4;
  private const int SmokePicture = 20;
  private const int FlashPicture = 19;
  private const int TurnedAway = 10;
  private const int CaughtSneaking = 11;
  private const int PotionPanic = 14;
  private const int Banned = 17;
  private const int GateStormed = 18;
  private const int Fought = 35;
  /// <summary>
  /// Set in Run while a ban is active and not reset by any method here. It blocks talking and
  /// halves the sneak chance for as long as this card instance lives.
  /// </summary>
  private bool _seenBanned;
  private const int Outside = 1;
  private const int NightGate = 3;
  private const int CityOutskirts = 4;
  private const int MainStreet = 6;
  private const int MainStreetAtNight = 8;
  private const int SideStreet = 9;
  private const int SideStreetAtNight = 10;
  private const int OverlandMap = 12;
  private const int Dungeon = 13;

  public override int Number => CardNumber;

  public override int Run(CardContext c)
  {
    Show(c, Picture);
    // The toll is a third of HereQuery(2) plus 1 pfennig, times the number present. For example,
    // 30 with 4 present gives (10 + 1) * 4 = 44 pfennigs.
    Money toll = Money.FromPfennigs((c.HereQuery(2) / 3 + 1) * c.PresentCount());
    c.Variables.Money[0] = toll;
    bool canPay = c.State.Party.Purse >= toll;
    // Money[1] holds the purse left after the toll, or zero when the toll can't be paid.
    c.Variables.Money[1] = canPay ? c.State.Party.Purse.Subtract(toll) : Money.Zero;
    // Talking is enabled unless the party was turned away or is banned here. Sneaking is enabled
    // unless the party was caught sneaking.
    bool allowsNaturalEntry = !c.EventAtHere(TurnedAway) && !c.EventAtHere(Banned);
    bool unblockedNaturalEntry = !c.EventAtHere(CaughtSneaking);

    if (c.EventAtHere(Banned))
    {
      _seenBanned = true;
    }

    c.SetCardItems([95, 101, 97]);
    c.SetCardSaints([89, 97]);
    // An active GateStormed event passes its own number as Menu's second argument instead of 0.
    CardMenu menu = Menu(c, c.EventAtHere(GateStormed) ? GateStormed : 0, true);
    menu.Enable([0, 1, 2, 3, 4, 5, 6]);
    menu[0] = canPay ? OptionState.Enabled : OptionState.Shown;
    menu[1] = allowsNaturalEntry ? OptionState.Enabled : OptionState.Shown;
    menu[2] = unblockedNaturalEntry
      ? OptionState.Enabled : OptionState.Shown;
    menu[3] = c.ItemsUsable();
    menu[4] = c.SaintsUsable();
    c.Next = Number;
    return menu.Run(
    [
      new MenuLine(chance => PayTheToll(c, toll, chance), () => TollChance(c)),
      new MenuLine(
        chance =>
        {
          // A refused talk returns true, which leaves option 1 shown but not enabled for the rest
          // of this menu.
          if (TalkYourWayIn(c, chance))
          {
            menu[1] = OptionState.Shown;
          }
        },
        () => TalkChance(c)),
      new MenuLine(chance => SneakIn(c, chance), () => SneakChance(c)),
      new MenuLine(chance => UseAPotion(c, chance),
        OptionHint.Saying("Select a person and a potion.", -2),
        () => PotionChance(c, c.MenuSlot)),
      new MenuLine(_ => CallUponASaint(c),
        OptionHint.Saying("Select a person and a saint.", -2),
        () => SaintChance(c)),
      new MenuLine(() => StormTheGate(c),
        OptionHint.Saying("Enter Combat", -2)),
      new MenuLine(() => { c.Next = CityOutskirts; c.PassHours(0); },
        OptionHint.Saying("No risk.", -2)),
    ]);
  }

  /// <summary>
  /// Main street card for the time of day, used by successful toll, talk and sneak entries.
  /// </summary>
  private int StreetForTheHour(CardContext c) => c.IsDaylight ? MainStreet : MainStreetAtNight;

  private static OptionHint TollChance(CardContext c)
  {
    int standing = c.StandingSeen;
    int value;
    // The chance is zero when the reputation snapshot is -10 or less or a ban is active. Otherwise
    // it is 100 for non-negative reputation. Negative reputation gives factor * reputation + 100,
    // clamped to 1..99, with the factor doubled after the gate was stormed, so -8 gives 84.
    if (standing > -10 && !c.EventAtHere(Banned))
    {
      int factor = c.EventAtHere(GateStormed) ? 2 : 1;
      value = standing < 0 ? Math.Clamp(factor * standing + 100, 1, 99) : 100;
    }
    else
    {
      value = 0;
    }
    return OptionHint.ChanceOf(value, -2);
  }

  private void PayTheToll(CardContext c, Money toll, int chance)
  {
    // The toll is paid only on a roll at most chance with no ban active. Any failure sends the
    // party outside without charge.
    if (c.Random(100) <= chance && !c.EventAtHere(Banned))
    {
      c.State.Party.Purse = c.State.Party.Purse.Subtract(toll);
      c.PassHours(1);
      c.Next = StreetForTheHour(c);
      return;
    }

    c.PassHours(0);
    c.Next = Outside;
  }

  private OptionHint TalkChance(CardContext c)
  {
    int value = 0;
    // Uses the same conditions as TalkYourWayIn. The chance is half the reputation plus the better
    // of attribute 5 and skill 10, clamped to 1..99. For example, reputation 20 with a best of 35
    // gives 45.
    if (c.StandingSeen > -10 && !_seenBanned && !c.Hostile())
    {
      int attempt = c.Attribute(c.Leader, 5);
      value = Math.Clamp(
        c.StandingSeen / 2
        + Math.Max(attempt, c.Skill(c.Leader, 10)),
        1,
        99);
    }
    return OptionHint.ChanceOf(value, c.Leader);
  }

  private bool TalkYourWayIn(CardContext c, int chance)
  {
    if (c.StandingSeen > -10 && !_seenBanned && !c.Hostile())
    {
      if (c.Random(100) <= chance)
      {
        c.Screen.Text(2, TextFrame.OnPicture);
        c.PracticeSkill(c.Leader, 10, 1, 10, 0);
        c.AdjustReputation(c.Here, 1, 1);
        c.PassHours(2);
        c.Next = StreetForTheHour(c);
        return false;
      }

      // Failure marks TurnedAway for 12 and goes to this card by day or to the night gate card by
      // night.
      c.EventHere(TurnedAway, 12);
      c.Screen.Text(3, TextFrame.OnPicture);
      c.PracticeSkill(c.Leader, 10, 0, 10, 0);
      c.PassHours(1);
      c.Next = c.IsDaylight ? CardNumber : NightGate;
      return true;
    }

    // When the conditions fail, talking only sends the party outside.
    c.Next = Outside;
    c.PassHours(0);
    return false;
  }

  private OptionHint SneakChance(CardContext c)
  {
    // The chance is the mean of party agility and skill 16, halved once a ban has been seen, then
    // clamped to 1..99. For example, 40 and 60 give 50, or 25 when banned.
    int value = (c.PartyAverageEffectiveAgility() + c.PartyAverageSkill(16)) / 2;
    if (_seenBanned)
    {
      value /= 2;
    }
    return OptionHint.ChanceOf(Math.Clamp(value, 1, 99), -2);
  }

  private void SneakIn(CardContext c, int chance)
  {
    if (c.Random(100) <= chance)
    {
      c.Screen.Text(4, TextFrame.OnPicture);
      // PracticeSkill gets -2 here instead of a member, the same value the party-wide hints pass
      // to ChanceOf.
      c.PracticeSkill(-2, 16, 1, 10, 0);
      c.PassHours(1);
      c.Next = StreetForTheHour(c);
      return;
    }

    // Failure marks CaughtSneaking for 12, which keeps sneaking from being enabled on a later run.
    // Banned parties go outside; others get text 5 and go to the outskirts.
    c.EventHere(CaughtSneaking, 12);
    if (_seenBanned)
    {
      c.PracticeSkill(-2, 16, 0, 10, 0);
      c.PassHours(1);
      c.Next = Outside;
      return;
    }

    c.Screen.Text(5, TextFrame.OnPicture);
    c.PracticeSkill(-2, 16, 0, 10, 0);
    c.PassHours(0);
    c.Next = CityOutskirts;
  }

  private static OptionHint PotionChance(CardContext c, int slot)
  {
    int average = c.PartyAverageEffectiveAgility();
    // The chance depends on potion slot and party average agility. Slot 0 doubles it and adds 55,
    // slot 1 adds 50, slot 2 adds 40, so an average of 20 gives 95, 70 and 60. Each active panic
    // or stormed event multiplies by 2/3 with integer division, so 60 becomes 40, or 26 with both.
    int value = slot switch { 0 => average * 2 + 55, 1 => average + 50, 2 => average + 40, _ => -1 };
    if (slot > 2)
    {
      return OptionHint.Say("screwed up.", -2);
    }
    if (c.EventAtHere(PotionPanic)) value = value * 2 / 3;
    if (c.EventAtHere(GateStormed)) value = value * 2 / 3;
    return OptionHint.ChanceOf(Math.Clamp(value, 0, 100), c.MenuMember);
  }

  private static void UseAPotion(CardContext c, int chance)
  {
    // The potion is taken before the roll. Failure extends PotionPanic by 30 and the ban by 240,
    // and the party stays at the gate.
    c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
    if (c.Random(100) > chance)
    {
      c.Screen.Text(9, TextFrame.OnPicture);
      c.ExtendEventHere(PotionPanic, 30);
      c.ExtendEventHere(Banned, 240);
      c.PassHours(0);
      c.Next = CardNumber;
      return;
    }

    // Success goes to MainStreet whatever the hour, with a reputation loss that depends on the
    // potion.
    switch (c.MenuSlot)
    {
      case 0:
        ShowPicture(c, SmokePicture);
        c.Screen.Text(6, TextFrame.OnPicture);
        c.AdjustReputation(c.Here, -1, -4);
        break;
      case 1:
        ShowPicture(c, SmokePicture);
        c.Screen.Text(7, TextFrame.OnPicture);
        c.AdjustReputation(c.Here, 0, -3);
        break;
      case 2:
        ShowPicture(c, FlashPicture);
        c.Screen.Text(8, TextFrame.OnPicture);
        c.AdjustReputation(c.Here, 0, -2);
        break;
    }
    c.PassHours(0);
    c.Next = MainStreet;
  }

  private static OptionHint SaintChance(CardContext c)
  {
    c.Variables.Chosen[0] = c.MenuMember;
    int saint = c.CardSaints[c.MenuEntrySlot];
    int low = c.SaintChanceLow(c.MenuMember, saint);
    return OptionHint.Say(c.ChanceText(low, c.SaintChanceHigh(c.MenuMember, saint)), -2);
  }

  private static void CallUponASaint(CardContext c)
  {
    int invocation = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
    if (invocation == -1)
    {
      return;
    }
    // Any nonzero result enters the city. Reputation is read live here rather than from the
    // snapshot: above -10 it rises, otherwise it falls.
    if (invocation != 0)
    {
      if (c.MenuSlot == 0)
      {
        c.Screen.Text(10, TextFrame.OnPicture);
      }
      if (c.MenuSlot == 1)
      {
        c.Screen.Text(11, TextFrame.OnPicture);
      }
      if (c.Reputation(c.Here) > -10)
      {
        c.AdjustReputation(c.Here, 4, 12);
      }
      else
      {
        c.AdjustReputation(c.Here, -3, -9);
      }
      c.PassHours(0);
      c.Next = MainStreet;
      return;
    }

    // A zero result shows text 12 and keeps the party at the gate.
    c.Screen.Text(12, TextFrame.OnPicture);
    c.PassHours(0);
    c.Next = CardNumber;
  }

  private static void StormTheGate(CardContext c)
  {
    int power = c.Random(5);
    int watch = c.Random(3);
    int chance = c.Random(3);
    int catalog = c.Here + 111;
    // A gate already stormed uses fixed battle settings. A first assault builds them from three
    // rolls and the party's lore level over 4. The catalog number is the location plus 111.
    int result = c.EventAtHere(GateStormed)
      ? c.RunBattle(83, catalog, [3, 5, 7, 0, 5, 1, -1, 0, 0])
      : c.RunBattle(83, catalog, [
          3,
          c.PartyLoreLevel() / 4 + watch + 1,
          power + 4,
          0,
          chance + 1,
          1,
          -1,
          0,
          0,
        ]);
    int size = c.HereQuery(2);
    // Field 0 of the location is read here. At -40 or below it goes to ImproveRoll and keeps its
    // value, since an int is passed by value; otherwise 40 is subtracted, so 10 becomes -30. The
    // result is written back to field 0.
    int outlawHere = c.HereQuery(0);
    if (outlawHere <= -40)
    {
      c.ImproveRoll(outlawHere, -3, -9);
    }
    else
    {
      outlawHere -= 40;
    }
    c.LocationSet(c.Here, 0, outlawHere);
    int loitering = 2000 / size;
    // Result 0 marks the gate stormed and goes to SideStreet. Result 1 reaches the side street
    // card for the hour. Result 2 retreats to the outskirts, 3 leaves to the overland map with
    // CurrentLocation set to -1, and 4 goes to the dungeon.
    switch (result)
    {
      case 0:
        c.ExtendEventHere(GateStormed, loitering);
        c.ExtendEventHere(Fought, 1);
        c.Screen.Text(13, TextFrame.OnPicture);
        c.PassHours(0);
        c.Next = SideStreet;
        break;
      case 1:
        c.ExtendEventHere(GateStormed, loitering);
        c.ReportAway();
        c.Screen.Text(15, TextFrame.OnPicture);
        c.PassHours(1);
        c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
        break;
      case 2:
        c.ReportAway();
        c.Screen.Text(16, TextFrame.OnPicture);
        c.PassHours(1);
        c.Next = CityOutskirts;
        break;
      case 3:
        c.Screen.Text(14, TextFrame.OnPicture);
        c.PassHours(0);
        c.State.CurrentLocation = -1;
        c.Next = OverlandMap;
        break;
      case 4:
        c.Screen.Text(17, TextFrame.OnPicture);
        c.PassHours(3);
        c.Next = Dungeon;
        break;
    }
    // Unlike ExtendEventHere elsewhere, this sets the ban with EventHere. It lasts 240 when the
    // adjusted field value is at most -75, otherwise 120.
    c.EventHere(Banned, outlawHere <= -75 ? 240 : 120);
    // Field 0 is written again only while c.Here is non-negative.
    if (c.Here >= 0) c.LocationSet(c.Here, 0, outlawHere);
  }
}
