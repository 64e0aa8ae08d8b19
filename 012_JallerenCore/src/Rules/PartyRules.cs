using Jalleren.Core.Characters;
using Jalleren.Core.Events;
using Jalleren.Core.World;

namespace Jalleren.Core.Rules;

/// <summary>Recruitment, roster rotation, away-status, battle-seed, and
/// post-battle refresh rules.</summary>
public static class PartyRules
{
    /// <summary>Recruit a new member: the first empty slot gets a fresh
    /// 25-year-old with fixed attributes and skills, a random shield
    /// letter and a starting kit, and a hireling event is scheduled.
    /// Returns the slot, or -1 if full.</summary>
    public static int AddMember(GameState s, string name, string shortName, string image, int hours, int term)
    {
        // Only slots 0..4 are searched; FirstOrDefault's -1 default is what makes a full party
        // return -1.
        var party = s.Party;
        var slot = Enumerable.Range(0, 5).FirstOrDefault(i => !party.Slot(i).IsPresent, -1);
        if (slot == -1)
            return -1;

        // The slot's previous occupant, or the spare record, donates the palette, the weapon
        // qualities and the record bytes. It may be null, and each use falls back.
        var vacatedSlot = slot < party.Members.Count ? party.Members[slot] : party.SpareRecord(slot);
        var member = new Character
        {
            Name = name,
            ShortName = shortName,
            Status = CharacterStatus.Able,
            Age = 25,
            Image = image,
        };
        if (vacatedSlot is not null)
            member.ImagePalette = vacatedSlot.ImagePalette.ToArray();
        // Maximums and current attributes get the same values, so a recruit starts at full
        // attributes.
        new[] { 37, 34, 31, 29, 32, 34, 99 }.CopyTo(member.AttributeMaximums, 0);
        new[] { 37, 34, 31, 29, 32, 34, 99 }.CopyTo(member.Attributes, 0);
        new[] { 59, 21, 0, 57, 23, 0, 46, 11, 15, 36, 51, 0, 0, 16, 59, 52, 48, 40, 31 }.CopyTo(member.Skills, 0);
        member.ShieldLetter = (char)('A' + s.Random.Below(15));
        member.Encumbrance = 10;
        member.VitalArmor = new EquippedItem(-1, 25);
        member.LimbArmor = new EquippedItem(-1, 25);
        member.Shield = new EquippedItem(-1, 25);
        // Only the two weapon slots inherit the previous occupant's quality. Armour and shield
        // always start at quality 25.
        member.Weapon = new EquippedItem(-1, (byte)(vacatedSlot?.Weapon.Quality ?? 0));
        member.MissileWeapon = new EquippedItem(-1, (byte)(vacatedSlot?.MissileWeapon.Quality ?? 0));
        var donor = vacatedSlot?.OriginalRecord;
        // Bytes 24..78 are written below, so a donor record is reused only if it is longer than 78
        // bytes. Otherwise a zeroed 128-byte record is used.
        var record = donor is { Length: > 78 } ? (byte[])donor.Clone() : new byte[128];
        record[24] = 0xFF;
        record[25] = record[26] = record[27] = 0;
        record[28] = (byte)slot;
        record[74] = 0xFF;
        record[77] = 5;
        record[78] = 4;
        member.OriginalRecord = record;
        // Members may be shorter than the slot index. It is padded with the party's slot records
        // so that the slot can be assigned.
        while (party.Members.Count <= slot)
            party.Members.Add(party.Slot(party.Members.Count));
        party.Members[slot] = member;
        // The fresh-recruit kit: item type 44 at quality 10, item types
        // 51 and 3 at quality 15.
        Inventory.AddWithQuality(s, slot, 44, 10);
        Inventory.AddWithQuality(s, slot, 51, 15);
        Inventory.AddWithQuality(s, slot, 3, 15);
        // The kit must be added before this, so the stored copy includes it.
        s.Roster.KeepStored(member, member.Copy());

        s.Events.Create(-2, s.CurrentLocation, 0, 67, slot, term, 5, hours, 1, 0);
        // Recounted from every event 67, not incremented, so the count also reflects terms ended
        // elsewhere.
        s.HirelingCount = s.Events.Count(67);
        return slot;
    }

