using Jalleren.Core.Battles.Tactics;
using Jalleren.Core.Items;

namespace Jalleren.Core.Battles.Generation;

/// <summary>
/// Cross-battle state the mission carries between battles: the door and
/// floor bytes the engine mutates in place, the loot, and the per-member
/// party places and floors.
/// </summary>
/// <remarks>
/// <see cref="PartyFloors"/> starts filled with <c>-1</c>.
/// </remarks>
public sealed class BattlefieldStore
{
    public bool Prepared { get; set; }

    public uint[] DoorsOpened { get; } = new uint[16];

    public byte[][]? FloorFiles { get; set; }

    public byte[][]? ActivationFiles { get; set; }

    public int FloorShown { get; set; } = -1;

    public LootStore Loot { get; } = new();

    /// <summary>
    /// Indexed by party member, five slots like PartyFloors; null means no place has been recorded
    /// for that member.
    /// </summary>
    public (MapPoint Place, int B, int C)?[] PartyPlaces { get; } = new (MapPoint, int, int)?[5];

    /// <summary>
    /// -1 marks a member whose floor has not been set.
    /// </summary>
    public int[] PartyFloors { get; } = [-1, -1, -1, -1, -1];
}
