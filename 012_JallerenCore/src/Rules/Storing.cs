using Jalleren.Core.Characters;
using Jalleren.Core.Items;
using Jalleren.Core.World;

namespace Jalleren.Core.Rules;

/// <summary>
/// The inns' lockers.
/// </summary>
public static class Storing
{
    /// <summary>unit 581:0A8A.</summary>
    public const string NoRoomMessage =
        "The innkeeper has no room for more.";

    /// <summary>
    /// 25A2:0E98, the part that adds or raises a line.
    /// </summary>
    public static void AddOne(StoreTable store, int code, int quality)
    {
        // Lines are keyed by code and quality together, so one item at two qualities takes two
        // lines.
        int i = store.FindIndex(e => e.Code == code && e.Quality == (byte)quality);
        if (i >= 0)
        {
            // The count is held in a byte, so a line at 255 wraps to 0.
            store[i] = store[i] with { Count = (byte)(store[i].Count + 1) };
        }
        else
        {
            store.Add(new StoredItem(code, (byte)quality, 1));
        }
    }

    /// <summary>25A2:0CAE. The line is dropped when its count runs
    /// out.</summary>
    public static void TakeOne(StoreTable store, int index)
    {
        int count = store[index].Count - 1;
        store[index] = store[index] with { Count = (byte)count };
        if (count == 0)
        {
            store.RemoveAt(index);
        }
    }

    /// <summary>The checks at the surrender code sites (25A2:0BFD,
    /// 0DF7).</summary>
    public static bool CanPut(GameState s, Location place, StoreTable store, int member, int index)
    {
        var stack = s.Party.Slot(member).Pack[index];
        // Only the low twelve bits of the pack code name the item. The upper bits are dropped
        // before checking and storing.
        return s.ItemStores.CanPut(place, s.Locations, store,
            stack.Code & 4095, stack.Quality, s.Behaviour);
    }

    /// <summary>25A2:0B54; the return is 576E:0032.</summary>
    public static int Put(GameState s, StoreTable store, int member, int index)
    {
        var pack = s.Party.Slot(member).Pack;
        // The line is added while the stack is still in the pack, since TakeAt removes it
        // afterwards.
        AddOne(store, pack[index].Code & 4095, pack[index].Quality);
        return Inventory.TakeAt(s, member, index);
    }

    /// <summary>25A2:0C3C. Hands one of a line to a character.</summary>
    public static int Get(GameState s, StoreTable store, int member, int index)
    {
        var item = store[index];
        var def = s.Item(item.Code);
        // A stack of one is handed out, with type and weight from the item index. The store line
        // is reduced whether or not anything was dropped.
        int dropped = Inventory.AddStack(s, member, new ItemStack(
            item.Code, (byte)def.Type, item.Quality, 1, (byte)def.Weight));
        TakeOne(store, index);
        return dropped;
    }
}
