using Jalleren.Core.Characters;
using Jalleren.Core.Events;
using Jalleren.Core.Time;
using Jalleren.Core.World;

namespace Jalleren.Core.Rules;

/// <summary>
/// The quests, and what they pay.
///
/// <para>
/// A quest is an entry in the event table. It names who gave it, where, its sort and details, and when it
/// runs out. A quest is found by its tag.
/// </para>
/// </summary>
public static class Quests
{
    /// <summary>
    /// Quest tags, matched against an event's Tag.
    /// </summary>
    public const int Sabbat = 1;

    public const int Politics = 2;

    public const int Dragon = 4;

    public const int Mine = 12;

    /// <summary>The event type of a world fact.</summary>
    private const int Fact = 28;

    /// <summary>
    /// Resolve turns entries of this type into ResolvedType ones.
    /// </summary>
    private const int QuestType = 8;

    private const int ResolvedType = 36;

    /// <summary>
    /// The owner given to the events this class lays itself.
    /// </summary>
    private const int City = -2;

    private const int Reward = 95;

    /// <summary>
    /// Timers are in hours (PlanSabbat passes days × 24), so this is 365 × 24.
    /// </summary>
    private const int Year = 8760;

    private const int Lasting = 9999;

    /// <summary>
    /// Clear a quest and pay it out. It is replaced with a fact at the same place, so the conversation reads
    /// as done.
    ///
    /// <paramref name="tag"/> and <paramref name="loc"/> pick the quests; -1 matches any.
    /// </summary>
    public static void Resolve(GameState state, int tag, int loc) {
        EventLog events = state.Events;
        bool held = false;
        // -1 ends the walk. Each step searches on from the slot after the current link.
        int link = events.Next(QuestType, 0);
        while (link != -1) {
            TimedEvent e = events[link];
            if (tag == -1 || e.Tag == tag) {
                if (loc == -1 || e.Location == loc) {
                    held = true;
                    // The fact is created first and filled in after the pay-out; it takes over the
                    // quest's Data3, and its Data2 becomes the quest's location.
                    int fact = events.Create(
                        e.Owner, e.Value, e.Extra, ResolvedType, e.Owner, e.Type, 0, Year, 0, e.Tag);
                    state.Locations[e.Value].Reputation =
                        (short)(state.Locations[e.Value].Reputation + e.Data1);
                    // Data2 is the reward size. The dragon's 4 pays 64 and the mine's 3 pays 25.
                    // The Sabbat's 6 is past the table, so it pays 200.
                    Practice.GiveReward(state, e.Data2);
                    if (events[fact] is { } successor) {
                        successor.Data3 = e.Data3;
                        successor.Data2 = e.Location;
                    }
                }
            }

            // The new entries are ResolvedType, so stepping by QuestType never meets them.
            link = events.Next(QuestType, link + 1);
        }

        // Facts are cleared only when at least one quest matched.
        if (held) {
            events.ClearFacts(tag, loc);
        }
    }

    /// <summary>
    /// What the quests at an expiring event's place do when it runs out: a fact for each, and reputation to
    /// the place each names.
    /// </summary>
    public static void ResolveAt(GameState state, TimedEvent expiring) {
        EventLog events = state.Events;
        int link = events.Next(QuestType, 0);
        while (link != -1) {
            TimedEvent e = events[link];
            // Every quest at the expiring place is resolved, whatever its tag.
            if (e.Location == expiring.Location) {
                events.Create(e.Owner, e.Value, e.Extra, ResolvedType, e.Owner, e.Type, 0, Lasting,
                    0, e.Tag);
                LocationRules.AdjustReputation(state, e.Value, e.Data1, e.Data1);
            }

            link = events.Next(QuestType, link + 1);
        }
    }

