using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Items;

namespace Jalleren.Core.Rules;

/// <summary>
/// Plunder and the shared pile of the last fight: replacing a fallen leader, preparing found items,
/// taking coin, and moving items between packs and the pile.
/// </summary>
public static class LootSharing
{
    /// <summary>
    /// Past this many entries a new kind of piece is not added to the pile.
    /// </summary>
    public const int MaxPileEntries = 45;

    /// <summary>
    /// If the leader has fallen but another stands, names the next man in order; otherwise leaves the leader as the party's.
    /// </summary>
    public static void ReplaceFallenLeader(GameState s)
    {
        Party p = s.Party;
        // Unconscious and dead both count as fallen.
        bool fallen = p.Slot(p.LeaderIndex).Status == CharacterStatus.Unconscious || p.Slot(p.LeaderIndex).Status == CharacterStatus.Dead;
        if (!fallen) return;
        // The first standing man in slot order 0–4 becomes leader; if none stands, the leader is
        // unchanged.
        for (int i = 0; i < 5; i++)
            if (p.Slot(i).Status != CharacterStatus.Dead && p.Slot(i).Status != CharacterStatus.Unconscious) { p.LeaderIndex = i; return; }
    }

    /// <summary>
    /// Prepares found items before display: an entry with no count holds one; among types up to 97,
    /// some get a fixed quality of 25, some keep their quality within 1–99, and the rest lose ten,
    /// never below one.
    /// </summary>
    public static void PrepareFoundItems(IList<ItemStack> items)
    {
        for (int i = 0; i < items.Count; i++)
        {
            ItemStack it = items[i];
            // A with-expression makes a new value, so every entry is written back at the end of
            // the loop.
            if (it.Count == 0) it = it with { Count = 1 };        // an entry with no count still holds one
            // Types are compared as bytes; types above 97 keep their quality.
            byte type = (byte)it.Type;
            if (type <= 97)
            {
                // For example, quality 50 becomes 40 and quality 5 becomes 1.
                int quality = type is 23 or 24 or 64 or 65 or 66
                    ? 25
                    : type is 25 or 26
                        ? Math.Clamp(it.Quality, 1, 99)
                        : Math.Clamp(it.Quality - 10, 1, 99);     // everything else loses ten
                it = it with { Quality = (byte)quality };
            }
            // Written back even when only the count changed.
            items[i] = it;
        }
    }

    /// <summary>Takes up to ten groschen and ten pfennigs of a pile's coin into the purse; the pile's coin becomes the amount taken, which is returned.</summary>
    public static Money TakeCash(GameState s, ref Money found)
    {
        // Florins are never taken, and each of the other coins is capped at 10. A pile of 3
        // florins, 25 groschen and 4 pfennigs yields 0, 10 and 4.
        Money take = new(0, (short)Math.Clamp((int)found.Groschen, 0, 10), (short)Math.Clamp((int)found.Pfennigs, 0, 10));
        found = take;
        s.Party.Purse = s.Party.Purse.Add(take.Florins, take.Groschen, take.Pfennigs);
        return take;
    }

    /// <summary>
    /// Lays one of a man's carried items down in the pile, and takes it from his pack; returns what
    /// the take returns, or <c>-1</c> when the pile has no room for it and it stays in the pack.
    /// </summary>
    public static int Put(GameState s, IList<ItemStack> pile, int member, int index)
    {
        Pack pack = s.Party.Slot(member).Pack;
        // The piece is laid down before the take, while pack[index] still names it. Only the low
        // twelve bits of its code are kept.
        if (!AddToPile(s, pile, pack[index].Code & 0x0FFF, pack[index].Quality)) return -1;
        return Inventory.TakeAt(s, member, index);
    }

    /// <summary>
    /// Adds a piece to the pile, stacking it with a like piece when it is the same kind and quality;
    /// returns whether it was laid down.
    /// </summary>
    static bool AddToPile(GameState s, IList<ItemStack> pile, int code, int quality)
    {
        // The count is a byte, so a stack of 255 stops growing and a like piece starts a new
        // entry.
        for (int i = 0; i < pile.Count; i++)
            if (pile[i].Code == code && pile[i].Quality == quality && pile[i].Count < 255)
            { pile[i] = pile[i] with { Count = (byte)(pile[i].Count + 1) }; return true; }
        if (pile.Count < MaxPileEntries)
        {
            ItemDefinition def = s.Item(code);
            pile.Add(new ItemStack(code, def.Type, quality, 1, def.Weight));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Takes one piece out of the pile into a member's pack; returns what the add returns, or
    /// <c>-1</c> for an index outside the pile.
    /// </summary>
    public static int Get(GameState s, IList<ItemStack> pile, int member, int index)
    {
        if (index < 0 || index >= pile.Count) return -1;
        ItemStack entry = pile[index];
        ItemDefinition def = s.Item(entry.Code);
        int to = Inventory.AddStack(s, member, new ItemStack(entry.Code, def.Type, entry.Quality, 1, def.Weight));
        // Removing the last piece shifts later entries down one index.
        if (entry.Count - 1 == 0) pile.RemoveAt(index); else pile[index] = entry with { Count = (byte)(entry.Count - 1) };
        return to;
    }
}
