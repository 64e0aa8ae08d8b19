using Jalleren.Core.Characters;
using Jalleren.Core.Events;
using Jalleren.Core.World;

namespace Jalleren.Core.Rules;

/// <summary>Pack equipping, stack giving, stack ordering.
/// 10096:0B23/0E03/1762.</summary>
public static class PackRules
{
    /// <summary>Equip the stack at index. Items with any of flag bits
    /// 0..3 go to Weapon, with bit 4, 5 or 27 to MissileWeapon; type
    /// 67..75: vital armour, 76..94: limb armour, 95..97: shield.
    /// Reweighs the equipment afterwards.</summary>
    public static void Equip(GameState s, int member, int index)
    {
        var m = s.Party.Slot(member);
        var stack = m.Pack[index];
        // The low 12 bits of the code pick the item definition.
        var flags = s.Item(stack.Code & 4095).Flags;
        var equipped = new EquippedItem(stack.Type, stack.Quality);
        // The flag tests come before the type ranges, so a type in 67..97 with weapon flags goes
        // to Weapon. An item matching nothing equips nothing, but weight is still recomputed.
        if ((flags & 0xFu) != 0)
            m.Weapon = equipped;
        else if ((flags & ((1u << 27) | (1u << 5) | (1u << 4))) != 0)
            m.MissileWeapon = equipped;
        else if (stack.Type is >= 67 and < 76)
            m.VitalArmor = equipped;
        else if (stack.Type is >= 76 and < 95)
            m.LimbArmor = equipped;
        else if (stack.Type is >= 95 and <= 97)
            m.Shield = equipped;
        Inventory.EquipmentWeight(s, member);
    }

    /// <summary>EquipFoodMove: give one of the stack to another member
    /// (same code, no quality change, one fewer; no-op into a full pack).
    /// (10096:0B23.)</summary>
    public static void GiveOne(GameState s, int from, int to, int index)
    {
        // The full-pack check counts stacks, so a target with 64 stacks refuses even an item it
        // could already hold.
        if (to == from || s.Party.Slot(to).Pack.Stacks >= 64)
            return;
        // The stack is copied before TakeAt changes the source pack.
        var stack = s.Party.Slot(from).Pack[index];
        Inventory.AddStack(s, to, stack with { Count = 1 });
        Inventory.TakeAt(s, from, index);
    }

    /// <summary>Hand the whole stack over (EquipStackMove,
    /// 10096:0E03).</summary>
    public static void GiveStack(GameState s, int from, int to, int index)
    {
        if (to == from || s.Party.Slot(to).Pack.Stacks >= 64)
            return;
        var stack = s.Party.Slot(from).Pack[index];
        Inventory.AddStack(s, to, stack);
        Inventory.RemoveStackAt(s, from, index);
    }

    /// <summary>Insertion-move a pack stack from one slot to another
    /// (10096:1762).</summary>
    public static void Move(GameState s, int member, int from, int to)
    {
        var pack = s.Party.Slot(member).Pack;
        // Out-of-range indices do nothing. Negative indices are not checked here.
        if (to == from || from >= pack.Stacks || to >= pack.Stacks)
            return;
        var stack = pack[from];
        // Shifts the stacks in between by one toward the vacated index. Moving 4 to 1 moves stacks
        // 1..3 up to 2..4, then puts the moved stack at 1.
        while (to != from)
        {
            if (to < from)
            {
                pack[from] = pack[from - 1];
                from--;
            }
            else
            {
                pack[from] = pack[from + 1];
                from++;
            }
        }
        pack[to] = stack;
    }
}
