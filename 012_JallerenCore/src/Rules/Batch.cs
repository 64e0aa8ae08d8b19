/*
 * Plans and starts alchemy brews for one party member. The constructor lists the formulas that
 * member knows and reclaims ingredients from that member's unfinished brews. It then snapshots the
 * carried ingredient counts, so Reserve and Release can test and adjust a plan without touching
 * any pack. Brew records an event with the success chance, then removes the real ingredients from
 * party packs, searching the alchemist's pack first. TakeBackUnfinishedBrews later finds events
 * with the same 29 code and turns them back into batch counts and returned stacks.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Items;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Core.Rules;

/// <summary>One formula's batch as the bench displays it : <see cref="Count" /> is the
/// number to brew.</summary>
public sealed class Batch
{
    public Batch(Formula formula) => Formula = formula;
    public Formula Formula { get; }
    public int Count { get; set; }
}

/// <summary>
/// The plan a brewer draws at the bench : the formulas the alchemist knows, in numerical
/// order, with their batch counts.
/// </summary>
public sealed class BrewingBench
{
    public const int FirstIngredient = 72, LastIngredient = 94;

    public BrewingBench(GameState s, IReadOnlyList<Formula> formulas, int alchemist)
    {
        _s = s;
        Alchemist = alchemist;
        var known = s.Party.Slot(alchemist).Formulas;
        // Formulas the alchemist doesn't know are dropped. The rest become batches with a zero
        // count, sorted by formula index.
        Batches = formulas.Where(f => known.Contains(f.Index))
            .OrderBy(f => f.Index).Select(f => new Batch(f)).ToList();
        // This must come after Batches is built, because it writes the counts of matching batches.
        // It must come before the stock snapshot, so the ingredients it returns are counted.
        TakeBackUnfinishedBrews();
        _stock = Brewing.IngredientsCarried(s);
    }

    /// <summary>The materials the alchemist carries : <see cref="Brewing.IngredientsCarried" />.</summary>
    private readonly int[] _stock;

    private readonly GameState _s;
    public int Alchemist { get; }
    public IReadOnlyList<Batch> Batches { get; }

    /// <summary>How many the alchemist carries of one item code.</summary>
    public int Stock(int item) => item is >= 0 and < 256 ? _stock[item] : 0;

    /// <summary>
    /// Compares each ingredient's per-brew amount, so the planned batch count plays no part in the
    /// test.
    /// </summary>
    public bool HasIngredients(Formula f) => f.Ingredients.All(i => Stock(i.Item) >= i.Count);

    /// <summary>Takes a formula's ingredients off the stock count, if enough are carried.</summary>
    public bool Reserve(Formula f)
    {
        if (!HasIngredients(f))
        {
            return false;
        }

        foreach (var i in f.Slots)
        {
            _stock[i.Item] -= i.Count;
        }

        return true;
    }

    /// <summary>Puts a formula's ingredients back on the stock count.</summary>
    public void Release(Formula f)
    {
        foreach (var i in f.Ingredients)
        {
            _stock[i.Item] += i.Count;
        }
    }

    public int Chance(Batch b)
    {
        var a = _s.Party.Slot(Alchemist);
        return Brewing.SuccessChance(a[Attribute.Intelligence], a[Skill.Alchemy],
            b.Formula.MysticNumber, _s.Party.PhilosophersStone, b.Count);
    }

    public void Brew(Batch b, int place, int key)
    {
        var events = _s.Events;
        // The 29 passed here is the same code that TakeBackUnfinishedBrews searches with. The
        // event also carries the batch count, the formula index and the chance from Chance.
        events.Renew(Alchemist, _s.CurrentLocation, b.Count, 29, b.Formula.Index,
            Chance(b), 1, 0, 1, key);
        // The event just renewed is read back through events.Last to attach the place and the
        // formula's risk. If there is none, the ingredients are still taken.
        var e = events[events.Last];
        if (e != null)
        {
            e.Data1 = place;
            e.Data2 = b.Formula.Risk;
        }

        foreach (var i in b.Formula.Ingredients)
        {
            // Amounts scale by batch count: 2 per brew over 3 batches takes 6.
            TakeFromParty(i.Item, i.Count * b.Count);
        }
    }

    private void TakeFromParty(int code, int count)
    {
        for (int s = 0; s < _s.Party.Members.Count; s++)
        {
            // Visits the alchemist first, then every other member in order without a repeat. With
            // the alchemist at 2 of 4 members, s = 0, 1, 2, 3 maps to 2, 0, 1, 3.
            int member = s == 0 ? Alchemist : s > Alchemist ? s : s - 1;
            var c = _s.Party.PresentMember(member);
            if (c != null)
            {
                for (int p = 0; p < c.Pack.Count; p++)
                {
                    var stack = c.Pack[p];
                    // Only the low 12 bits of a stack's code name the item, so any higher bits are
                    // ignored when matching.
                    if ((stack.Code & 4095) == code)
                    {
                        // A larger stack is shrunk and the search ends. A stack of equal or
                        // smaller size is removed, and the remainder is sought in later stacks and
                        // members.
                        if (stack.Count > count)
                        {
                            c.Pack[p] = stack with {Count = stack.Count - count};
                            return;
                        }
                        count -= stack.Count;
                        Inventory.RemoveStack(_s, member, code);
                    }
                }
            }
        }
    }

    /// <summary>A brew that never finished gets its ingredients back.</summary>
    public void TakeBackUnfinishedBrews()
    {
        var events = _s.Events;
        // The loop's key jumps to each match that events.Next finds, and -1 ends the scan. The
        // scan never goes past key 300.
        for (int key = 0; key < 300; key++)
        {
            key = events.Next(29, key);
            if (key == -1)
            {
                break;
            }
            var e = events[key];
            // Events of other owners are skipped and stay allocated.
            if (e.Owner != Alchemist)
            {
                continue;
            }

            foreach (var b in Batches.Where(b => b.Formula.Index == e.Type))
            {
                // The event's Extra becomes the batch count, and each ingredient comes back scaled
                // by it. The scaled amount is cast to byte, so totals above 255 wrap.
                b.Count = e.Extra;
                foreach (var i in b.Formula.Ingredients)
                {
                    var definition = _s.Item(i.Item);
                    Inventory.AddStack(_s, Alchemist, new ItemStack(i.Item, definition.Type, 25, (byte)(i.Count * e.Extra), definition.Weight));
                }
            }

            // Freed whether or not any batch matched the event's type.
            events.Free(key);
        }
    }
}
