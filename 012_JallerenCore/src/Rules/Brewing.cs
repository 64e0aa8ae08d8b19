using Jalleren.Core.Characters;
using Jalleren.Core.Events;
using Jalleren.Core.Items;
using Jalleren.Core.Rules;

namespace Jalleren.Core.Rules;

public static class Brewing
{
    /// <summary>
    /// CALCULATE THE ODDS OF WINNING ALCHEMY
    /// </summary>
    public static int SuccessChance(int intelligence, int alchemy, int mysticNumber, int stone, int batches)
    {
        // Zero batches gives 0 rather than a chance, and the result is clamped to 0..99, so
        // success is never certain. Example: 6 batches gives base 33, and with intelligence 20,
        // alchemy 30, mysticNumber 10 and stone 5 the chance is 78.
        return batches == 0 ? 0 : Math.Clamp(BaseChance(batches) + intelligence + alchemy - mysticNumber + stone, 0, 99);
    }

    /// <summary>
    /// CALCULATE THE BASE CHANCE OF ALCHEMY
    /// </summary>
    public static int BaseChance(int batches)
    {
        // Up to 2 batches the base is a flat 100, which also keeps the divisor off zero. Above
        // that it is 100 over half the batches, rounded down: 3 gives 100, 4 gives 50, 6 gives 33.
        return batches <= 2 ? 100 : 100 / (batches >> 1);
    }

    /// <summary>
    /// CALCULATE CARRIED INGREDIENTS
    /// </summary>
    public static int[] IngredientsCarried(GameState s)
    {
        int[] held = new int[256];

        // Only the five party slots are read, and an empty slot is skipped.
        for (int i = 0; i < 5; i++)
        {
            Character c = s.Party.PresentMember(i)!;
            if (c == null)
            {
                continue;
            }
            // Only codes 72 to 94 are counted, and several stacks of one code add up in the same
            // cell.
            foreach (ItemStack st in c.Pack.Where(st => st.Code >= 72 && st.Code <= 94))
            {
                held[st.Code & 4095] += st.Count;
            }
        }
        return held;
    }

    /// CALCULATE INGREDIENTS ON THE FORMULA PAGE
    public static int[] IngredientsOnTheFormulaPage(GameState s)
    {
        int[] formulaIngredientsPage = new int[256];

        // Unlike IngredientsCarried, this reads every member in the list and also counts code 95.
        for (int i = 0; i < s.Party.Members.Count; i++)
        {
            foreach (ItemStack st in s.Party.Members[i].Pack.Where(st => st.Code >= 72 && st.Code <= 95))
            {
                formulaIngredientsPage[st.Code] += st.Count;
            }
        }

        return formulaIngredientsPage;
    }

    /// <summary>
    /// FIND THE NUMBER OF BATCHES BEING BREWED
    /// </summary>
    public static int BatchesBrewing(GameState s, int member)
    {
        for (int i = 0; i < 300; i++)
        {
            // Next moves i onto the next kind-29 event, and the loop's i++ then steps past it. A
            // result of -1 ends the scan.
            i = s.Events.Next(29, i);
            if (i == -1)
            {
                break;
            }
            // Only the first matching event for the member is read. Its Extra is the batch count.
            if (s.Events[i].Owner == member)
            {
                return s.Events[i].Extra;
            }
        }
        return 0;
    }

    /// <summary>
    /// RETURN INGREDIENTS FOR CALLED OFF BREWS
    /// </summary>
    public static void CallOff(GameState s, IReadOnlyList<Formula> formulas, int member)
    {
        // With the flag off, the scan starts at formulas.Count, so events at lower indexes are
        // left alone.
        for (int i = s.Behaviour.FixCallOffScansEveryEvent ? 0 : formulas.Count; i < 300; i++)
        {
            i = s.Events.Next(29, i);
            if (i == -1)
            {
                break;
            }
            TimedEvent e = s.Events[i];
            if (e.Owner == member)
            {
                s.Events.Free(i);
                // First throws when no formula has the event's type.
                Formula f = formulas.First(f => f.Index == e.Type);

                IReadOnlyList<Ingredient> set = s.Behaviour.FixUnbrewEmptyIngredientSlots ? [.. f.Ingredients] : f.Slots;

                // One full set of ingredients goes back for each batch the event held.
                for (int batch = 0; batch < e.Extra; batch++)
                {
                    foreach (Ingredient slot in set)
                    {
                        ItemDefinition id = s.Item(slot.Item);
                        _ = Inventory.AddStack(s, member, new ItemStack(slot.Item, id.Type, 25, slot.Count, id.Weight));
                    }
                }
            }
        }
    }

    /// <summary>
    /// A brew's night is over: each of the event's batches is rolled against the event's chance,
    /// and each success gives the event's owner one potion, code 95 + the formula's index. The
    /// tree shows neither a potion's quality nor what a failed batch does with the formula's risk:
    /// a potion takes the quality 25 that returned ingredients take, and a failed batch gives
    /// nothing.
    /// </summary>
    public static void Finish(GameState s, TimedEvent e)
    {
        int code = 95 + e.Type;
        ItemDefinition id = s.Item(code);
        for (int batch = 0; batch < e.Extra; batch++)
        {
            if (s.Random.Below(100) < e.Value)
            {
                _ = Inventory.AddStack(s, e.Owner, new ItemStack(code, id.Type, 25, 1, id.Weight));
            }
        }
    }

    /// <summary>
    /// CALL OFF ALL ALCHEMY
    /// </summary>
    public static void AbandonAll(GameState s)
    {
        s.Events.Remove(29, -1, -1, -1, -1);
    }
}
