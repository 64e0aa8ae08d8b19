using Jalleren.Core.Battles;

namespace Jalleren.Content.Formats.Exe;

/// <summary>
/// Extracts the combat tables from DARKLAND.EXE: one at a far address in the weapon
/// segment and three in the data segment.
/// </summary>
public static class CombatTablesReader
{
    public const int WeaponSegment = 0x20A5;

    public static CombatTables Read(JallerenExecutable exe)
    {
        // These offsets and lengths fit only the supported executable; a table outside the
        // preloaded section throws.
        return new CombatTables(
            exe.Far(WeaponSegment, offset: 30123, 883).ToArray(),
            exe.DataSegment(7048, 16).ToArray(),
            exe.DataSegment(8910, 7).ToArray(),
            exe.DataSegment(5072, 32).ToArray());
    }
}