    /// <summary>
    /// Start the dragon quest, unless it is already running. The lair is picked near here, its arrival card
    /// set by the dragon's sort, and the encounter, the oddity and the rumours are laid at it. Nearby cities
    /// are changed too.
    /// </summary>
    public static void StartDragon(GameState state) {
        if (state.Events.Find(QuestType, -1, -1, -1, Dragon, -1) != -1) {
            return;
        }

        // Used only when the party is nowhere: a random point with x under 300 and y under 900.
        int lair = NearHere(state, 300, 900, 0, 15);
        Location place = state.Locations[lair];
        // The lair's arrival card follows the dragon's sort.
        int sort = state.Random.Below(4);
        place.ArrivalCard = sort switch {
            0 => 157, 1 => 155, 2 => 158, _ => 156,
        };

        // The quest itself, tagged by its sort and the city nearest the lair.
        var events = state.Events;
        int quest = events.Create(
            City, lair, Reward, QuestType, sort,
            LocationRules.NearestCity(state, place.X, place.Y), 0, Year, 0, Dragon);

        if (events[quest] is { } goal) {
            // Data1 is 30–49, Data2 is the reward size of 4, and Data3 is under 16.
            goal.Data1 = state.Random.Below(20) + 30;
            goal.Data2 = 4;
            goal.Data3 = state.Random.Below(16);
        }

        // The encounter at the lair.
        events.Create(City, lair, 0, 42, 0, 10, 0, Year, 0, 0);

        // The oddity the arrival shows.
        events.Create(City, lair, 0, 43, 0, 2, 0, Lasting, 0, 0);

        // The rumours.
        foreach (int rumour in new[] { 1, 3, 4, 7, 6 }) {
            events.Create(
                City, lair, 0, Fact, rumour, 0, 0, Year, 0, Dragon);
        }

        // The cities round the lair: the first one for a sort-0 dragon gets the lair's card, the rest are
        // closed and turned into mills.
        int place2 = 0;
        // Only places from id 92 on are checked. The box is 80 wide and 160 tall, closed on the
        // low edges and open on the high ones, and only icon 8 counts.
        for (int id = 92; id < state.Locations.Count; id++) {
            var other = state.Locations[id];
            if (place.X - 40 <= other.X && place.X + 40 > other.X && place.Y - 80 <= other.Y && place.Y + 80 > other.Y
                && other.Icon == 8) {
                // place2 counts every city in the box. For a sort-0 dragon the first is kept, with
                // card 157; every other city, and every city for other sorts, is closed.
                if (place2++ == 0 && sort == 0) {
                    other.ArrivalCard = 157;
                } else {
                    other.ArrivalCard = 136;
                    other.Flags |= 32;
                    other.Icon = 9;
                }
            }
        }

        // A sort-0 dragon with no city near it gets a new sort from 1 to 3, and DragonSort then
        // reports that sort.
        if (place2 == 0 && sort == 0 && events[quest] is { } black) {
            black.Type = state.Random.Below(3) + 1;
        }
    }

    /// <summary>
    /// Start the mine quest, unless it is already running: a mine near here, its card set, and the quest
    /// running for a year.
    /// </summary>
    public static void StartMine(GameState state) {
        if (state.Events.Find(QuestType, -1, -1, -1, Mine, -1) != -1) {
            return;
        }

        // Used only when the party is nowhere: x under 300 and y from 300 to 899.
        int mine = NearHere(state, 300, 600, 300, 6);
        int sort = state.Random.Below(3);
        state.Locations[mine].ArrivalCard = 45;
        int quest = state.Events.Create(
            City, mine, Reward, QuestType, sort, 99, 0, Year, 0,
            Mine);
        var created = state.Events[quest];
        if (created is not null) {
            // Data1 is 40–49, Data2 is the reward size of 3, and Data3 is under 38.
            created.Data1 = state.Random.Below(10) + 40;
            created.Data2 = 3;
            created.Data3 = state.Random.Below(38);
        }
    }

