using Jalleren.Core.Battles.Tactics;
using Jalleren.Core.Characters;
using Jalleren.Core.Randomness;

namespace Jalleren.Core.Battles;

/// <summary>
/// The state of a battle: its combatants, the tables and random source it rolls with, and the
/// battle-wide settings.
/// </summary>
public sealed class Battle
{
    /// <summary>
    /// These are the nonzero values DragonFight takes. The attack code only checks DragonFight for
    /// nonzero and counts combatant 5's attacks as dragon blows.
    /// </summary>
    public const byte HydraFight = 73;
    public const byte CaveDragonFight = 90;
    /// <summary>
    /// AnimationCode swaps in DragonWeaponCode only for this weapon index.
    /// </summary>
    public const int DragonWeapon = 40;

    public Battle(CombatTables tables, IRandomSource random)
    {
        Tables = tables;
        Random = random;
        // Thirteen slots, indices 0 to 12. The attack code treats 0 to 4 as one side and 5 upward
        // as the other.
        Combatants = Enumerable.Range(0, 13).Select(i => new Combatant(i)).ToArray();
    }

    public CombatTables Tables { get; }
    public IRandomSource Random { get; }

    /// The reach table: which combatant can reach which. Starts all-zero.
    public ReachTable Reaches { get; } = new();

    /// The effect clouds the attack rolls read; a battle without any passes
    /// NoEffectClouds.Instance.
    public IEffectClouds Clouds { get; set; } = NoEffectClouds.Instance;

    /// Which of the behaviour modes the battle follows.
    public OriginalBehaviour Behaviour { get; set; } = OriginalBehaviour.Faithful;

    /// How many blows the dragon has struck; starts at 1 and counts up with each of its attacks.
    public byte DragonBlowCount { get; set; } = 1;

    /// The dragon's breath counter; starts at 3.
    public sbyte DragonBreathInterval { get; set; } = 3;

    public BattleResult Result { get; set; } = BattleResult.Running;

    /// <summary>
    /// An index outside 0 to 12 throws.
    /// </summary>
    public Combatant this[int index] => Combatants[index];
    public Combatant[] Combatants { get; }

    /// Whether the battle is real combat; otherwise nobody is left dead or unconscious.
    public bool RealCombat { get; set; }

    /// 0 for an ordinary battle, HydraFight or CaveDragonFight for a dragon fight.
    public byte DragonFight { get; set; }

    /// An animation code that, when set, replaces the table's code for the dragon's weapon.
    public string? DragonWeaponCode { get; set; }

    /// <summary>The weapon's animation code from the tables, except the dragon's weapon,
    /// whose code a battle may override with DragonWeaponCode.</summary>
    public string AnimationCode(int weapon) =>
        weapon == DragonWeapon && DragonWeaponCode is { } code
            ? code
            : Tables.AnimationCode(weapon);

    /// Which post-battle card the fight points at.
    public int ResultCard { get; set; }

    public ushort Clock { get; set; }

    public ushort EndTime { get; set; }

    public ushort TimedExitTime { get; set; }

    public int FloorShown { get; set; }

    public int PartyFloor { get; set; }

    public int EnemyFloor { get; set; }

    /// <summary>
    /// The leader's index. When the battle has a LeaderOf party, the accessor is a passthrough
    /// to LeaderOf.LeaderIndex; a battle without one keeps the standalone field.
    /// </summary>
    public int Leader
    {
        get => LeaderOf?.LeaderIndex ?? _leader;
        set
        {
            // LeaderOf is init-only, so in an object initializer a Leader set before LeaderOf goes
            // into _leader, and the getter then ignores it.
            if (LeaderOf is { } party)
                party.LeaderIndex = value;
            else
                _leader = value;
        }
    }
    private int _leader;

    /// <summary>
    /// The party the battle fights with, when one does. Null keeps Leader standalone.
    /// </summary>
    public Party? LeaderOf { get; init; }

    public int ActiveMember { get; set; }

    public bool Persistent { get; set; }

    public bool LeaveAfterVictory { get; set; }

    public LevelExitCards ExitCards { get; set; }

    public int Difficulty
    {
        get => DifficultyOf?.Difficulty is { } game ? (int)game : _difficulty;
        set
        {
            // The same initializer order applies here. The cast to Difficulty does not check that
            // the value names a member.
            if (DifficultyOf is { } state)
                state.Difficulty = (Difficulty)value;
            else
                _difficulty = value;
        }
    }
    /// <summary>
    /// Read only while DifficultyOf is null.
    /// </summary>
    private int _difficulty = 1;
    /// <summary>
    /// The game state whose difficulty the battle uses. When set, Difficulty is a passthrough to
    /// state.Difficulty; otherwise Difficulty keeps a standalone value that starts at 1.
    /// </summary>
    public GameState? DifficultyOf { get; init; }

    public int Alarm { get; set; }

    /// <summary>
    /// Shifts Below(n) up by one, so each call draws once, just as Below does.
    /// </summary>
    public int RollOneTo(int n) => Random.Below(n) + 1;
    public int RollScaled(int n) => Random.Scaled(n);
}
