using Jalleren.Core;
using Jalleren.Core.Events;
using Jalleren.Core.Rules;
using Jalleren.Core.Time;
using Jalleren.Core.World;

namespace Jalleren.Simulation.Overland;

/// <summary>
/// One step across the overland map (<c>overmech.pas</c>): the ground, the clock, the places near
/// the marker, and the encounter a step may walk into.
/// </summary>
/// <remarks>
/// The UI owns the bitmap and the key name; everything it must not own is here — where each terrain
/// is passable, how long a step takes, and the encounter roll.
/// </remarks>
public sealed class OverlandTravel
{
    private readonly GameState _state;
    private readonly WorldMap _map;
    private const int ForcedArrival = 93;
    private const int MayCrossWater = 75;
    private const int AmbushedInCamp = 95;
    private const int WeightEvent = 42;
    private const int NoticeMessageEvent = 43;
    private const int CueIcon = 15;
    private const int DragonQuest = 4;
    private const int NightHuntQuest = 7;
    private readonly Func<int, bool> _eventStarted;
    private int _minutes;
    private int _danger;

    // The terrain the party stands on is kept in the game state.
    private int PartyTerrain { get => _state.PartyTerrain; set => _state.PartyTerrain = value; }

    /// <summary>The probe's cell when one is set (anything from 50 up reads as 28); otherwise the map's own cell.</summary>
    private int TerrainUnderMarker(int column, int row, int x, int y)
    {
        if (CellUnderMarker is { } read)
        {
            var cell = read(x, y);
            return cell < 50 ? cell : 28;
        }
        return FreshTerrainUnderMarker(column, row);
    }

    /// <summary>
    /// The buffer offset comes from View, so until View is set this reads the offset for a one-cell
    /// view, the default (1, 1).
    /// </summary>
    private int FreshTerrainUnderMarker(int column, int row)
    {
        var (width, height) = View();
        var (offsetX, offsetY) = WorldMap.BufferOffset(width, height);
        return _map.TerrainAt(column + offsetX, row + offsetY);
    }
    public OverlandTravel(GameState state, WorldMap map, Func<int, bool>? eventStarted = null)
    {
        _state = state;
        _map = map;
        _eventStarted = eventStarted ?? state.Events.Started;
    }

    /// <summary>The hour clock turning.</summary>
    public Action? HourPassed { get; set; }

    /// <summary>Overmech's <c>Mess(n)</c>: a notice that only shows when you look at the map.</summary>
    public Action<int>? MapMessage { get; set; }

    /// <summary>The exclamation that goes with <see cref="NoticeCue"/>.</summary>
    public Action<int>? PlayCue { get; set; }

    /// <summary>The view buffer's width and height — what the terrain test reaches for.</summary>
    public Func<(int Width, int Height)> View { get; set; } = () => (1, 1);

    /// <summary>
    /// An optional probe for the cell under the marker: a value under 50 is used as the terrain,
    /// anything else reads as terrain 28.
    /// </summary>
    public Func<int, int, int>? CellUnderMarker { get; set; }

    /// <summary>Where the party's foot is right now.</summary>
    public int CurrentTerrain => PartyTerrain;

    /// <summary>Start a journey: read the ground and reset the clock.</summary>
    public void Begin()
    {
        _minutes = 0;
        _danger = 0;
        // Read the ground under the marker before anything else.
        PartyTerrain = FreshTerrainUnderMarker(_state.MapPosition.X, _state.MapPosition.Y);
    }