    /// <summary>
    /// Start the Sabbat quest, unless it is already running: the quest, the festival day planned at its next coming,
    /// and the fact that it has been called.
    /// </summary>
    public static void StartSabbat(GameState state) {
        if (state.Events.Find(QuestType, -1, -1, -1, Sabbat, -1) != -1) {
            return;
        }

        var events = state.Events;
        int link = events.Create(City, 0, Reward, QuestType, 0, 99, 0, Lasting,
            0, Sabbat);
        var e = events[link];
        if (e is not null) {
            e.Data1 = state.Random.Below(10) + 60;
            e.Data2 = 6;
            e.Data3 = 0;
        }

        // When: the festival day near this month, this year if it is still ahead, else next year.
        int fireDay = FeastDayNearThisMonth(state);
        // The test matches SabbatBegins, so on the festival day itself next year's is planned.
        int fireYear = state.Date.DayOfYear < fireDay ? state.Date.Year : state.Date.Year + 1;
        var fireDate = GameDate.Create(fireYear, 0, fireDay, 0);
        PlanSabbat(state, fireDay, state.Date.DaysUntil(fireDate));

        // The fact that the Sabbat has been called.
        events.Create(
            City, 0, Reward, Fact, 2, 0, 0, Lasting, 0, Sabbat);
    }

    /// <summary>
    /// Schedule the Sabbat at its day: a fact that runs out then, standing on the mountain the festival is
    /// held on.
    /// </summary>
    private static void PlanSabbat(GameState state, int day, int days) {
        int blocker = state.Events.Create(
            City, 0, 99, Fact, 4, day,
            8, days * 24, 1, Sabbat);
        // Despite the names, mountain is the y roll under 900 and xs is the x roll under 300, the
        // same ranges NearHere uses.
        int mountain = state.Random.Below(900);
        int xs = state.Random.Below(300);

        // the mountain the festival is held on
        int site = LocationRules.NearestOfType(state, xs, mountain, 21);
        if (state.Events[blocker] is { } planned) {
            planned.Data1 = site;
        }
    }

    /// <summary>
    /// The Sabbat begins: the mountain takes the Sabbat card, a fact marks it running for 48 hours, and the
    /// next festival is planned.
    /// </summary>
    public static void SabbatBegins(GameState state, TimedEvent e) {
        int site = e.Data1;
        state.Locations[site].ArrivalCard = 318;

        var events = state.Events;
        int link = events.Create(City, 0, 99,
            Fact, 5, 0, 7,
            48, 1, Sabbat);
        if (events[link] is { } running) {
            running.Data1 = site;
        }

        // The next festival day: this year if it is still ahead, else next year.
        int day = FeastDayNearThisMonth(state);
        // The test is strict, so on the festival day itself the next one is planned for next year.
        int year = state.Date.DayOfYear < day ? state.Date.Year : state.Date.Year + 1;
        var next = GameDate.Create(year, 0, day, 0);
        PlanSabbat(state, day, state.Date.DaysUntil(next));
    }

    /// <summary>
    /// The Sabbat ends: the mountain's card goes back.
    /// </summary>
    public static void SabbatEnds(GameState state, TimedEvent e) {
        state.Locations[e.Data1].ArrivalCard = 317;
    }

    /// <summary>
    /// A festival day of the year picked by this month, with a random choice between two.
    /// </summary>
    public static int FeastDayNearThisMonth(GameState state) {
        var random = state.Random;
        // Month is 0-based, so the cases are 1-based months: Month 2 hits case 3, and Month 11
        // falls to the default.
        return (state.Date.Month + 1) switch {
            3 => random.Below(2) == 0 ? 145 : 103,
            4 => random.Below(2) == 0 ? 162 : 145,
            5 => random.Below(3) != 0 ? 172 : 162,
            6 or 7 or 8 => random.Below(2) != 0 ? 265 : 304,
            9 => random.Below(2) != 0 ? 304 : 360,
            10 or 11 => random.Below(2) != 0 ? 360 : 80,
            _ => random.Below(2) != 0 ? 80 : 103,
        };
    }

    /// <summary>
    /// Where a quest's site is: the nearest of the type to the party if it is somewhere, else to a random
    /// point in the given range.
    /// </summary>
    private static int NearHere(GameState state, int rangeX, int rangeY, int offsetY, int icon) {
        var here = state.Here;
        // When the party is somewhere, the ranges and offset are ignored.
        if (here is not null) {
            return LocationRules.NearestOfType(state, here.X, here.Y, icon);
        }

        int y = state.Random.Below(rangeY) + offsetY;
        int x = state.Random.Below(rangeX);
        return LocationRules.NearestOfType(state, x, y, icon);
    }

