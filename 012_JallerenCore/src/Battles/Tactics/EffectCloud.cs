namespace Jalleren.Core.Battles.Tactics;

/// <summary>A gas cloud on the field: its centre, size nibbles (grown, full), end time, kind and level.</summary>
public struct EffectCloud
{
    public int X;
    public int Y;
    public byte Size;
    public ushort Until;
    public byte Kind;
    public sbyte Level;
}

/// <summary>A lasting effect area: its centre, size nibbles, strength, end time and level.</summary>
public struct EffectArea
{
    public int X;
    public int Y;
    public byte Size;
    public int Strength;
    public ushort Until;
    public sbyte Level;
}

/// <summary>A short-lived marker where an effect landed: its place, animation frame, kind and level.</summary>
public struct EffectMarker
{
    public int X;
    public int Y;
    public byte Frame;
    public byte Kind;
    public sbyte Level;
}