    /// <summary>
    /// One step: once the forced-arrival event has started the party arrives at the nearest city
    /// wherever it stands; a step into deep water is blocked unless the party may cross water or
    /// already stands in it; anything else walks, and may reach a place or meet an encounter.
    /// </summary>
    public StepResult Step(int x, int y)
    {
        var (column, row) = WorldMap.CellAt(x, y);

        // The forced-arrival event ends the journey at the nearest city.
        if (_eventStarted(ForcedArrival))
        {
            // This path neither reads the ground nor adds to the minute count. It passes one hour
            // and arrives from the stored map position, not from the cell just stepped on.
            HourPassed?.Invoke();
            return new StepResult(StepOutcome.Arrived, ArriveAt(LocationRules.NearestCity(_state, _state.MapPosition.X, _state.MapPosition.Y)));
        }
        var terrain = TerrainUnderMarker(column, row, x, y);
        // PartyTerrain still holds the previous step's ground here, which lets a party already in
        // deep water keep moving through it. This test must therefore come before the assignment
        // below.
        if (Terrain.IsDeepWater(terrain) && !_eventStarted(MayCrossWater) && !Terrain.IsDeepWater(PartyTerrain))
            return new StepResult(StepOutcome.Blocked, 0);

        // TerrainEncounter reads PartyTerrain, so this assignment also picks the encounter table
        // for the step.
        PartyTerrain = terrain;
        PassMinutes(Terrain.MinutesPerStep(terrain));

        // A place is only entered from a terrain that allows it; terrain 29 reaches further.
        if (Terrain.CanEnterPlace(terrain))
            if (PlaceAt(column, row, terrain == 29 ? 4 : 1) is { } place)
                return new StepResult(StepOutcome.Arrived, ArriveAt(place));

        // Overmech picks the nearest noticing place before it asks whether this step was an
        // encounter (overmech.pas `encounteroccur` calls `place_near` first).
        var near = NearestNoticedPlace(column, row);
        // Deep water ends the step after the notice search, so notices still show at sea. The
        // danger level neither grows nor is rolled against.
        if (Terrain.IsDeepWater(terrain)) return new StepResult(StepOutcome.Walked, 0);

        // Danger climbs by one when Below(500) gives 9 or less, and stops at 10. Only Begin resets
        // it.
        if (_danger < 10 && _state.Random.Below(500) <= 9) _danger++;
        var weight = EncounterWeight(terrain, near);

        // An encounter happens when the roll is at most (danger + 1) × weight. With danger 2 and
        // weight 3, that is a roll of 9 or less from Below(1000).
        if ((_danger + 1) * weight < _state.Random.Below(1000)) return new StepResult(StepOutcome.Walked, 0);

        // Position and location are written only on an encounter, and before RoadEncounter, which
        // reads CurrentLocation for the dragon quest. near may be -1 here.
        _state.MapPosition = new MapPosition(column, row);
        _state.CurrentLocation = near;
        // A nearby place whose encounter card is not 98 supplies that card when Below(100) gives
        // 60 or less.
        if (near >= 0 && _state.Locations[near].EncounterCard != 98 && _state.Random.Below(100) <= 60)
            return new StepResult(StepOutcome.Encounter, _state.Locations[near].EncounterCard);

        return new StepResult(StepOutcome.Encounter, RoadEncounter());
    }

    /// <summary>
    /// Overmech's <c>ambushed_in_camp</c>: once the ambush event has started, the camp is attacked
    /// by one of the two ambush encounters, picked at random; otherwise there is no ambush.
    /// </summary>
    public int? AmbushInCamp() => _eventStarted(AmbushedInCamp)
        ? RoadEncounter()
        : null;

    // The hour is passed out once per step at most — a step that lands more than one hour on the
    // clock does not run it twice over.
    private void PassMinutes(int minutes)
    {
        _minutes += minutes;
        if (_minutes >= 60)
        {
            HourPassed?.Invoke();
            // The rest carries over: 50 minutes plus a 30-minute step passes one hour and leaves
            // 20.
            _minutes -= 60;
        }
    }

    // `New_Location := x`
    private int ArriveAt(int place)
    {
        _state.CurrentLocation = place;
        // A negative place is still stored as the current location but yields card 0.
        return place >= 0 ? _state.Locations[place].ArrivalCard : 0;
    }

    private int? PlaceAt(int column, int row, int reach)
    {
        // A place whose arrival card is 98 has no door.
        for (var i = 0; i < _state.Locations.Count; i++)
        {
            var location = _state.Locations[i];
            // The square is lopsided: reach 1 covers columns column - 1 to column + 2. The first
            // match in list order wins, not the nearest.
            if (location.X >= column - reach && location.X <= column + reach + 1
                && location.Y >= row - reach && location.Y <= row + reach + 1
                && location.ArrivalCard != 98)
                return i;
        }
        return null;
    }

