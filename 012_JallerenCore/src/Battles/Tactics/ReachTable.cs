using System;

namespace Jalleren.Core.Battles.Tactics;

/// <summary>
/// A combatant's reach and movement costs, kept in one shared block of memory.
/// </summary>
public sealed class ReachTable
{
    /// <summary>
    /// This fits in the signed 16-bit cost slots.
    /// </summary>
    public const int Unreachable = 32000;

    /// <summary>Where the 13x13 reach grid starts in the block, one byte a tile and 13 a row.</summary>
    private const int ReachOffset = 130;

    /// <summary>
    /// Costs use bytes 0 to 129 (indices 0 to 64) and the grid takes bytes 130 to 298. A cost index
    /// of 65 or more lands in the grid.
    /// </summary>
    private readonly byte[] _memory = new byte[315];

    /// <summary>Whether the combatant reaches a tile of the 13x13 grid.</summary>
    public bool this[int i, int j]
    {
        get => _memory[ReachOffset + (i * 13) + j] != 0;
        set => _memory[ReachOffset + (i * 13) + j] = value ? (byte)1 : (byte)0;
    }

    /// <summary>The signed 16-bit cost kept at <paramref name="index"/>.</summary>
    public int Cost(int index) => (short)(_memory[2 * index] | (_memory[(2 * index) + 1] << 8));

    public void SetCost(int index, int value)
    {
        // Low byte first: -1 is stored as FF FF and reads back as -1 through the short cast.
        _memory[2 * index] = (byte)value;
        _memory[(2 * index) + 1] = (byte)(value >> 8);
    }

    public void ClearReach()
    {
        Array.Clear(_memory, ReachOffset, 13 * 13);
    }
}