    private static int Field(GameState state, int tag, Func<TimedEvent, int> field) {
        var e = state.Events[state.Events.Find(QuestType, -1, -1, -1, tag, -1)];
        // -1 is returned when no event is found for the tag.
        return e is null ? -1 : field(e);
    }

    /// <summary>The dragon quest's detail.</summary>
    public static int DragonDetail(GameState state) => Field(state, Dragon, q => q.Data3);

    /// <summary>The dragon's sort.</summary>
    public static int DragonSort(GameState state) => Field(state, Dragon, q => q.Type);

    /// <summary>The dragon's lair.</summary>
    public static int DragonLair(GameState state) => Field(state, Dragon, q => q.Location);

    /// <summary>
    /// The dragon slain: the lair's arrival card goes back and the quest is resolved here.
    /// </summary>
    public static void DragonSlain(GameState state) {
        state.Locations[DragonLair(state)].ArrivalCard = 98;
        Resolve(state, Dragon, state.CurrentLocation);
    }

    /// <summary>The mine's sort.</summary>
    public static int MineSort(GameState state) => Field(state, Mine, q => q.Type);

    /// <summary>The mine quest's detail.</summary>
    public static int MineDetail(GameState state) => Field(state, Mine, q => q.Data3);

    /// <summary>The Sabbat's mountain, read off its planned fact.</summary>
    public static int SabbatSite(GameState state) => state.Events[state.Events.Find(Fact, 4, -1, -1, Sabbat, -1)] is { } fact ? fact.Data1 : -1;

    /// <summary>The festival's day within its month.</summary>
    public static int SabbatDayOfMonth(GameState state) => DayOfMonth(state.Events.FactValueAnywhere(Sabbat, 4));

    /// <summary>Its month, 0-based to match <see cref="GameDate.Month"/>.</summary>
    public static int SabbatMonth(GameState state) => MonthOf(state.Events.FactValueAnywhere(Sabbat, 4));

    /// <summary>The month a day of the year falls in, 0-based; <see cref="DayOfMonth"/> the day within it.</summary>
    public static int MonthOf(int dayOfYear) {
        var (month, _) = SplitDayOfYear(dayOfYear);
        return month;
    }

    /// <summary>The day a day of the year falls on (see <see cref="MonthOf"/>).</summary>
    public static int DayOfMonth(int dayOfYear) {
        var (_, day) = SplitDayOfYear(dayOfYear);
        return day;
    }

    /// <summary>(month, day-of-month) of a day of the year, 0-based.</summary>
    private static (int month, int day) SplitDayOfYear(int d) {
        // Whole years are stripped; a negative day passes through unchanged.
        while (d >= 365) {
            d -= 365;
        }

        int month = 0;
        // The test is strict, so the day can equal the month's length. If month 0 has n days, day
        // n stays (0, n) and day n + 1 gives (1, 1).
        while (GameDate.DaysInMonth(month) < d) {
            d -= GameDate.DaysInMonth(month);
            if (++month > 11) {
                month = 0;
            }
        }

        return (month, d);
    }

    /// <summary>
    /// Start quest 3 for a target. If it is already running there, a second entry is added, the running one
    /// keeps the higher value and level, and 1 is returned. Otherwise the quest and its leads are laid, and
    /// the last fact's link is returned.
    /// </summary>
    public static int StartQuest3(
        GameState state, int owner, int target, int type, int value, int level, int detail, int factLocation) {
        // Level becomes Data2, which Resolve pays as a reward size. The cap keeps it at 4, the
        // last size in the reward table.
        level = Math.Min(level, 4);
        var events = state.Events;
        int existing = events.Find(QuestType, -1, target, -1, 3, -1);
        if (existing != -1) {
            // The extra entry gets no Data fields of its own; only the running one is raised.
            events.Create(owner, target, Reward, QuestType, type, state.CurrentLocation, 0, 9998, 0, 3);
            var running = events[existing];
            running.Data1 = Math.Max(running.Data1, value);
            running.Data2 = Math.Max(running.Data2, level);
            return 1;
        }

        var link = events.Create(owner, target, Reward, QuestType, type, state.CurrentLocation, 0, 9998, 0, 3);
        var created = events[link];
        if (created is not null) {
            created.Data1 = value;
            created.Data2 = level;
            created.Data3 = detail;
        }

        // the leads at the fact's place.
        foreach (int lead in new[] { 2, 3, 4 }) {
            events.Create(City, factLocation, 0, Fact, lead, 0, 0, 9998, 0, 3);
        }

        return events.Create(City, factLocation, 0, 43, 0, 1, 0, Lasting, 0, 0);
    }

