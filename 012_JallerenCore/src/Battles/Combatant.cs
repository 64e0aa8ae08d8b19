/*
 * Holds one combatant's battle state, which the setup methods fill in: their equipment types and
 * qualities, attributes, skills, pack, path and animation fields, a group of ushort fields named
 * ...At and ...Until, and a three-slot order queue. Endurance and Strength are read-write views on
 * Attributes slots 0 and 1, so writing them changes the array that the setup methods copy back to
 * the character. Orders is first-in first-out: QueueOrder fills the first free slot, and
 * TakeNextOrder moves slot 0 into Action and shifts the rest forward.
 */
using Jalleren.Core.Characters;

namespace Jalleren.Core.Battles;

/// <summary>
/// One combatant: a person in the party or an enemy. Indices 0-4 are the party, 5-12 the
/// enemies.
/// </summary>
public sealed class Combatant
{
    /// <summary>
    /// IsPartyMember and CombatantSetup.ReadyHandWeapons both split the party from the enemies at
    /// this index.
    /// </summary>
    public const int PartySlots = 5;
    /// <summary>
    /// Sizes SeenPositions, one entry per combatant index, and bounds the loop in ReadyHandWeapons.
    /// </summary>
    public const int Count = 13;
    public const int EnemyItemSlots = 16;
    /// <summary>
    /// Path is allocated once at this length and never resized.
    /// </summary>
    public const int PathLength = 250;

    /// <summary>The readied missile weapon's type; -1 none.</summary>
    public sbyte ReadiedWeapon { get; set; } = -1;

    public sbyte Target { get; set; } = -1;

    /// <summary>The vital and limb armour types.</summary>
    public sbyte[] ArmourType { get; } = [-1, -1];

    /// <summary>
    /// Parallel to ArmourType: index 0 is vital armour, index 1 is limb armour; both start at zero.
    /// </summary>
    public sbyte[] ArmourValue { get; } = new sbyte[2];

    /// <summary>The vital and limb armour qualities.</summary>
    public sbyte[] ArmourQuality { get; } = [25, 25];

    /// <summary>
    /// Starts at -1; FromMember and FromEnemy copy the hand weapon type here, and ReadyHandWeapons
    /// readies it.
    /// </summary>
    public sbyte DefaultWeapon { get; set; } = -1;

    /// <summary>
    /// These qualities start at 25, the same as ArmourQuality, until a setup method overwrites
    /// them.
    /// </summary>
    public sbyte WeaponQuality { get; set; } = 25;

    public sbyte MissileQuality { get; set; } = 25;

    public sbyte ShieldQuality { get; set; } = 25;

    public sbyte ShieldType { get; set; } = -1;

    /// <summary>Their attributes: endurance, strength, agility and the rest.</summary>
    public sbyte[] Attributes { get; } = new sbyte[7];

    /// <summary>
    /// Parallel to Attributes; MaximumEndurance and MaximumStrength read slots 0 and 1. FromEnemy
    /// sets each maximum equal to the starting attribute.
    /// </summary>
    public sbyte[] Maximums { get; } = new sbyte[7];

    /// <summary>
    /// The 19 skills are copied element by element in setup, so the source must supply at least 19.
    /// </summary>
    public sbyte[] Skills { get; } = new sbyte[19];

    /// <summary>Their pack.</summary>
    public Pack Items { get; } = new();

    /// <summary>Their attack rate.</summary>
    public byte AttackRate { get; set; } = 0xFF;

    /// <summary>The half-width of their body.</summary>
    public int HalfWidth { get; set; } = 5;

    /// <summary>The half-height of their body.</summary>
    public int HalfHeight { get; set; } = 2;

    /// <summary>
    /// Held reads its value from here rather than storing its own.
    /// </summary>
    public EffectModifiers Modifiers { get; } = new();

    public int[] Flash { get; } = new int[3];

    public Pose Pose { get; set; } = Pose.Walking;

    public int StepDelay { get; set; } = 8;

    public int FrameDelay { get; set; } = 8;

    public int QueuedStep { get; set; } = -1;

    public byte[] Path { get; } = new byte[PathLength];

    public int[] Sequence { get; } = new int[10];

    public int SequenceLength { get; set; } = 1;

    public CombatAction[] Orders { get; } = new CombatAction[3];

    /// <summary>
    /// One slot per combatant index, with every slot starting at (-1, -1).
    /// </summary>
    public MapPoint[] SeenPositions { get; } =
        Enumerable.Repeat(new MapPoint(-1, -1), Count).ToArray();

    public int WatchedFacingCount { get; set; } = 7;

    public int[] WatchedFacings { get; } = new int[6];

    public int Appearance { get; set; } = -1;

    public sbyte[] Palettes { get; } = [-1, -1, -1];

    public int[] SpellCharges { get; } = new int[10];

    public int[] SpellPowers { get; } = new int[10];

    /// <summary>
    /// StairsExit, Door, Chest, ExitZone, LootPile and DissolveSlot all start at -1, and neither
    /// FromMember nor FromEnemy resets them.
    /// </summary>
    public int StairsExit { get; set; } = -1;

    public int Door { get; set; } = -1;

    public int Chest { get; set; } = -1;

    public int ExitZone { get; set; } = -1;

    public int LootPile { get; set; } = -1;

    public int DissolveSlot { get; set; } = -1;

    /// <summary>
    /// Only Index is set here; every other member keeps its initializer until a setup method
    /// overwrites it.
    /// </summary>
    public Combatant(int index)
    {
        Index = index;
    }

