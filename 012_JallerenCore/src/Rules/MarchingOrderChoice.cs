namespace Jalleren.Core.Rules;

/// <summary>
/// The ordered picking of the marching order: men are clicked in, front to back, and whoever is
/// left goes in after. The caller supplies who is able and does the prompting; this keeps the
/// selection, the prompt count, and the stored order bytes.
/// </summary>
public sealed class MarchingOrderChoice
{
    /// <summary>
    /// Bytes 0–4 hold the chosen slots and byte 5 their count, so the order array needs at least
    /// six bytes.
    /// </summary>
    public const int LengthAt = 5;

    public bool[] Selected { get; } = new bool[5];
    public bool[] Able { get; } = new bool[5];
    readonly byte[] _order;

    /// <summary>
    /// Selected starts as a copy of Able, and Count is fixed at the number able.
    /// </summary>
    public MarchingOrderChoice(byte[] order, Func<int, bool> able)
    {
        _order = order;
        for (int i = 0; i < Selected.Length; i++)
        {
            Able[i] = able(i);
            if (Able[i]) { Selected[i] = true; Count++; }
        }
        _order[LengthAt] = 0;                    // nothing taken yet
    }

    /// <summary>The present choice, in the order the dialog stored it.</summary>
    public static IReadOnlyList<int> Entries(byte[] order)
    {
        List<int> entries = new();
        entries.AddRange(Enumerable.Range(0, Math.Min((int)order[LengthAt], 6)).Select(k => (int)order[k]));
        return entries.AsReadOnly();
    }

    /// <summary>Stores the choice as the dialog keeps it: up to five entries, then their count.</summary>
    public static void Store(IReadOnlyList<int> entries, byte[] order)
    {
        for (int i = 0; i < entries.Count && i < LengthAt; i++) order[i] = (byte)entries[i];
        order[LengthAt] = (byte)entries.Count;
    }

    public int Count { get; }
    /// <summary>
    /// One fewer than the able men, and never below zero.
    /// </summary>
    public int Prompts => Math.Max(0, Count - 1);

    /// <summary>Whether that slot's man can be clicked in now.</summary>
    public bool CanClick(int slot, bool ableNow) => slot is >= 0 and < 5 && ableNow && Selected[slot];

    public void Take(int slot)
    {
        if (_order[LengthAt] <= 5) _order[_order[LengthAt]] = (byte)slot;
        if (slot is >= 0 and < 5) Selected[slot] = false;
        _order[LengthAt]++;
    }

    /// <summary>Takes whoever is still selected, in slot order, and returns them.</summary>
    public IReadOnlyList<int> Finish()
    {
        List<int> left = new();
        // Take clears each slot as it goes, and every slot is visited once, so nobody is taken
        // twice.
        for (int i = 0; i < Selected.Length; i++) if (Selected[i]) { Take(i); left.Add(i); }
        return left;
    }
}