    /// <summary>Every hireling event (67) whose value is the ending term
    /// is replaced by an event 71 (10096:117A).</summary>
    public static void EndTerms(GameState s, int term)
    {
        var events = s.Events;
        // The replacement is an event 71, so this scan for 67 never revisits what it creates.
        for (var i = events.Next(67, 0); i != -1; i = events.Next(67, i + 1))
        {
            var e = events[i];
            if (e.Value != term)
                continue;
            events.Create(-2, s.CurrentLocation, 0, 71, e.Type, e.Type, 0, 9999, 0, 0);
            events.Free(i);
        }
    }
    /// <summary>
    /// Materialised with ToList so the list is fixed before callers change statuses while looping
    /// over it.
    /// </summary>
    private static IEnumerable<int> Away(GameState s) => Enumerable.Range(0, s.Party.Members.Count)
        .Where(i => s.Party.Members[i].Status == CharacterStatus.Away).ToList();

    /// <summary>Every away slot gets an event 77 for its roster
    /// character and leaves the party. Returns how many.</summary>
    public static int ReportAway(GameState s)
    {
        var reported = 0;
        for (var i = 0; i < 5; i++)
            if (s.Party.Slot(i).Status == CharacterStatus.Away)
            {
                // The roster character is read before RemoveFromParty, because leaving clears the
                // slot's roster mapping.
                s.Events.CreateHere(77, CharacterInSlot(s, i), 8760);
                RemoveFromParty(s, i);
                reported++;
            }
        return reported;
    }

    /// <summary>The roster character in a party slot, or -1.</summary>
    public static int CharacterInSlot(GameState s, int slot)
    {
        // Reconciled first so the slot mapping matches the current party. A negative or
        // out-of-range slot gives -1.
        s.Roster.Reconcile(s.Party);
        if (slot < 0 || slot >= s.Roster.PartySlots.Length)
            return -1;
        return s.Roster.PartySlots[slot];
    }

    /// <summary>The party slot of a roster character, or -1.</summary>
    public static int SlotOfCharacter(GameState s, int character)
    {
        s.Roster.Reconcile(s.Party);
        return Array.IndexOf(s.Roster.PartySlots, character);
    }

    /// <summary>Take a member out of the party: the leadership passes to
    /// another able member, the slot is emptied and the leaver stays at
    /// the current location.</summary>
    public static void RemoveFromParty(GameState s, int slot)
    {
        var party = s.Party;
        slot = party.Resolve(slot);
        if (party.LeaderIndex == slot)
        {
            // Leadership goes to the first other able member. If there is none, LeaderIndex is
            // left pointing at the emptied slot.
            for (var i = 0; i < party.Members.Count; i++)
                if (party.Members[i].Status == CharacterStatus.Able && i != slot)
                {
                    party.LeaderIndex = i;
                    break;
                }
        }

        s.Roster.Reconcile(party);
        // The roster character and its stored record are captured before LeaveParty clears the
        // mapping.
        var character = slot >= 0 && slot < s.Roster.PartySlots.Length ? s.Roster.PartySlots[slot] : -1;
        var stored = character >= 0 && character < s.Roster.Characters.Count ? s.Roster.StoredRecord(character) : null;
        s.Roster.LeaveParty(slot);
        if (slot >= 0 && slot < party.Members.Count)
        {
            var member = party.Members[slot];
            // The departing object keeps Away if it had it, so it can still be found as away
            // through the roster.
            if (member.Status != CharacterStatus.Away)
                member.Status = CharacterStatus.Empty;
            member.RosterLocation = s.CurrentLocation;
            // The slot gets a separate Empty copy, so the departing object held by the roster is
            // no longer shared with the party list.
            var emptied = member.Copy();
            emptied.Status = CharacterStatus.Empty;
            party.Members[slot] = emptied;
            s.Roster.MarkOffRoster(emptied);
            if (!s.Behaviour.FixLeavingMemberRecordTail && stored is not null &&
                !ReferenceEquals(stored, member) && ReferenceEquals(s.Roster.Characters[character], member))
                member.KeepRecordTail(stored);
        }
        party.TrimToSize();
    }

