using Jalleren.Core.Characters;
using Jalleren.Core.World;

namespace Jalleren.Core.Rules;

/// <summary>The once-a-month update: ageing, a far place changing, and new quests.</summary>
public static class MonthlyUpdate
{
    public static void Run(GameState s, int month)
    {
        // Skill changes during the update are always reported.
        s.ReportSkillChanges = true;
        // Each member grows a year older once a year, in a month set by the party seed.
        Party p = s.Party;
        // The ushort cast wraps negative sums. With seed 5 in month 3, only member 8 ages; members
        // past index 11 never do.
        for (int i = 0; i < p.Members.Count; i++)
            if (p.Members[i].IsPresent && (ushort)(p.Seed + month) % 12 == i)
                p.Members[i].Age++;

        // Every third month, a far place of icon 26 becomes icon 2 with fixed encounter cards.
        if (month % 3 == 0)
        {
            // Measured from the current place's position, or from the map position when outside
            // any place.
            MapPosition spot = s.Here?.Position ?? s.MapPosition;
            int ogre = LocationRules.FarOfType(s, spot.X, spot.Y, 26);
            // The place the party is at is never converted.
            if (ogre != s.CurrentLocation && ogre != -1)
            {
                Location card = s.Locations[ogre];
                card.Icon = 2;
                // Its flags are cleared along with the new cards.
                card.Flags = 0;
                card.ArrivalCard = 147;
                card.EncounterCard = 146;
                card.NoticeRange = 4;
            }
        }

        // Start the dragon, mine and sabbat quests when none is under way; the first two by chance.
        if (!s.Events.QuestExists(4) && s.Random.Below(4) == 0) Quests.StartDragon(s);
        if (!s.Events.QuestExists(12) && s.Random.Below(3) == 0) Quests.StartMine(s);
        // The sabbat quest needs no roll and always starts when none exists.
        if (!s.Events.QuestExists(1)) Quests.StartSabbat(s);
    }
}
