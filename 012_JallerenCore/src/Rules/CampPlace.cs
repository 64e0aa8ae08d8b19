namespace Jalleren.Core.Rules;

/// <summary>Where the party stays, numbered as the cards' camp modes (0 the inn, 1 the wild).</summary>
public enum CampPlace
{
    Inn, Wilderness, OtherLodging, SleepingRough,
}
