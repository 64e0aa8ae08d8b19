/*
 * Tracks which roster entries fill the five party slots, alongside per-member snapshot records,
 * second-slot mappings and members pushed off the roster. Reset builds the entries and snapshots
 * from a Party, and Reconcile later realigns the slots with the party's current members.
 * LeaveParty, LeaveUnwritten and Forget detach slots or entries while keeping the index-based maps
 * consistent. Every lookup uses object identity, not equality.
 */
namespace Jalleren.Core.Characters;

/// <summary>
/// The selected character roster: which loaded member occupies which party slot, plus per-member
/// stored records, second-slot copies, and off-roster residues.
/// </summary>
public sealed class CharacterRoster
{
    public List<Character> Characters { get; } = new();
    /// <summary>Entry-table index per party slot, or -1 if the slot is empty.</summary>
    public int[] PartySlots { get; } = [-1, -1, -1, -1, -1];
    /// <summary>
    /// Maps each live member to the snapshot taken of it. StoredRecord falls back to the live
    /// member when no snapshot is kept.
    /// </summary>
    private readonly Dictionary<Character, Character> _stored = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<Character> _offRoster = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Character, int> _secondSlots = new(ReferenceEqualityComparer.Instance);

    public void KeepSecondSlot(Character copy, int entry) => _secondSlots[copy] = entry;
    public void MarkOffRoster(Character residue) => _offRoster.Add(residue);
    public Character StoredRecord(int entry) =>
        _stored.TryGetValue(Characters[entry], out var record) ? record : Characters[entry];
    public void KeepStored(Character member, Character record) => _stored[member] = record;
    public void WrittenBack(Character member) => _stored.Remove(member);

    /// <summary>
    /// Clears the slot and replaces the live member's entry with its snapshot, or with a fresh copy
    /// when there is none, so the entry no longer holds the edited object. The live object is
    /// marked off-roster so Reconcile will not place it again.
    /// </summary>
    public void LeaveUnwritten(int slot)
    {
        int entry = PartySlots[slot];
        PartySlots[slot] = -1;
        if (entry < 0 || entry >= Characters.Count)
        {
            return;
        }

        var member = Characters[entry];
        Characters[entry] = _stored.TryGetValue(member, out var record) ? record : member.Copy();
        _stored.Remove(member);
        MarkOffRoster(member);
    }

    public void Reset(Party party)
    {
        Characters.Clear();
        _stored.Clear();
        _offRoster.Clear();
        _secondSlots.Clear();
        Array.Fill(PartySlots, -1);
        // Present members get consecutive entries: members [A, empty, C] give PartySlots [0, -1,
        // 1, -1, -1]. At most five members are read.
        for (int i = 0; i < party.Members.Count && i < PartySlots.Length; i++)
        {
            if (party.Members[i].IsPresent)
            {
                PartySlots[i] = Characters.Count;
                Characters.Add(party.Members[i]);
                KeepStored(party.Members[i], party.Members[i].Copy());
            }
        }
    }

    public void Reconcile(Party party)
    {
        for (int slot = 0; slot < PartySlots.Length; slot++)
        {
            // Slots past the member list are looked up through the party's spare records, and a
            // null result clears the slot below.
            Character? member = slot < party.Members.Count ? party.Members[slot] : party.SpareRecord(slot);
            int entry = PartySlots[slot];
            // A slot is left unchanged when its entry still holds this exact member, or when the
            // member is a copy registered as the second slot for that entry.
            if (member is null || entry < 0 || entry >= Characters.Count
                || !ReferenceEquals(Characters[entry], member)
                    && (!_secondSlots.TryGetValue(member, out int second) || second != entry))
            {
                if (member is null || !member.IsPresent || _offRoster.Contains(member))
                {
                    PartySlots[slot] = -1;
                    continue;
                }

                // Reuses an existing entry for the member before appending, so this step never
                // adds the same member twice.
                entry = Characters.FindIndex(c => ReferenceEquals(c, member));
                if (entry < 0)
                {
                    entry = Characters.Count;
                    Characters.Add(member);
                }

                PartySlots[slot] = entry;
            }
        }
    }

    public void LeaveParty(int slot)
    {
        if (slot < 0 || slot >= PartySlots.Length)
        {
            return;
        }

        int entry = PartySlots[slot];
        if (entry >= 0 && entry < Characters.Count)
        {
            // Dropping the snapshot makes StoredRecord return the live member from now on.
            WrittenBack(Characters[entry]);
        }

        PartySlots[slot] = -1;
    }

    public void Forget(Character character)
    {
        int entry = Characters.FindIndex(c => ReferenceEquals(c, character));
        if (entry < 0)
        {
            return;
        }

        Characters.RemoveAt(entry);
        _stored.Remove(character);
        // Slot entries above the removed one shift down by one: removing entry 1 turns slots [0,
        // 1, 2] into [0, -1, 1]. Second-slot entries below are adjusted the same way.
        for (int slot = 0; slot < PartySlots.Length; slot++)
        {
            if (PartySlots[slot] == entry)
            {
                PartySlots[slot] = -1;
            }
            else if (PartySlots[slot] > entry)
            {
                PartySlots[slot]--;
            }
        }

        foreach (var copy in new List<Character>(_secondSlots.Keys))
        {
            if (_secondSlots[copy] == entry)
            {
                _secondSlots.Remove(copy);
            }
            else if (_secondSlots[copy] > entry)
            {
                _secondSlots[copy]--;
            }
        }
    }
}
