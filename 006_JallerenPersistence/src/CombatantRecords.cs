/*
 * Maps a combatant to and from its 128-byte battle record at fixed offsets. Read and Write handle
 * the combat and stat fields. ReadAnimation and WriteAnimation handle the animation bytes at
 * offsets 14, 24, 27, 30 and 31, which Read and Write never touch. Neither writer clears the
 * record first, so bytes outside its offsets keep whatever the caller's span held. Words are
 * 16-bit little-endian and are sign-extended on read.
 */
using Jalleren.Core.Battles;
using Jalleren.Core.Characters;

namespace Jalleren.Persistence;

/// <summary>A combatant's 128-byte record in a battle.</summary>
public static class CombatantRecords
{
    public const int Size = 128;

    public static void Read(ReadOnlySpan<byte> r, Combatant c)
    {
        // The offsets not listed here, such as 14 to 15, 18 to 19, 37 to 71 and 126 to 127, are
        // neither read nor written by this pair.
        c.ScreenPlace = (Word(r, 0), Word(r, 2));
        c.Position = new MapPoint(Word(r, 4), Word(r, 6));
        c.Destination = new MapPoint(Word(r, 8), Word(r, 10));
        c.WeaponRange = (sbyte)r[12];
        c.StrikeQuality = (sbyte)r[13];
        c.Action = (CombatAction)Word(r, 16);
        c.Status = (CharacterStatus)r[20];
        c.AnimationSlot = (sbyte)r[22];
        c.Facing = (sbyte)r[25];
        c.SpriteFacing = (sbyte)r[26];
        c.AimDelay = (sbyte)r[29];
        c.FightingValue = r[32];
        c.AimingValue = r[33];
        c.ReadiedWeapon = (sbyte)r[34];
        c.ReadiedMinimumSkill = (sbyte)r[35];
        c.PiercingResistance = (sbyte)r[36];
        c.WeaponBonus = r[72];
        c.Load = (sbyte)r[73];
        c.Target = (sbyte)r[74];

        // Each array holds two entries, one per armour type, quality and value slot, and the
        // entries sit in adjacent byte pairs.
        for (int a = 0; a < 2; a++)
        {
            c.ArmourType[a] = (sbyte)r[75 + a];
            c.ArmourValue[a] = (sbyte)r[77 + a];
            c.ArmourQuality[a] = (sbyte)r[79 + a];
        }
        c.DefaultWeapon = (sbyte)r[81];
        c.WeaponSpeed = r[82];
        c.WeaponClass = r[83];
        c.WeaponDamage = (sbyte)r[84];
        c.Protection = r[85];
        c.MinimumStrength = (sbyte)r[86];
        c.FullStrength = r[87];
        c.WeaponQuality = (sbyte)r[88];
        c.ReadiedSkill = (sbyte)r[89];
        c.MissileQuality = (sbyte)r[90];
        c.ShieldQuality = (sbyte)r[91];
        c.ShieldType = (sbyte)r[92];
        // There are seven attributes and seven maximums, followed by 19 skills that end at offset
        // 125.
        for (int i = 0; i < 7; i++)
        {
            c.Attributes[i] = (sbyte)r[93 + i];
            c.Maximums[i] = (sbyte)r[100 + i];
        }
        for (int i = 0; i < 19; i++) c.Skills[i] = (sbyte)r[107 + i];
    }

