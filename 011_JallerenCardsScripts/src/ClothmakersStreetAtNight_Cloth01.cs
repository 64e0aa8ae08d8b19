/*
 * A night street card whose four main options depend on facts of the Politics quest stored for the
 * current location. Run derives each option's state from those facts, where flags are tested and
 * set through bit 64. The helpers write the party's actions (waking the leader, trying the lock,
 * finding proof) back into the same facts, so later visits offer fewer choices. Hint delegates
 * compute a chance, and the matching action delegates receive it and compare it with
 * c.Random(100). Outcomes route to guild cards, the leader's home, the market or the side streets,
 * often after setting SavedCard and MapPosition.X.
 */
using System;
using Jalleren.Core.Time;
using Jalleren.Core.Events;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 38. Leaning, WokeTheLeader, TriedToSneak, HasProof and Special are fact numbers within the
/// Politics quest, and GuildBit is the flag bit.
/// </summary>
public sealed class ClothmakersStreetAtNight_Cloth01 : Card
{
    public const int CardNumber = 38;
    private const int Picture = 0;
    private const int Clothmakers = 37;
    private const int Back = 26;
    private const int GuildMeeting = 106;
    private const int GuildAudience = 116;
    private const int GuildHostile = 121;
    private const int SneakIntoLeadersHome = 95;
    private const int SneakIntoLeadersHomeBy = 108;
    private const int Market = 20;
    private const int SideStreet = 9;
    private const int SideStreetAtNight = 10;
    private const int Politics = 2;
    private const int GuildBit = 64;
    private const int Leaning = 0;
    private const int WokeTheLeader = 3;
    private const int TriedToSneak = 5;
    private const int HasProof = 9;
    private const int Special = 23;
    public override int Number => CardNumber;
    public override int Run(CardContext c) { Show(c, Picture); var wokeState = OptionState.Enabled; var audienceState = OptionState.Enabled; var proofState = OptionState.Enabled; var sneakState = OptionState.Enabled; if (Flag(c, WokeTheLeader)) { audienceState = wokeState = OptionState.Shown; } if (Flag(c, TriedToSneak)) sneakState = OptionState.Shown; if (!c.Events.QuestAt(Politics, c.Here)) { sneakState = proofState = audienceState = OptionState.Hidden; } else if (c.Events.FactValue(Politics, Special, c.Here) == GuildBit && c.Events.FactValue(Politics, Leaning, c.Here) != 1) { proofState = sneakState = OptionState.Hidden; } c.StandingSeen = c.Reputation(c.Here); c.SetCardItems(SneakIntoLeadersHome, 96, 101, 97); c.SetCardSaints(0, 89, 97, 128); var menu = Menu(c, 0); menu.Enable(0, 1, 2, 3, HasProof); menu[0] = wokeState; menu[1] = audienceState; menu[2] = proofState; menu[3] = sneakState; c.Next = Number; return menu.Run(
        new MenuLine(chance => WakeSomebody(c, chance), () => PersuasionChance(c)),
        new MenuLine(chance => WakeTheLeader(c, chance), () => LeaderChance(c)),
        new MenuLine(() => WatchTheHome(c), OptionHint.Saying("You can always encounter the unknown", -2)),
        new MenuLine(chance => PickTheLock(c, menu, chance), () => LockChance(c)),
        new MenuLine(() => { }),
        new MenuLine(() => { }),
        new MenuLine(() => { }),
        new MenuLine(() => { }),
        new MenuLine(() => { }),
        new MenuLine(() => { c.Next = Back; }));
    }
    /// <summary>
    /// True when bit 64 of the fact is set, whatever the other bits hold.
    /// </summary>
    private static bool Flag(CardContext c, int fact) => (c.Events.FactValue(Politics, fact, c.Here) & GuildBit) != 0;
    private static void MarkFact(CardContext c, int fact, EventUpdate op, int value) => c.Events.Update(-2, c.Here, 28, fact, value, Politics, op);
    /// <summary>
    /// The with expression yields a copy whose X differs, so the copy must be assigned back for the
    /// change to take effect.
    /// </summary>
    private static void SetMapX(CardContext c, int x) { var map = c.State.MapPosition; map = map with { X = x }; c.State.MapPosition = map; }
    private static int ThisStreet(CardContext c) => c.IsDaylight ? Clothmakers : CardNumber;
    /// <summary>
    /// Yields 0 to 6 for non-negative location values; for example 10 gives 74 % 7 = 4. Kind 6
    /// matches no branch in WatchTheHome.
    /// </summary>
    private static int SecretKind(CardContext c) => ((c.HereQuery(33) + GuildBit) % 7);
    private static OptionHint PersuasionChance(CardContext c) => OptionHint.ChanceOf(Persuasion(c), c.Leader);
    /// <summary>
    /// Leader attribute 5, plus half of skill 10, plus StandingSeen, held to 0–90: values 30, 20
    /// and 5 give 45.
    /// </summary>
    private static int Persuasion(CardContext c) => Math.Clamp(c.Attribute(c.Leader, 5) + c.Skill(c.Leader, SideStreetAtNight) / 2 + c.StandingSeen, 0, 90);
    /// <summary>
    /// Success opens a barter and then chooses the street form; failure stays here. Either way the
    /// leader counts as woken, and StandingSeen drops by one and is stored as location value 0,
    /// which lowers later persuasion.
    /// </summary>
    private static void WakeSomebody(CardContext c, int chance) { if (c.Random(100) <= chance) { c.Screen.Text(1); c.Barter(8, 0x4000000, null); c.PassHours(1); c.Next = ThisStreet(c); } else { c.PassHours(1); c.Screen.Text(2, TextFrame.BlankPage); } MarkFact(c, WokeTheLeader, EventUpdate.Or, GuildBit); --c.StandingSeen; c.LocationSet(c.Here, 0, c.StandingSeen); }
    /// <summary>
    /// Success is assured in the same Special/Leaning case that Run uses to hide the proof and lock
    /// lines. A leader already woken gives a chance of 0.
    /// </summary>
    private static OptionHint LeaderChance(CardContext c) { if (c.Events.FactValue(Politics, Special, c.Here) == GuildBit && c.Events.FactValue(Politics, Leaning, c.Here) != 1) return OptionHint.Say("Success is assured.", -2); var chance = Persuasion(c); if (Flag(c, WokeTheLeader)) chance = 0; return OptionHint.ChanceOf(chance, c.Leader); }
    /// <summary>
    /// Leaning -1 goes to GuildHostile without setting the flag. Leaning 0 sets the flag and goes
    /// to GuildAudience. Both reset map X to 0 and set SavedCard to Back. Any other Leaning sets
    /// the flag, costs reputation and rolls for GuildMeeting.
    /// </summary>
    private static void WakeTheLeader(CardContext c, int chance) { if (c.Events.FactValue(Politics, Leaning, c.Here) == -1) { SetMapX(c, 0); c.State.SavedCard = Back; c.Next = GuildHostile; return; } if (c.Events.FactValue(Politics, Leaning, c.Here) == 0) { MarkFact(c, WokeTheLeader, EventUpdate.Or, GuildBit); SetMapX(c, 0); c.State.SavedCard = Back; c.Next = GuildAudience; return; } MarkFact(c, WokeTheLeader, EventUpdate.Or, GuildBit); c.AdjustReputation(c.Here, -1, -3); if (c.Random(100) <= chance) { c.Screen.Text(1); c.PassHours(1); c.Next = GuildMeeting; } else { c.PassHours(1); c.Screen.Text(2, TextFrame.BlankPage); } }
    /// <summary>
    /// Watching succeeds when average skill 16 plus average skill 15 reaches Random(100). On
    /// success the secret kind selects one branch with its own odds on Random(1000); for example
    /// kind 3 needs a multiple of 4. Each secret found raises reputation and sets HasProof. When
    /// the branch's roll misses, text 3 shows and the party returns to PreviousCard. When watching
    /// fails, the wait is Random(4)+1 hours, capped by the hours until 5 and held to 2–12: a 4 with
    /// dawn 1 hour away gives 2.
    /// </summary>
    private static void WatchTheHome(CardContext c) { int hours; if (c.PartyAverageSkill(16) + c.PartyAverageSkill(15) >= c.Random(100)) { var kind = SecretKind(c); if (kind == 0 && c.Random(1000) % 2 != 0) { c.AdjustReputation(c.Here, 4, 4); c.AddItem(-1, 120); MarkFact(c, HasProof, EventUpdate.Set, GuildBit); c.Screen.Text(8); c.Next = Market; return; } if (kind == 1 && c.Random(1000) % 5 == 0) { c.AdjustReputation(c.Here, 8, 8); c.AddItem(-1, GuildHostile); MarkFact(c, HasProof, EventUpdate.Set, GuildBit); c.Screen.Text(9); c.Next = Market; return; } if (kind == 2 && c.Random(1000) % SideStreetAtNight == 0) { c.AdjustReputation(c.Here, 1, 2); MarkFact(c, HasProof, EventUpdate.Set, GuildBit); c.Screen.Text(SideStreetAtNight); c.Screen.Text(11, TextFrame.BlankPage); c.Next = Market; return; } if (kind == 3 && c.Random(1000) % 4 == 0) { c.AdjustReputation(c.Here, 4, 4); c.AddItem(-1, 124); MarkFact(c, HasProof, EventUpdate.Set, GuildBit); c.Screen.Text(SideStreetAtNight); c.Screen.Text(12, TextFrame.BlankPage); c.Next = Market; return; } if (kind == 4 && c.Random(1000) % 5 == 0) { c.AdjustReputation(c.Here, 8, 8); MarkFact(c, HasProof, EventUpdate.Set, GuildBit); c.Screen.Text(13); c.Next = c.State.PreviousCard; return; } if (kind == 5 && c.Random(1000) % 5 == 0) { c.AdjustReputation(c.Here, 4, 4); c.AddItem(-1, 127); MarkFact(c, HasProof, EventUpdate.Set, GuildBit); c.Screen.Text(14); c.Next = Market; return; } c.Screen.Text(3, TextFrame.BlankPage); c.Next = c.State.PreviousCard; return; } hours = c.Random(4) + 1; hours = Math.Clamp(Math.Min(hours, TimeOfDay.HoursUntil(c.State.Date.Hour, 5)), 2, 12); c.Variables.Numbers[0] = hours; c.PassHours(hours); c.Screen.Text(7, TextFrame.BlankPage); c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight; }
    /// <summary>
    /// Without an item 64 in the party, the best lockpicking skill counts only a quarter: an
    /// average of 40 and a best of 60 give min(40, 15) = 15.
    /// </summary>
    private static OptionHint LockChance(CardContext c) { var locks = c.PartyAverageSkill(15); var lockpick = c.PartyMaxSkill(14); if (c.CountItems(-2, GuildBit) == 0) lockpick /= 4; return OptionHint.ChanceOf(Math.Min(locks, lockpick), -2); }
    private static void PickTheLock(CardContext c, CardMenu menu, int chance) { int roll = c.Random(100); MarkFact(c, TriedToSneak, EventUpdate.Or, GuildBit); menu[3] = OptionState.Shown; if (roll <= chance) { c.PracticeSkill(-2, 15, 7, SideStreetAtNight); c.PassHours(1); c.State.SavedCard = c.IsDaylight ? Clothmakers : CardNumber; c.Screen.Text(6, TextFrame.BlankPage); if (c.Events.FactValue(Politics, Special, c.Here) == GuildBit) { c.State.SavedCard = Back; SetMapX(c, GuildBit); c.Next = SneakIntoLeadersHome; } else { c.State.SavedCard = Back; c.Next = SneakIntoLeadersHomeBy; } return; } var minLock = c.PartyAverageSkill(15); if (c.PartyMaxSkill(14) < minLock) { c.Variables.Chosen[0] = (byte)c.BestMember; c.PracticeSkill(c.Variables.Chosen[0], 14, 0, SideStreetAtNight); c.Screen.Text(5); } else { c.PartyMinSkill(15); c.Variables.Chosen[0] = (byte)c.BestMember; c.PracticeSkill(c.Variables.Chosen[0], 15, 0, SideStreetAtNight); c.Screen.Text(4, TextFrame.BlankPage); } c.PassHours(2); c.Next = Market; }
}
