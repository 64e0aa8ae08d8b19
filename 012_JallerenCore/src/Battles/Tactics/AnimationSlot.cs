namespace Jalleren.Core.Battles.Tactics;

/// <summary>
/// One animation slot of the battle: the sprite file's sizes and flags, its
/// step tables, frame count and sequence row.
/// </summary>
public sealed class AnimationSlot
{
    /// <summary>
    /// The sprite file's header values: half-width, half-height, combat
    /// half-width, combat half-height, size class, can-be-pushed, can-miss,
    /// drops-loot and corpse kind.
    /// </summary>
    public int HalfWidth { get; private set; } = 5;
    public int HalfHeight { get; private set; } = 2;
    public int CombatHalfWidth { get; private set; } = 6;
    public int CombatHalfHeight { get; private set; } = 3;
    public int SizeClass { get; private set; }
    public bool CanBePushed { get; private set; }
    public bool CanMiss { get; private set; } = true;
    public bool DropsLoot { get; private set; }
    public int CorpseKind { get; private set; }

    /// <summary>
    /// The two step tables, replaced by <see cref="Load"/> only when the
    /// animation carries both.
    /// </summary>
    public sbyte[] StepX { get; private set; } = new sbyte[10];
    public sbyte[] StepY { get; private set; } = new sbyte[10];

    /// <summary>Filled by <see cref="Load"/> from the animation's frame count.</summary>
    public int FrameCount { get; private set; } = 1;

    /// <summary>
    /// Filled by <see cref="Load"/> from the animation's hit row, together
    /// with the attack length and the no-parry flag its flags byte carries.
    /// </summary>
    public byte[] Sequences { get; private set; } = new byte[30];

    /// <summary>The low seven bits of the hit row's flags: the length of the animation's attack.</summary>
    public int AttackLength { get; private set; }

    /// <summary>The top bit of the hit row's flags.</summary>
    public bool NoParrySequence { get; private set; }

    /// <summary>The hit row's aiming length.</summary>
    public byte AimLength { get; private set; }

    /// <summary>Set the four sizes directly.</summary>
    public void SetSizes(int halfWidth, int halfHeight,
        int combatHalfWidth, int combatHalfHeight)
    {
        HalfWidth = halfWidth;
        HalfHeight = halfHeight;
        CombatHalfWidth = combatHalfWidth;
        CombatHalfHeight = combatHalfHeight;
    }

    /// <summary>
    /// Fill the slot from a parsed sprite file: its name, header, step
    /// tables, frame count and hit row.
    /// </summary>
    public void Load(AnimationInfo info)
    {
        FileName = info.Name;
        HasBuffer = true;
        // Header must hold at least nine entries, read as bytes 0 to 8.
        HalfWidth = info.Header[0];
        HalfHeight = info.Header[1];
        // Combat sizes add the margins in bytes 2 and 3 to the plain halves; header 5, 2, 1, 1
        // gives 5 by 2 and 6 by 3, the same as the defaults.
        CombatHalfWidth = info.Header[0] + info.Header[2];
        CombatHalfHeight = info.Header[1] + info.Header[3];
        SizeClass = info.Header[4];
        // Pushed and loot need exactly 1, while any non-zero byte lets the animation miss.
        CanBePushed = info.Header[5] == 1;
        CanMiss = info.Header[6] != 0;
        DropsLoot = info.Header[7] == 1;
        CorpseKind = info.Header[8];
        var stepX = info.StepX;
        // The tables are replaced as a pair or not at all, so X and Y never come from different
        // files.
        if (stepX is not null && info.StepY is { } stepY)
        {
            StepX = stepX;
            StepY = stepY;
        }

        FrameCount = info.FrameCount;
        // Without a hit row, the sequences, attack length, no-parry flag and aim length keep
        // whatever the slot held before.
        if (info.Hits is { } hits)
        {
            Sequences = hits.Sequences();
            // Flags 0x85 gives attack length 5 with the no-parry bit set.
            AttackLength = hits.Flags & 0x7F;
            NoParrySequence = hits.Flags >> 7 == 1;
            AimLength = hits.Aim;
        }
    }
    /// <summary>Whether the slot holds an animation.</summary>
    public bool HasBuffer { get; set; }

    /// <summary>Forget the file name without touching the buffer.</summary>
    public void ForgetFile() => FileName = "";

    /// <summary>Free a slot's buffer, clearing the name and the pointer at once.</summary>
    public void Free()
    {
        FileName = "";
        HasBuffer = false;
    }

    /// <summary>The file name; the .GAM extension is implied.</summary>
    public string FileName { get; private set; } = "";
}