    public static void Write(Combatant c, Span<byte> r)
    {
        // ScreenPlace is a tuple with no named parts, so it is written as Item1 then Item2.
        PutWord(r, 0, c.ScreenPlace.Item1);
        PutWord(r, 2, c.ScreenPlace.Item2);
        PutWord(r, 4, c.Position.X);
        PutWord(r, 6, c.Position.Y);
        PutWord(r, 8, c.Destination.X);
        PutWord(r, 10, c.Destination.Y);
        r[12] = (byte)c.WeaponRange;
        r[13] = (byte)c.StrikeQuality;
        PutWord(r, 16, (int)c.Action);
        r[20] = (byte)c.Status;
        r[22] = (byte)c.AnimationSlot;
        r[25] = (byte)c.Facing;
        r[26] = (byte)c.SpriteFacing;
        r[29] = (byte)c.AimDelay;
        r[32] = c.FightingValue;
        r[33] = c.AimingValue;
        r[34] = (byte)c.ReadiedWeapon;
        r[35] = (byte)c.ReadiedMinimumSkill;
        r[36] = (byte)c.PiercingResistance;
        r[72] = c.WeaponBonus;
        r[73] = (byte)c.Load;
        r[74] = (byte)c.Target;
        for (int a = 0; a < 2; a++)
        {
            r[75 + a] = (byte)c.ArmourType[a];
            r[77 + a] = (byte)c.ArmourValue[a];
            r[79 + a] = (byte)c.ArmourQuality[a];
        }
        r[81] = (byte)c.DefaultWeapon;
        r[82] = c.WeaponSpeed;
        r[83] = c.WeaponClass;
        r[84] = (byte)c.WeaponDamage;
        r[85] = c.Protection;
        r[86] = (byte)c.MinimumStrength;
        r[87] = c.FullStrength;
        r[88] = (byte)c.WeaponQuality;
        r[89] = (byte)c.ReadiedSkill;
        r[90] = (byte)c.MissileQuality;
        r[91] = (byte)c.ShieldQuality;
        r[92] = (byte)c.ShieldType;
        for (int i = 0; i < 7; i++)
        {
            r[93 + i] = (byte)c.Attributes[i];
            r[100 + i] = (byte)c.Maximums[i];
        }
        for (int i = 0; i < 19; i++) r[107 + i] = (byte)c.Skills[i];
    }

    /// <summary>Writes the animation state: the info pointer, the pose, the frame and the delays.</summary>
    public static void WriteAnimation(Combatant c, Span<byte> r)
    {
        // The word at offset 14 is derived from the pose and a slot on every write, and
        // ReadAnimation does not read it back.
        PutWord(r, 14, InfoPointer(c));
        r[24] = (byte)c.Pose;
        r[27] = (byte)c.Frame;
        r[30] = (byte)c.StepDelay;
        r[31] = (byte)c.FrameDelay;
    }

    public static void ReadAnimation(ReadOnlySpan<byte> r, Combatant c)
    {
        // The byte is reinterpreted as signed before the Pose cast, so 0xFF becomes -1. The two
        // delays are read unsigned.
        c.Pose = (Pose)(sbyte)r[24];
        c.Frame = (sbyte)r[27];
        c.StepDelay = r[30];
        c.FrameDelay = r[31];
    }

    /// <summary>
    /// The three step poses share one base, and the stride is applied to AnimationSlot. For
    /// example, Step with slot 2 gives 0xCEAE + 224. The fallback uses c.Index instead of the slot.
    /// </summary>
    private static int InfoPointer(Combatant c) => c.Pose switch
    {
        Core.Battles.Pose.StepBack or Core.Battles.Pose.Step or Core.Battles.Pose.StepRear
            => 0xCEAE + 112 * c.AnimationSlot,
        Core.Battles.Pose.MedUp => 0xD1E4 + 64 * c.AnimationSlot,
        Core.Battles.Pose.MeleeWeaponReady => 0xCAB4 + 144 * c.AnimationSlot,
        _ => 0xCAB4 + 144 * c.Index,
    };

    /// <summary>
    /// The value is sign-extended through short, so the bytes 0xFE, 0xFF read as -2.
    /// </summary>
    private static int Word(ReadOnlySpan<byte> r, int at) => (short)(r[at] | r[at + 1] << 8);
    private static void PutWord(Span<byte> r, int at, int value)
    {
        r[at] = (byte)value;
        // Only the low 16 bits of the value are stored.
        r[at + 1] = (byte)(value >> 8);
    }
}