    /// <summary>
    /// Overmech's `place_near`: the nearest place whose own notice square reaches the marker.
    /// </summary>
    /// <remarks>
    /// A place's notice message is shown once and then removed from the event log, so it is never
    /// printed again.
    /// </remarks>
    private int NearestNoticedPlace(int column, int row)
    {
        var nearest = -1;
        // Places at distance 100 or more are never chosen.
        var nearestRange = 100;

        for (var i = 0; i < _state.Locations.Count; i++)
        {
            var location = _state.Locations[i];
            var notice = location.NoticeRange;
            // The notice box is about half as wide as it is tall: notice 3 spans columns column -
            // 1 to column + 2 and rows row - 3 to row + 4.
            if (location.X < column + 1 - (notice + 1) / 2 || location.X > column + (notice + 1) / 2
                || location.Y < row - notice || location.Y > row + notice + 1)
                continue;

            var deltaX = Math.Abs(location.X - column - 1);
            var deltaY = Math.Abs(location.Y - row - 1);
            // Distance is measured from (column + 1, row + 1) as the longer axis plus half the
            // shorter: dx 4 and dy 3 give 4 + 1 = 5. The strict test below keeps the earlier index
            // on a tie.
            var distance = deltaY <= deltaX ? deltaX + deltaY / 2 : deltaY + deltaX / 2;
            if (distance < nearestRange)
            {
                if (nearest != i)
                {
                    // Every place that becomes the running nearest shows and loses its message,
                    // even if a later place ends up nearer.
                    var message = _state.Events.ValueAt(NoticeMessageEvent, i);
                    if (message != 0)
                    {
                        _state.Events.Remove(NoticeMessageEvent, -1, i, -1, -1);
                        MapMessage?.Invoke(message);
                    }
                }
                nearestRange = distance;
                nearest = i;
            }
        }

        // The cue depends only on the place finally chosen.
        if (nearest != -1 && _state.Locations[nearest].Icon == CueIcon) PlayCue?.Invoke(NoticeCue);
        return nearest;
    }

    // The weight a step carries: the terrain's own, plus the nearby place's danger (or the weight
    // the event log holds for it).
    internal int EncounterWeight(int terrain, int near)
    {
        // Overmech's `basic_encounter_chance`
        var weight = terrain switch
        {
            4 or 5 or 16 or 17 or 20 or 21 => 3,
            6 or 7 or 14 or 15 or 18 or 19 or 22 or 23 => 2,
            _ => 1,
        };

        // Only places 0 to 414 add to the weight. Terrain 4 next to a place of danger 2, with no
        // weight event, gives 3 + 2 = 5.
        if (near >= 0 && near <= 414)
            weight += _state.Events.At(WeightEvent, near) ? _state.Events.ValueAt(WeightEvent, near) : _state.Locations[near].Danger;
        return weight;
    }

    // The encounter a step throws when no nearby place supplies one: the camp ambush, the dragon's
    // lair, the night hunt, the dead path at night, or the terrain's own table.
    internal int RoadEncounter()
    {
        if (_eventStarted(AmbushedInCamp))
        {
            // Each of the two ambush cards comes up on one of the two values of Below(2).
            return _state.Random.Below(2) == 0 ? 361 : 362;
        }

        var events = _state.Events;
        var current = _state.CurrentLocation;
        // A CurrentLocation of -1 skips the dragon lair test.
        if (current != -1 && events.QuestAt(DragonQuest, current))
        {
            return DragonLairEncounter();
        }

        // Below(3) is drawn on every night step before the quest check, so the random sequence
        // advances whether or not the quest exists.
        if (!_state.Date.IsDaylight
            && _state.Random.Below(3) == 0
            && events.QuestExists(NightHuntQuest))
        {
            return NightHuntEncounter();
        }

        if (!_state.Date.IsDaylight
            && PartyQueries.LoreLevel(_state) > 4
            && events.FactAnywhere(1, 2))
        {
            return 294;
        }

        return TerrainEncounter();
    }

    private int DragonLairEncounter()
    {
        var events = _state.Events;
        // An even value of fact 1 always gives 151, whatever the sort.
        if (events.FactValueAnywhere(DragonQuest, 1) % 2 == 0) return 151;

        return Quests.DragonSort(_state) switch
        {
            0 => events.FactValueAnywhere(DragonQuest, 5) == 0 ? 151 : 161,
            1 => 158,
            2 => 155,
            3 => 156,
            _ => 0,
        };
    }

