using System;
using System.Collections.Generic;
using System.Linq;
using Jalleren.Core.Economy;
using Jalleren.Core.Items;
using Jalleren.Core.Rules;

namespace Jalleren.Core.Characters.Creation;

/// <summary>
/// The characters on offer to the party screen, and the slots they fill.
/// </summary>
public sealed class CreationRoster
{
    public const int MenuSlots = 4;

    private readonly Func<int, ItemDefinition?> _item;
    /// <summary>
    /// Five slots, with -1 meaning empty. AddToParty fills only the first four.
    /// </summary>
    private readonly int[] _slots = [-1, -1, -1, -1, -1];
    private readonly Character?[] _members = new Character?[5];
    private readonly PartyQueryResult _last = new();

    public string[] SlotImages { get; } = ["", "", "", "", ""];
    public List<Character> Characters { get; } = [];

    /// <param name="slotPalettes">The palettes of the five slots' portraits.</param>
    public CreationRoster(IEnumerable<Character> characters, IReadOnlyList<byte[]?> slotPalettes,
        IReadOnlyList<string>? slotImages = null, Func<int, ItemDefinition?>? item = null)
    {
        _item = item ?? (code => new ItemDefinition(code, "", "", 0, 0u, 0, 0, 0, 0, 0));
        Characters.AddRange(characters);
        // Each palette is cloned so slot edits leave the caller's arrays alone. Every entry must
        // be non-null.
        SlotPalettes = slotPalettes.Select(p => (byte[])p!.Clone()).ToArray();
        for (var slot = 0; slot < SlotImages.Length && slotImages is not null && slot < slotImages.Count; slot++)
            SlotImages[slot] = slotImages[slot];
    }

    /// <summary>The palettes of the five slots' portraits.</summary>
    public byte[][] SlotPalettes { get; }

    public IReadOnlyList<int> Slots => _slots;

    /// <summary>The member in a slot.</summary>
    public Character? Member(int slot) => _members[slot];

    public int SlotOf(int character, int slots = 5)
    {
        for (var slot = 0; slot < slots; slot++) if (_slots[slot] == character) return slot;
        return -1;
    }

    /// <summary>Add a character to the roster.</summary>
    public void Add(Character character) => Characters.Add(character);

    /// <summary>
    /// Put a character in the lowest free slot of the first four, with the portrait chosen; returns the slot or -1.
    /// </summary>
    public int AddToParty(int character, string image)
    {
        // A character outside the list, or one already in the first four slots, is refused.
        if (character < 0 || character >= Characters.Count || SlotOf(character, 4) >= 0) return -1;
        var slot = SlotOf(-1, 4);
        if (slot < 0) return -1;

        // The party gets a copy, so changes to the member leave the roster's character unchanged.
        var member = Characters[character].Copy();
        member.Status = CharacterStatus.Able;
        member.Image = image;
        SlotImages[slot] = image;

        // The leading shades of the slot palette are overwritten, and the member then holds the
        // same array as the slot.
        for (var shade = 0; shade < PortraitColours.InnStartPalette.Count; shade++) SlotPalettes[slot][shade] = PortraitColours.InnStartPalette[shade];
        member.ImagePalette = SlotPalettes[slot];

        Inventory.EquipmentWeight(member, _item, _last);

        _slots[slot] = character;
        _members[slot] = member;
        return slot;
    }

    /// <summary>Take a character out of the first four slots.</summary>
    public bool DropFromParty(int character)
    {
        var slot = SlotOf(character, 4);
        if (slot < 0) return false;

        _slots[slot] = -1;
        _members[slot] = null;
        return true;
    }

    /// <summary>Remove a character: the record closes up, a party slot with them closes, and every other slot's number follows.</summary>
    public bool Kill(int character)
    {
        if (character < 0 || character >= Characters.Count) return false;

        var slot = SlotOf(character, 5);
        if (slot >= 0) { _slots[slot] = -1; _members[slot] = null; }
        Characters.RemoveAt(character);
        // Higher numbers shift down one: slots [3, 5] become [2, 4] when 2 is killed. An empty -1
        // never moves.
        for (var s = 0; s < _slots.Length; s++) if (_slots[s] > character) _slots[s]--;
        return true;
    }

    /// <summary>Step a member's shield letter on, back to A after O.</summary>
    public bool NextShield(int character)
    {
        var slot = SlotOf(character, 5);
        var member = slot >= 0 ? Member(slot) : null;
        if (member is null) return false;

        // Letters run from 65 ('A') to 79 ('O'). Stepping from 'O' would reach 80, so it wraps
        // back to 'A'.
        member.ShieldLetter = (char)(member.ShieldLetter + 1 >= 80 ? 65 : member.ShieldLetter + 1);
        return true;
    }

    public bool SetImage(int character, string image)
    {
        var slot = SlotOf(character, 5);
        var member = slot >= 0 ? Member(slot) : null;
        if (member is null) return false;
        member.Image = image;
        SlotImages[slot] = image;
        return true;
    }

    /// <summary>
    /// The party from the slots, empty slots kept as empty members; null when no slot is filled.
    /// </summary>
    public Party? ToParty(int seed, int leader = 0)
    {
        var width = 0;
        // The result is null only when all five slots are -1.
        for (var slot = 0; slot < _slots.Length; slot++) if (_slots[slot] != -1) width = slot + 1;
        if (width == 0) return null;

        var party = new Party { Seed = seed, Purse = Money.Zero };
        // All five slots become members, and empty ones keep the slot's image and palette.
        for (var slot = 0; slot < 5; slot++)
            party.Members.Add(_members[slot] ?? new Character { Status = CharacterStatus.Empty, Image = SlotImages[slot], ImagePalette = SlotPalettes[slot] });
        party.TrimToSize();
        party.LeaderIndex = leader;
        return party;
    }

    /// <summary>Write the screen's roster and party assignments into the game's.</summary>
    public void CopyTo(CharacterRoster roster, Party party)
    {
        // The reset comes first so the characters land at the indices the slot numbers refer to.
        roster.Reset(new Party());
        roster.Characters.AddRange(Characters);
        for (var slot = 0; slot < 5; slot++)
        {
            roster.PartySlots[slot] = _slots[slot];
            if (_slots[slot] >= 0 && slot < party.Members.Count && party.Members[slot].IsPresent)
            {
                // KeepStored is handed the roster's own entry before the party member replaces it.
                roster.KeepStored(party.Members[slot], roster.Characters[_slots[slot]]);
                roster.Characters[_slots[slot]] = party.Members[slot];
            }
        }
    }
}