    public static void StartQuest7(GameState state) {
        if (state.Events.QuestExists(7)) {
            return;
        }

        // Data3 is 139–170 and Data1 is under 136.
        int value = state.Random.Below(32) + 139;
        int data1 = state.Random.Below(136);
        var events = state.Events;
        var link = events.Create(City, state.CurrentLocation, Reward, QuestType, 0, 0, 0,
            Lasting, 0, 7);
        var created = events[link];
        if (created is not null) {
            created.Data1 = data1;
            created.Data2 = 2;
            created.Data3 = value;
        }

        events.Create(City, state.CurrentLocation, Reward, Fact, 5, 0, 0, Lasting, 0, 7);
    }

    public static int StartQuest10(GameState state, int region, out int site) {
        var random = state.Random;
        (int sort, int place)[] kinds = region switch {
            3 => new[] { (0, 129), (1, 130), (2, 131), (3, 132), (6, 127) },
            7 => new[] { (0, 129), (1, 130), (3, 132), (4, 133), (6, 127), (7, 135), (8, 136), (9, 137), (10, 138), (11, 120) },
            6 or 8 => new[] { (0, 129), (1, 130), (3, 132), (4, 133), (7, 135), (8, 136), (9, 137), (10, 138), (11, 120) },
            10 => new[] { (0, 129), (1, 130), (3, 132), (4, 133), (6, 127), (7, 135), (8, 136), (9, 137) },
            0 or 4 => new[] { (0, 129), (1, 130), (3, 132), (4, 133), (7, 135), (8, 136), (9, 137) },
            5 => new[] { (3, 132), (4, 133), (5, 134), (7, 135), (8, 136), (9, 137) },
            _ => Array.Empty<(int, int)>(),
        };
        // An unknown region gives sort 0 and place 0.
        var picked = kinds.Length == 0 ? (sort: 0, place: 0) : kinds[random.Below(kinds.Length)];
        // Sorts 6, 9, 10 and 11 get icon 0.
        int icon = picked.sort switch {
            0 or 1 => new[] { 16, 5, 17 }[random.Below(3)],
            2 => 18,
            3 => new[] { 13, 0, 18, 19 }[random.Below(4)],
            4 => random.Below(2) != 0 ? 13 : 20,
            5 => 19,
            7 => new[] { 16, 17, 5, 18, 19, 13 }[random.Below(6)],
            8 => new[] { 13, 20, 19 }[random.Below(3)],
            _ => 0,
        };
        int extra = icon;
        // With no current place, the search starts from a default Location's coordinates.
        var here = state.Here ?? new Location();
        // The site is sought far from here, not near.
        site = LocationRules.FarOfType(state, here.X, here.Y, extra);
        var link = state.Events.Create(region, site, Reward, QuestType, picked.sort, state.CurrentLocation, 0, Lasting, 0, 10);
        var created = state.Events[link];
        if (created is not null) {
            // Data2 of 2 pays 10 fame on Normal. Data3 is the item FinishQuest10 hands over.
            created.Data1 = random.Below(10) + 10;
            created.Data2 = 2;
            created.Data3 = picked.place;
        }

        return link;
    }

    /// <summary>
    /// Finish quest 10 at a target, if the quest is offered here: the item it names is handed over and the
    /// quest is resolved.
    /// </summary>
    public static void FinishQuest10(GameState state, int target) {
        if (!state.Events.QuestAt(10, state.CurrentLocation)) {
            return;
        }

        int fellOn = state.Events.Find(QuestType, -1, target, -1, 10, -1);
        var e = state.Events[fellOn];
        if (e is not null) {
            Inventory.Add(state, -1, e.Data3);
        }

        // Resolve pays out and turns the quest into a fact only when the target matches.
        Resolve(state, 10, target);
    }
}
