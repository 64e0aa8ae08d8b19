using System;
using Jalleren.Core.World;

namespace Jalleren.Core.Rules;

/// <summary>Party fame titles and standing words (10096:1E45/1E19).</summary>
public static class PartyStanding
{
    /// <summary>11 fame titles (ref 10096:1E45); band = clamp(fame/50,
    /// 0, 10).</summary>
    public static readonly string[] FameTitles =
    {
        "Unknown", "Barely Known", "Slight Reputation", "Modest Reputation", "Good Reputation",
        "Slight Heroes", "Modest Heroes", "Great Heroes", "Famous Heroes", "Storied Heroes",
        "Legendary Heroes",
    };
    /// <summary>The six standing words (ref 10096:1E19), indexed by the
    /// location's standing query.</summary>
    public static readonly string[] StandingWords =
    {
        "a local hero", "respected", "unknown", "suspected", "wanted", "hunted",
    };

    /// <summary>
    /// Example: fame 275 gives band 5, "Slight Heroes". Fame of 500 or more stays "Legendary
    /// Heroes", and negative fame stays "Unknown".
    /// </summary>
    public static string FameTitle(int fame) => FameTitles[Math.Clamp(fame / 50, 0, 10)];

    /// <summary>
    /// The location query must return 0..5; any other value throws when indexing.
    /// </summary>
    public static string StandingWord(GameState s, int location) =>
        StandingWords[LocationRules.Query(s, location, 1)];

    /// <summary>
    /// Indices run clockwise from North, matching the values Direction returns.
    /// </summary>
    public static readonly string[] Directions = { "North", "Northeast", "East", "Southeast", "South", "Southwest", "West", "Northwest" };

    /// <summary>
    /// From 0, sizes 0..4 are small, 5..6 moderate and 7 or more large.
    /// </summary>
    public static string SizeWord(int size) => size switch
    {
        < 0 => "Large-Sized",
        < 5 => "Small-Sized",
        < 7 => "Moderate-Sized",
        _ => "Large-Sized",
    };

    /// <summary>The compass index into Directions for two positions
    /// (10096:0C31): if half the x difference is at least a third of the
    /// y difference, east or west; if half of that third is at least the
    /// x difference, north or south; otherwise a diagonal.</summary>
    public static int Direction(int x1, int y1, int x2, int y2)
    {
        // The names are swapped: northSouth holds the x difference and eastWest a third of the y
        // difference, truncated.
        var northSouth = Math.Abs(x2 - x1);
        var eastWest = Math.Abs(y2 - y1) / 3;
        var north = y2 <= y1;
        // Example: (0,0) to (10,9) gives 10/2 = 5 against 9/3 = 3, which is East. Identical points
        // give 0 >= 0 and return West.
        if (northSouth / 2 >= eastWest) return x2 > x1 ? 2 : 6;
        // Example: (0,0) to (2,30) gives 5 >= 2, which is South. An equal y counts as north.
        if (eastWest / 2 >= northSouth) return north ? 0 : 4;
        // Example: (0,0) to (4,-15) fails both tests and gives Northeast.
        return x2 > x1 ? (north ? 1 : 3) : (north ? 7 : 5);
    }

    /// <summary>Nearest Town: among the leading locations with icon 0
    /// (at most 414), the closest one within distance 10 of a map
    /// position; -1 if none (10096:0CFC).</summary>
    public static int NearestTown(GameState s, int x, int y)
    {
        var town = -1;
        int best = 9999;
        for (var i = 0; i < s.Locations.Count && i < 414; i++)
        {
            var loc = s.Locations[i];
            // The scan stops at the first location whose icon is not 0, so only the leading run is
            // searched.
            if (loc.Icon != 0)
                break;
            var d = LocationRules.Distance(x, y, loc.X, loc.Y);
            // The distance must be under 10. Strict comparison keeps the earlier location on ties.
            if (d < 10 && best > d)
            {
                best = d;
                town = i;
            }
        }
        return town;
    }
}