    /// <summary>Bring a roster character into the first free party slot
    /// as an able member. Returns the slot, or -1.</summary>
    public static int AddFromRoster(GameState s, int character)
    {
        var party = s.Party;
        s.Roster.Reconcile(party);
        // The first -1 entry in PartySlots is the free slot. The slot is claimed only after the
        // character index is checked.
        var slot = Array.IndexOf(s.Roster.PartySlots, -1);
        if (slot < 0 || character < 0 || character >= s.Roster.Characters.Count)
            return -1;

        s.Roster.PartySlots[slot] = character;
        var member = s.Roster.Characters[character];
        // The same object must not sit in two party slots, so a copy of its stored record is used
        // instead.
        if (party.Members.Any(m => ReferenceEquals(m, member)))
        {
            member = s.Roster.StoredRecord(character).Copy();
            s.Roster.KeepSecondSlot(member, character);
        }
        // The stored copy is taken before the status becomes Able, so it keeps the character's
        // earlier status.
        s.Roster.KeepStored(member, member.Copy());
        member.Status = CharacterStatus.Able;
        var previous = slot < party.Members.Count ? party.Members[slot] : party.SpareRecord(slot);
        if (previous is not null)
        {
            member.Image = previous.Image;
            // The palette is copied, not shared, with the slot's previous record. With no previous
            // record the image is blank and the palette is zeroed at the same length.
            member.ImagePalette = previous.ImagePalette.ToArray();
        }
        else
        {
            member.Image = "";
            member.ImagePalette = new byte[member.ImagePalette.Length];
        }
        while (party.Members.Count <= slot)
            party.Members.Add(party.Slot(party.Members.Count));
        party.Members[slot] = member;
        party.TrimToSize();
        return slot;
    }

    /// <summary>Every away member rejoins and loses their inventory.
    /// Returns how many.</summary>
    public static int RejoinAway(GameState s)
    {
        var rejoined = 0;
        foreach (var i in Away(s))
        {
            s.Party.Members[i].Status = CharacterStatus.Able;
            Inventory.Lose(s, i);
            rejoined++;
        }
        return rejoined;
    }
    /// <summary>Seed for this battle: -2 = the current location (plus the
    /// party seed unless the fix is on), -1 = random 0..999; the party
    /// seed is then added. (10AFB:0B70.)</summary>
    public static int BattleSeed(GameState s, int seed)
    {
        // A seed of -2 uses the location, -1 a random draw, and any other value is used as given.
        // The party seed is then added in every case.
        if (seed == -2)
            seed = s.Behaviour.FixBattleSeed
                ? s.CurrentLocation
                : s.Party.Seed + s.CurrentLocation;
        else if (seed == -1)
            seed = s.Random.Below(1000);
        // Truncated to 16 bits: a total of 40000 returns -25536.
        return unchecked((short)(seed + s.Party.Seed));
    }

    /// <summary>After battles: dead slots are emptied and deleted; every
    /// other member that is neither empty nor away becomes able.</summary>
    public static void AfterBattle(GameState s, Action<int> delete)
    {
        // This pass must come before the next one; otherwise dead members would be made able. Only
        // slots 0..4 are checked, and the status is set to Empty before delete runs.
        for (var i = 0; i < 5; i++)
            if (i < s.Party.Members.Count && s.Party.Members[i].Status == CharacterStatus.Dead)
            {
                s.Party.Members[i].Status = CharacterStatus.Empty;
                delete(i);
            }

        foreach (var m in s.Party.Members)
            if (m.Status is not (CharacterStatus.Empty or CharacterStatus.Away))
                m.Status = CharacterStatus.Able;
    }
}