    private int NightHuntEncounter()
    {
        var events = _state.Events;
        // The update runs before the read, so the switch sees the value it leaves.
        events.Update(-2, -1, 28, 5, 1, NightHuntQuest, EventUpdate.Add);
        // Values not listed fall to the last arm: 12 gives 169 unless fact 2 is present, and 4
        // gives 65.
        return events.FactValueAnywhere(NightHuntQuest, 5) switch
        {
            2 => 168,
            3 => events.FactAnywhere(NightHuntQuest, 1) ? 169 : 168,
            6 or 9 => events.FactAnywhere(NightHuntQuest, 2) ? 65 : 169,
            1 => 65,
            var state => state % 3 == 0 && !events.FactAnywhere(NightHuntQuest, 2) ? 169 : 65,
        };
    }

    private int TerrainEncounter()
    {
        var random = _state.Random;
        // Every month outside 3 to 9 counts as winter here. In those months Winter() gives 279;
        // otherwise it gives 0.
        var winter = !(_state.Date.Month >= 3 && _state.Date.Month <= 9);
        int Winter() => winter ? 279 : 0;
        // Each table splits one Below(n) roll into bands. For terrain 4, 0–1 gives 274, 2–4 the
        // winter card, 5–6 gives 278 and 7–8 gives 283. Terrain 22 and 23 use their own window,
        // months 4 to 8. Unlisted terrain gives 0.
        return PartyTerrain switch
        {
            4 => random.Below(9) switch { <= 1 => 274, <= 4 => Winter(), <= 6 => 278, _ => 283 },
            5 => random.Below(17) switch { <= 1 => 274, <= 4 => Winter(), <= 6 => 278, <= 8 => 160, <= 10 => 258, <= 12 => 259, 13 => 273, _ => 290 },
            6 or 7 => random.Below(17) switch { <= 1 => 274, <= 3 => 165, <= 5 => 263, <= 7 => 160, <= 9 => 258, <= 11 => 259, 12 => 273, 13 => 280, _ => 290 },
            8 or 9 => random.Below(26) switch { <= 1 => 160, <= 3 => 258, <= 5 => 259, <= 8 => 262, <= 10 => 263, <= 13 => 127, <= 17 => 260, <= 19 => 261, <= 22 => 264, <= 24 => Winter(), _ => 36 },
            10 or 11 => random.Below(17) switch { <= 1 => 160, <= 3 => 165, <= 5 => 258, <= 7 => 259, <= 10 => 262, <= 12 => 263, 13 => 274, <= 15 => Winter(), _ => 36 },
            12 or 13 or 14 or 15 => random.Below(16) switch { <= 1 => 160, <= 3 => 165, <= 5 => 258, <= 7 => 259, 8 => 275, 9 => 274, 10 => 290, <= 12 => Winter(), 13 => 280, _ => 36 },
            16 or 17 => random.Below(16) switch { <= 1 => 160, <= 3 => 165, 4 => 273, 5 => 275, <= 7 => 274, <= 9 => 290, <= 12 => Winter(), 13 => 280, _ => 36 },
            18 or 19 or 20 or 21 => random.Below(15) switch { <= 1 => 160, <= 3 => 258, <= 5 => 259, <= 6 => 273, <= 8 => 274, <= 11 => Winter(), 12 => 280, _ => 36 },
            22 or 23 => random.Below(9) switch { <= 2 => 240, 3 => 273, _ => _state.Date.Month >= 4 && _state.Date.Month <= 8 ? 0 : 279 },
            24 => random.Below(29) switch
            {
                <= 1 => 160, <= 3 => 166, <= 5 => 167, <= 6 => 61, <= 7 => 195, <= 9 => 258, <= 11 => 259, <= 14 => 262,
                <= 16 => 263, <= 18 => 127, <= 22 => 260, <= 24 => 261,
                25 => 355, 26 => 264, _ => 36,
            },
            _ => 0,
        };
    }

    /// <summary>The cue played when the nearest noticed place shows the cue icon.</summary>
    public const int NoticeCue = 24;
}
