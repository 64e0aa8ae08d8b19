namespace Jalleren.Core.Battles;

/// <summary>
/// The Combat overlay's weapon and armour tables, 883 bytes read verbatim, one byte per
/// type in each table.
/// </summary>
public sealed class CombatTables
{
    /// <summary>
    /// The table constants below are overlay offsets. At subtracts this base, so Speed's type 3
    /// reads _bytes[0xBE + 3], which is byte 193.
    /// </summary>
    public const int FirstOffset = 0x75AB;
    /// <summary>
    /// Only a minimum length is checked. Extra bytes are ignored.
    /// </summary>
    public const int Length = 883;

    public const int BareHands = 9;

    /// <param name="bytes">The 883 data bytes.</param>
    /// <param name="lowDamage">The low damage test's additions per strength tier, then its
    /// divisors from index 8.</param>
    /// <param name="skillGain">The skill-gain table: index 0-3 the addition, 4-6 the
    /// die.
    /// </param>
    /// <param name="neighbourhoodPatterns">16 neighbourhood-shape bit masks (32 bytes).
    /// </param>
    public CombatTables(byte[] bytes, byte[] lowDamage,
                           byte[]? skillGain = null, byte[]? neighbourhoodPatterns = null)
    {
        // With no table given, every addition is 0 and the dice are 3, 4 and 5 for difficulties
        // 0-2.
        _skillGain = skillGain ?? [0, 0, 0, 0, 3, 4, 5];
        // Sixteen little-endian words, so bytes 0x01, 0x02 give 0x0201. A null table or one
        // shorter than 32 bytes gives all zeros.
        NeighbourhoodPatterns = [.. Enumerable.Range(0, 16).Select(i =>
            neighbourhoodPatterns is { Length: >= 32 }
                ? neighbourhoodPatterns[2 * i] | neighbourhoodPatterns[2 * i + 1] << 8
                : 0)];
        // This check runs after the pattern and skill-gain tables are built. Only the two required
        // arrays are length-checked.
        if (bytes.Length < Length || lowDamage.Length < 16)
            throw new ArgumentException($"The combat tables are {Length} + 16 bytes.", nameof(bytes));
        _bytes = bytes;
        _lowDamage = lowDamage;
    }

    /// <summary>The neighbourhood pattern table: the occupied-grid shapes the movement
    /// and hold engines reduce a choice to.
    /// </summary>
    public IReadOnlyList<int> NeighbourhoodPatterns { get; }

    /// <summary>The low damage test's addition and divisor by strength tier.
    /// </summary>
    public int LowDamageAddition(int level) => _lowDamage[level];
    /// <summary>
    /// Divisors start at index 8, so levels 0-7 map to bytes 8-15 of the 16 required.
    /// </summary>
    public int LowDamageDivisor(int level) => _lowDamage[8 + level];

    /// <summary>The skill-gain table's die and addition by difficulty.
    /// </summary>
    public int SkillGainDie(int difficulty) => (sbyte)_skillGain[4 + difficulty];
    /// <summary>
    /// Both values are read as signed bytes.
    /// </summary>
    public int SkillGainAddition(int difficulty) => (sbyte)_skillGain[difficulty];

    /// <summary>The weapon's skill category.
    /// </summary>
    public int SkillCategory(int type) => (sbyte)At(Category, type);

    /// <summary>The weapon's two-character animation code.
    /// </summary>
    public string AnimationCode(int type) => new([(char)At(AnimationCodes, 2 * type),
                                                                     (char)At(AnimationCodes, 2 * type + 1)]);

    /// <summary>The weapon's speed byte.
    /// </summary>
    public byte WeaponSpeed(int type) => At(Speed, type);

    /// <summary>The weapon class.
    /// </summary>
    public byte WeaponClass(int type) => At(ClassTable, type);

    /// <summary>The weapon damage (signed).
    /// </summary>
    public sbyte WeaponDamage(int type) => (sbyte)At(Damage, type);

    /// <summary>The weapon's minimum skill.
    /// </summary>
    public sbyte MinimumSkill(int type) => (sbyte)At(MinimumSkillTable, type);

    /// <summary>The minimum strength.
    /// </summary>
    public sbyte MinimumStrength(int type) => (sbyte)At(MinimumStrengthTable, type);

    /// <summary>The full-strength level at which the minimum-strength penalty stops
    /// applying.
    /// </summary>
    public sbyte FullStrength(int type) => (sbyte)At(FullStrengthTable, type);

    /// <summary>The weapon range.
    /// </summary>
    public sbyte WeaponRange(int type) => (sbyte)At(Range, type);

    /// <summary>The missile weapon's ammunition type.
    /// </summary>
    public sbyte AmmunitionType(int type) => (sbyte)At(AmmunitionTable, type);

    /// <summary>The armour type's armour value (signed).
    /// </summary>
    public sbyte ArmourValue(int type) => (sbyte)At(ArmourTable, type);

    private readonly byte[] _bytes;
    private readonly byte[] _lowDamage;

    private readonly byte[] _skillGain;

    /// <summary>
    /// The type is not range-checked. An index past the end of _bytes throws.
    /// </summary>
    private byte At(int table, int index) => _bytes[table - FirstOffset + index];

    private const int AnimationCodes = 0x75EB;
    private const int Speed = 0x7669;
    private const int Category = 0x75AC;
    private const int ClassTable = 0x76A8;
    private const int Damage = 0x76E7;
    private const int MinimumSkillTable = 0x7726;
    private const int MinimumStrengthTable = 0x7765;
    private const int FullStrengthTable = 0x77A4;
    private const int Range = 0x77E3;
    private const int ArmourTable = 0x781E;
    private const int AmmunitionTable = 0x7822;
}