    public int Index { get; }

    public bool IsPartyMember => Index < PartySlots;

    /// <summary>
    /// Null for enemies: FromEnemy clears it, and BackToMember writes nothing when it is null.
    /// </summary>
    public Character? Member { get; set; }

    /// <summary>
    /// Item1 is the roster location, and Item2 is a signed 16-bit value from the original record;
    /// BackToMember returns only Item1.
    /// </summary>
    public (int, int) ScreenPlace { get; set; }

    public MapPoint Position { get; set; }

    public MapPoint Destination { get; set; }

    public CombatAction Action { get; set; }

    public CharacterStatus Status { get; set; }

    public int AnimationSlot { get; set; }

    public int Facing { get; set; }

    public int SpriteFacing { get; set; }

    public sbyte AimDelay { get; set; }

    public byte FightingValue { get; set; }

    public byte AimingValue { get; set; }

    public sbyte ReadiedMinimumSkill { get; set; }

    public sbyte PiercingResistance { get; set; }

    public sbyte WeaponRange { get; set; }

    public sbyte StrikeQuality { get; set; }

    public byte WeaponBonus { get; set; }

    public sbyte Load { get; set; }

    public byte WeaponSpeed { get; set; }

    public byte WeaponClass { get; set; }

    public sbyte WeaponDamage { get; set; }

    public byte Protection { get; set; }

    public sbyte MinimumStrength { get; set; }

    public byte FullStrength { get; set; }

    public sbyte ReadiedSkill { get; set; }

    /// <summary>
    /// Setting Endurance writes Attributes[0], so the change is carried back by BackToMember's
    /// attribute loop.
    /// </summary>
    public sbyte Endurance
    {
        get => Attributes[0];
        set => Attributes[0] = value;
    }

    public sbyte Strength
    {
        get => Attributes[1];
        set => Attributes[1] = value;
    }

    public sbyte Agility => Attributes[2];

    public sbyte MaximumEndurance => Maximums[0];

    public sbyte MaximumStrength => Maximums[1];

    /// <summary>
    /// FromEnemy zeroes the queued values and DamageShown; FromMember leaves them as they are.
    /// </summary>
    public sbyte QueuedEndurance { get; set; }

    public sbyte QueuedStrength { get; set; }

    public sbyte DamageShown { get; set; }

    public int Floor { get; set; }

    public int EnemyClass { get; set; }

    public bool IsAble => Status == CharacterStatus.Able;

    public bool Moving { get; set; }

    public SkillUse SkillsUsed { get; set; }

    public short EffectImmunity { get; set; }

    public ushort FlashUntil { get; set; }

    public int Frame { get; set; }

    public ActionState State { get; set; }

    public Exchange Exchange { get; set; }

    public PlaceAction Place { get; set; }

    public int PathIndex { get; set; }

    public ushort NextStepAt { get; set; }

    public ushort NextFrameAt { get; set; }

    public ushort EngageAt { get; set; }

    public ushort RepathAt { get; set; }

    public ushort ReloadStartAt { get; set; }

    public ushort AimStartAt { get; set; }

    public ushort AimEndAt { get; set; }

    public ushort GiveUpUntil { get; set; }

    public bool GaveUp { get; set; }

    public ushort RecoverAt { get; set; }

    public int DamageNumber { get; set; }

    public ushort DamageNumberUntil { get; set; }

    public bool WasHit { get; set; }

    public bool LoopSetUp { get; set; }

    public bool RestartLoop { get; set; }

    public bool AimSetUp { get; set; }

    public int WaitSteps { get; set; }

    public int BlockedBy { get; set; }

    public int PushDirection { get; set; }

    public int Pusher { get; set; }

    public int PushSteps { get; set; }

    public int FollowSteps { get; set; }

    public int AttackFacing { get; set; }

    public TacticalFlags Flags { get; set; }

    public MapPoint Home { get; set; }

    public bool Held => Modifiers.Held;

    public bool EndsBattleWhenKilled { get; set; }

    public bool EngagedByAi { get; set; }

    public int PreferredSlot { get; set; }

    public int SpellsLeft { get; set; }

    public int Spell { get; set; }

    public int SpellPower { get; set; }

    public int DoorSide { get; set; }

    public bool DoorOpens { get; set; }

    public int StairsBack { get; set; }

    public sbyte PlacedBaseLoad { get; set; }

    public short SavedWord { get; set; }

    public bool Selected { get; set; }

    /// <summary>
    /// Resets all three slots to the enum's zero value.
    /// </summary>
    public void ClearOrders() => Array.Clear(Orders);

    /// <summary>
    /// Searches for the first slot equal to None. For example, [A, None, None] becomes [A, B,
    /// None]. When all three slots are taken, the order is silently dropped.
    /// </summary>
    public void QueueOrder(CombatAction order)
    {
        var free = Array.IndexOf(Orders, CombatAction.None);
        if (free >= 0)
            Orders[free] = order;
    }

    /// <summary>
    /// Pops the front even when it is None, so an empty queue sets Action to None. For example, [A,
    /// B, C] gives Action A and leaves [B, C, None], which keeps the free slots at the end for
    /// QueueOrder.
    /// </summary>
    public void TakeNextOrder()
    {
        Action = Orders[0];
        Orders[0] = Orders[1];
        Orders[1] = Orders[2];
        Orders[2] = CombatAction.None;
    }
}
