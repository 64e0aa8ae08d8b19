/*
 * Keeps party packs and equipped slots in step. Queries count, find and rate stacks by item code
 * or by the flag bits of an item's definition. Mutators add, take and remove stacks for one member
 * or, when Party.Resolve yields -2, for the present members in column order. Adding merges into a
 * stack of the same code, type and quality while the count stays within MaxCount, and otherwise
 * appends. Every RemoveAt is preceded by Unequip, which reads the stack still at that index to
 * pick the slot to clear and then recomputes Encumbrance through EquipmentWeight.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Items;

namespace Jalleren.Core.Rules;

/// <summary>
/// Party money/inventory — DAFDA.EXE fn_00068738, Food@738e–7429,
/// NoMoney@742a, Pack@750f, Lose_item@7540, InHand@75ac, Equipped@75e3,
/// Enquip@75fa, Unequip@761b, StackWeight@76b3.
/// </summary>
public static class Inventory
{
    public const int MaxStacks = 64;
    /// <summary>
    /// Stack counts are bytes, so Joins refuses a merge that would pass 255 and the incoming stack
    /// becomes a new stack instead.
    /// </summary>
    public const int MaxCount = 255;

    /// <summary>
    /// Keeps the low 12 bits as the item number, so a code of 0x1005 compares as 5; lookups that
    /// compare st.Code directly also need the high bits to match.
    /// </summary>
    static int CodeOf(ItemStack stack) => stack.Code & 0xFFF;

    static Pack Pack(GameState s, int member) => s.Party.Slot(member).Pack;

    /// <summary>
    /// Only present members holding at least one stack are visited, so an empty pack is skipped
    /// rather than contributing zero.
    /// </summary>
    static IEnumerable<int> Carriers(GameState s) =>
        Enumerable.Range(0, s.Party.Members.Count).Where(i => s.Party.PresentMember(i) != null && s.Party.Members[i].Pack.Stacks > 0);

    /// <summary>Present members in column order — NPCs in the packs included.</summary>
    static IEnumerable<int> PresentMembers(GameState s) => Enumerable.Range(0, s.Party.Members.Count).Where(i => s.Party.PresentMember(i) != null);

    public static int Count(GameState s, int who, int code) => Count(s, who, st => CodeOf(st) == code);

    public static int CountWithFlags(GameState s, int who, uint mask) =>
        Count(s, who, st => (s.Item(CodeOf(st)).Flags & mask) != 0);

    static int Count(GameState s, int who, Func<ItemStack, bool> match)
    {
        // Values of 5 and above count nothing here; -2 means every carrier, any other value goes
        // through Party.Resolve.
        if (who >= 5)
            return 0;
        var members = who == -2 ? Carriers(s) : new[] { s.Party.Resolve(who) };
        return members.SelectMany(i => Pack(s, i)).Where(match).Sum(st => st.Count);
    }

    public static int BestQualityWithFlags(GameState s, int who, uint mask)
    {
        IEnumerable<ItemStack> stacks;
        // Below 5 the value is resolved as usual, while 5 and above address member who - 5
        // directly and look only at that pack's first 16 entries: who = 7 reads member 2.
        if (who < 5)
            stacks = who == -2 ? Carriers(s).SelectMany(i => Pack(s, i)) : Pack(s, s.Party.Resolve(who));
        else
            stacks = Pack(s, who - 5).Entries.Take(16);
        // DefaultIfEmpty(0) makes the result 0 when no stack matches instead of Max throwing on an
        // empty sequence.
        return stacks.Where(st => (s.Item(CodeOf(st)).Flags & mask) != 0).Select(st => st.Quality).DefaultIfEmpty(0).Max();
    }

    public static int PartyTotal(GameState s, int code) =>
        Carriers(s).SelectMany(i => Pack(s, i)).Where(st => st.Code == code).Sum(st => st.Count);

    /// <summary>Has — 2 when the character knows the potion's formula (Newformula byte) but carries none.</summary>
    public static int Has(GameState s, int who, int code)
    {
        who = s.Party.Resolve(who);
        if (Pack(s, who).Any(st => CodeOf(st) == code))
            return 1;
        // The formula index is member * 22 + code - 95, so member 1 asking about code 97 reads
        // index 1*22 + 97 - 95 = 24; a carried stack wins with 1 before the byte is checked.
        return FormulaByte(s, who * 22 + code - 95) ? 2 : 0;
    }

    /// <summary>Newformula byte of the potion code.</summary>
    public static bool KnowsPotion(GameState s, int who, int potionCode)
    {
        who = s.Party.Resolve(who);
        // For the whole party the potion counts as known if any present member's byte is set.
        return who == -2 ? PresentMembers(s).Any(i => FormulaByte(s, i * 22 + potionCode - 95)) : FormulaByte(s, who * 22 + potionCode - 95);
    }

    static bool FormulaByte(GameState s, int index) => s.Party.MemoryByte(Party.FormulaByteOffset(0, index)) != 0;

    public static int BestQuality(GameState s, int who, int code)
    {
        var members = who == -2 ? Carriers(s) : new[] { s.Party.Resolve(who) };
        return members.SelectMany(i => Pack(s, i)).Where(st => st.Code == code).Select(st => st.Quality).DefaultIfEmpty(0).Max();
    }

    public static int BestQualityByFlags(GameState s, int who, uint flags)
    {
        bool fixedTest = s.Behaviour.FixItemQualityByFlags;
        // With the switch off, the test is on item 0's flags: unequal returns 0, equal lets every
        // stack qualify whatever its own flags; with it on, each stack's definition must equal
        // flags exactly.
        if (!fixedTest && s.Item(0).Flags != flags)
            return 0;
        var members = who == -2 ? Carriers(s) : new[] { s.Party.Resolve(who) };
        return members.SelectMany(i => Pack(s, i)).Where(st => !fixedTest || s.Item(CodeOf(st)).Flags == flags)
                      .Select(st => st.Quality).DefaultIfEmpty(0).Max();
    }

    public static int FirstWithFlags(GameState s, int who, uint mask)
    {
        var members = who == -2 ? PresentMembers(s) : new[] { s.Party.Resolve(who) };
        // Returns the code of the first matching stack in member order, or 0 when none matches.
        return members.SelectMany(i => Pack(s, i)).FirstOrDefault(st => (s.Item(st.Code).Flags & mask) != 0)?.Code ?? 0;
    }

    /// <summary>Uniform(count) over the candidates of the shipped item table.</summary>
    public static int RandomItemWithFlags(GameState s, uint flags)
    {
        var candidates = Enumerable.Range(0, 172).Where(i => s.Item(i).Flags == flags).ToList();
        int pick = s.Random.Below(candidates.Count);
        // With no candidate the count is zero, no pick can be below it, and -1 is returned.
        return pick < candidates.Count ? candidates[pick] : -1;
    }

    public static int Add(GameState s, int who, int code) => AddMany(s, who, code, 1);

    public static int AddMany(GameState s, int who, int code, int count)
    {
        var def = s.Item(code);
        // Count is cast to byte, so a request of 300 becomes a stack of 44.
        return AddStack(s, who, new ItemStack(code, (byte)def.Type, (byte)def.Quality, (byte)count, (byte)def.Weight));
    }

    /// <summary>Stack with its own quality (thrown potions, the amulet counter).</summary>
    public static int AddWithQuality(GameState s, int who, int code, int quality)
    {
        var def = s.Item(code);
        return AddStack(s, who, new ItemStack(code, (byte)def.Type, (byte)quality, 1, (byte)def.Weight));
    }

    /// <summary>Add a parsed stack (INV.DAT); returns the target's stack count.</summary>
    public static int AddStack(GameState s, int who, ItemStack stack)
    {
        who = s.Party.Resolve(who);
        if (who == -2)
        {
            // Stays 0 when nobody is present; otherwise ends as the stack count of the last member
            // visited.
            int stacks = 0;
            foreach (int i in PresentMembers(s))
            {
                var pack = Pack(s, i);
                int join = pack.FindIndex(st => Joins(st, stack));
                if (join >= 0)
                    pack[join] = pack[join] with { Count = pack[join].Count + stack.Count };
                // With the behaviour switch on, a member either merges or appends; with it off, a
                // member that merged also receives an appended copy.
                if (join < 0 || !s.Behaviour.FixPartyItemsAddedTwice) // the original AddPack falls through on join and adds to everyone
                    pack.Add(stack);
                stacks = pack.Stacks;
            }
            return stacks;
        }
        var target = Pack(s, who);
        int joined = target.FindIndex(st => Joins(st, stack));
        if (joined >= 0)
        {
            target[joined] = target[joined] with { Count = target[joined].Count + stack.Count };
            return target.Stacks;
        }
        target.Add(stack);
        return target.Stacks;
    }

    /// <summary>
    /// Example: an existing stack of 250 plus 10 would reach 260, so no merge and a separate stack
    /// of 10 is added.
    /// </summary>
    static bool Joins(ItemStack st, ItemStack add) =>
        st.Code == add.Code && st.Type == add.Type && st.Quality == add.Quality && st.Count + add.Count <= MaxCount;

    /// <summary>take_item: one from the first stack found in column order; empties the stack.</summary>
    public static int Take(GameState s, int who, int code)
    {
        who = s.Party.Resolve(who);
        // For the whole party the first member in column order holding the code gives up one item;
        // the rest are untouched.
        foreach (int i in who == -2 ? PresentMembers(s) : new[] { who })
        {
            int index = Pack(s, i).FindIndex(st => st.Code == code);
            if (index >= 0)
                return TakeAt(s, i, index);
        }
        // -1 signals that no pack held the code.
        return -1;
    }

    public static int TakeAt(GameState s, int who, int index)
    {
        who = s.Party.Resolve(who);
        var pack = Pack(s, who);
        var stack = pack[index];
        // A stack of 3 drops to 2 and stays; a stack of 1 falls through to removal.
        if ((byte)(stack.Count - 1) != 0)
        {
            pack[index] = stack with { Count = (byte)(stack.Count - 1) };
            return pack.Stacks;
        }
        // The count is zeroed and Unequip runs while the stack is still at index, since it reads
        // that entry; RemoveAt then shifts later stacks down.
        pack[index] = stack with { Count = 0 }; // pack_stack(pack,1,index,Type,0) — last = 0
        Unequip(s, who, index);
        pack.RemoveAt(index);
        return pack.Stacks;
    }

    /// <summary>take_object — one from the first stack with a flag; void stack at 0.</summary>
    public static int TakeOneWithFlags(GameState s, int who, uint mask)
    {
        who = s.Party.Resolve(who);
        foreach (int i in who == -2 ? PresentMembers(s) : new[] { who })
        {
            int index = Pack(s, i).FindIndex(st => (s.Item(st.Code).Flags & mask) != 0);
            if (index >= 0)
                return TakeAt(s, i, index);
        }
        // Unlike Take, the miss value here is 0.
        return 0;
    }

    /// <summary>PackStack count 0 — removes the whole stack; returns the member's Stacks.</summary>
    public static int RemoveStack(GameState s, int who, int code)
    {
        who = s.Party.Resolve(who);
        var members = who == -2 ? PresentMembers(s).ToList() : new List<int> { who };
        int result = -1;
        foreach (int i in members)
        {
            int index = Pack(s, i).FindIndex(st => st.Code == code);
            if (index >= 0)
            {
                result = RemoveStackAt(s, i, index);
                // A single member stops at the first match; for the whole party each present
                // member loses its first matching stack and the last removal's count is returned.
                if (who != -2)
                    break;
            }
        }
        return result;
    }

    public static int RemoveStackAt(GameState s, int who, int index)
    {
        who = s.Party.Resolve(who);
        var pack = Pack(s, who);
        Unequip(s, who, index);
        pack.RemoveAt(index);
        return pack.Stacks;
    }

    /// <summary>RemoveWithFlags p4=1; returns Stacks of the member, 0 for the whole party.</summary>
    public static int RemoveWithFlags(GameState s, int who, uint mask)
    {
        who = s.Party.Resolve(who);
        var members = who == -2 ? PresentMembers(s).ToList() : new List<int> { who };
        foreach (int i in members)
        {
            var pack = Pack(s, i);
            for (int k = 0; k < pack.Count; k++)
            {
                if ((s.Item(pack[k].Code).Flags & mask) != 0)
                {
                    Unequip(s, i, k);
                    pack.RemoveAt(k);
                    // Stepping back re-checks the stack that shifted into position k after the
                    // removal.
                    k--;
                }
            }
        }
        return who == -2 ? 0 : Pack(s, who).Stacks;
    }

    /// <summary>Lose_item@7540: for the whole party the purse is emptied; each member drops stacks weighing more
    /// than 2, stacks weighing 2 when Rnd(100) &lt; (Agility+Stealth)/4, lighter ones when Rnd(100) &lt; (Agility+Stealth)/2.</summary>
    public static void Lose(GameState s, int who)
    {
        who = s.Party.Resolve(who);
        if (who == -2)
        {
            // original: CurCP = CurSP = 0 (both bytes) before the per-member passes
            s.Party.Purse = Money.Zero;
            // The member list is copied first, then every member is stripped in turn.
            foreach (int i in PresentMembers(s).ToList())
                LoseFrom(s, i);
        }
        else
        {
            LoseFrom(s, who);
        }
    }

    static void LoseFrom(GameState s, int member)
    {
        var c = s.Party.Slot(member);
        // The halved sum is the threshold for light stacks, and halved again for weight-2 stacks.
        int dexterity = (c[Characters.Attribute.Agility] + c[Skill.Stealth]) / 2;
        var pack = c.Pack;
        // The index advances only when a stack is kept, because removal shifts the next stack into
        // i.
        for (int i = 0; i < pack.Count;)
        {
            // Weight is per item times count, so three items of weight 1 make 3 and are always
            // dropped. With Agility 40 and Stealth 20 the threshold is 30: a weight-2 stack goes
            // on rolls below 15, a lighter one on rolls below 30.
            int weight = pack[i].Weight * pack[i].Count;
            if (weight > 2
                || (weight == 2 && s.Random.Below(100) < dexterity / 2)
                || (weight < 2 && s.Random.Below(100) < dexterity))
                RemoveStackAt(s, member, i);
            else
                i++;
        }
    }

    /// <summary>KeepItem: per stack Rnd(100)&gt;percent→remove, visiting the stacks from the last one down
    /// (starting at index Stacks originally; Stacks−1 with the off-by-one fix).</summary>
    public static void KeepEach(GameState s, int who, int percent)
    {
        who = s.Party.Resolve(who);
        var members = who == -2 ? PresentMembers(s).ToList() : new List<int> { who };
        foreach (int i in members)
        {
            var keep = s.Behaviour.FixKeepItemsOffByOne ? 1 : 0;
            // Walking from the end down means removals never shift a stack that has not yet been
            // visited.
            for (int k = Pack(s, i).Stacks - keep; k >= 0; k--)
            {
                // A stack survives only when the roll is at most percent, so a higher percent
                // keeps more.
                if (s.Random.Below(100) > percent)
                    RemoveStackAt(s, i, k);
            }
        }
    }

    /// <summary>
    /// Any slot value outside the five listed reads as EquippedItem.None.
    /// </summary>
    static EquippedItem SlotItem(Character m, EquipmentSlot slot) => slot switch
    {
        EquipmentSlot.Weapon => m.Weapon,
        EquipmentSlot.VitalArmor => m.VitalArmor,
        EquipmentSlot.LimbArmor => m.LimbArmor,
        EquipmentSlot.Shield => m.Shield,
        EquipmentSlot.MissileWeapon => m.MissileWeapon,
        _ => EquippedItem.None,
    };

    public static int EquippedType(GameState s, int who, EquipmentSlot slot) => SlotItem(s.Party.Slot(who), slot).Type;

    /// <summary>The code equipped in a slot (World's int Equipped — same sentinels; last is set through Party.Last).</summary>
    public static int Equipped(GameState s, int who, EquipmentSlot slot) => Equipped(s.Party.Slot(who), slot, s.Party.Last);

    public static int Equipped(Character m, EquipmentSlot slot, PartyQueryResult last)
    {
        var e = SlotItem(m, slot);
        // An empty slot yields -1 without touching Party.Last.
        if (e.IsEmpty)
            return -1;
        int matchedIndex = -1;
        for (int i = 0; i < m.Pack.Count; i++)
        {
            // Stacks are matched by type first; an exact quality match returns immediately,
            // otherwise the last stack of that type is used.
            if (m.Pack[i].Type != e.Type)
                continue;
            matchedIndex = i;
            // Skill is overwritten on each type match, so it ends at the returned stack's index.
            last.Skill = i;
            if (m.Pack[i].Quality == e.Quality)
                return m.Pack[i].Code;
        }
        // -1 also when no stack in the pack has the equipped type.
        if (matchedIndex == -1)
            return -1;
        return m.Pack[matchedIndex].Code;
    }

    /// <summary>UnEquip@761b: clear the matching equipped slot only when the item is in that slot.</summary>
    public static void Unequip(GameState s, int who, int index)
    {
        var c = s.Party.Slot(who);
        var stack = c.Pack[index];
        bool Is(EquippedItem e) => e.Type == stack.Type && e.Quality == stack.Quality;
        uint flags = s.Item(CodeOf(stack)).Flags;
        // Weapon flags in the low four bits clear the weapon, the 0x08000030 bits the missile
        // weapon; otherwise vital armour, limb armour and shield are tried in that order by type
        // and quality, and only the first hit is cleared.
        if ((flags & 0x0F) != 0 && Is(c.Weapon))
            c.Weapon = c.Weapon with { Type = -1 };
        else if ((flags & 0x08000030) != 0 && Is(c.MissileWeapon))
            c.MissileWeapon = c.MissileWeapon with { Type = -1 };
        else if (Is(c.VitalArmor)) c.VitalArmor = c.VitalArmor with { Type = -1 };
        else if (Is(c.LimbArmor)) c.LimbArmor = c.LimbArmor with { Type = -1 };
        else if (Is(c.Shield)) c.Shield = c.Shield with { Type = -1 };
        // Encumbrance is recomputed even when no slot changed.
        EquipmentWeight(s, who);
    }

    /// <summary>StackWeight@76b3: sum of the equipped items' weights, stored clamped to 500.</summary>
    public static int EquipmentWeight(GameState s, int who) => EquipmentWeight(s.Party.Slot(who), s.Item, s.Party.Last);

    public static int EquipmentWeight(Character m, Func<int, ItemDefinition> item, PartyQueryResult last)
    {
        int sum = 0;
        // Each slot is resolved through Equipped, so the weight used is that of the pack stack
        // matched by type and quality.
        foreach (var slot in Enum.GetValues<EquipmentSlot>())
        {
            int code = Equipped(m, slot, last);
            if (code != -1)
                sum += item(code).Weight;
        }
        // The sum is clamped to 0..500 before being stored as a short and returned: 620 becomes
        // 500.
        return m.Encumbrance = (short)Math.Clamp(sum, 0, 500);
    }
}
