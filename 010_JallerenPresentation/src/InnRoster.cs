using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Characters.Creation;
using Jalleren.Core.Rules;

namespace Jalleren.Presentation;

/// <summary>What the roster's add/remove button did.</summary>
public enum InnRosterChange
{
    /// <summary>The selected record is not in the party and could not join it: nothing changed.</summary>
    NothingToRemove,
    /// <summary>The selected record left the party.</summary>
    Removed,
    /// <summary>The selected record joined the party.</summary>
    Added,
}

/// <summary>
/// The rules behind the buttons of <see cref="PartyRosterScreen"/>, over the game's own roster: the
/// list of records (in the inn, those staying in this town and the party's own), who joins and who
/// leaves (<see cref="PartyRules"/>), and the shield, figure and colours of a member. The screen's
/// row table is <see cref="PartyMenuState"/>: <c>Rows</c> holds each listed row's roster entry,
/// <c>Count</c> how many rows there are.
/// </summary>
public static class InnRoster
{
    /// <summary>The caller word of the inn; the roster opened from elsewhere lists every record.</summary>
    const int Inn = 2;

    /// <summary>Moves the highlight one row up, from the first row to the last.</summary>
    public static void SelectPrevious(PartyMenuState menu) =>
        menu.Selected = menu.Selected <= 0 ? Math.Max(0, menu.Count - 1) : menu.Selected - 1;

    /// <summary>Moves the highlight one row down, from the last row to the first.</summary>
    public static void SelectNext(PartyMenuState menu) =>
        menu.Selected = menu.Selected + 1 >= menu.Count ? 0 : menu.Selected + 1;

    /// <summary>
    /// The party slot of the selected record, or -1 when it is not in the party. When its figure can
    /// be drawn, the member's own colours are put up for it.
    /// </summary>
    public static int FigureSlot(GameState state, PartyMenuState menu, bool inRange)
    {
        int slot = SelectedSlot(state, menu);
        if (slot >= 0 && inRange) menu.Colours.Load(state.Party.Slot(slot).ImagePalette);
        return slot;
    }

    /// <summary>
    /// Takes the selected record out of the party, or brings it in at the first free slot with the
    /// first figure and the inn's starting colours. A full party takes no one.
    /// </summary>
    public static (InnRosterChange Change, int Slot) AddOrRemove(GameState state, PartyMenuState menu, IReadOnlyList<string> images)
    {
        int character = SelectedCharacter(menu);
        if (character < 0) return (InnRosterChange.NothingToRemove, -1);
        int slot = PartyRules.SlotOfCharacter(state, character);
        if (slot >= 0)
        {
            PartyRules.RemoveFromParty(state, slot);
            return (InnRosterChange.Removed, slot);
        }
        slot = PartyRules.AddFromRoster(state, character);
        if (slot < 0) return (InnRosterChange.NothingToRemove, -1);
        var member = state.Party.Slot(slot);
        if (images.Count > 0) member.Image = images[0];
        menu.Image = 0;
        for (var shade = 0; shade < PortraitColours.InnStartPalette.Count; shade++)
            member.ImagePalette[shade] = PortraitColours.InnStartPalette[shade];
        menu.Colours.Load(member.ImagePalette);
        return (InnRosterChange.Added, slot);
    }

    /// <summary>A character just made at the inn joins the roster, staying in this town.</summary>
    public static void AddNew(GameState state, Character character)
    {
        character.RosterLocation = state.CurrentLocation;
        state.Roster.Characters.Add(character);
    }

    /// <summary>Steps the selected member's shield letter on, from O back to A; the slot, or -1 for a record outside the party.</summary>
    public static int NextShield(GameState state, PartyMenuState menu)
    {
        int slot = SelectedSlot(state, menu);
        if (slot < 0) return -1;
        var member = state.Party.Slot(slot);
        member.ShieldLetter = member.ShieldLetter + 1 >= 'P' ? 'A' : (char)(member.ShieldLetter + 1);
        return slot;
    }

    /// <summary>Gives the selected member the next figure, after the last the first; the slot, or -1 for a record outside the party.</summary>
    public static int NextImage(GameState state, PartyMenuState menu, IReadOnlyList<string> images)
    {
        int slot = SelectedSlot(state, menu);
        if (slot < 0 || images.Count == 0) return -1;
        if (++menu.Image >= images.Count) menu.Image = 0;
        state.Party.Slot(slot).Image = images[menu.Image];
        return slot;
    }

    /// <summary>Moves one group of the selected member's colours (key 1 to 3) on; the slot, or -1 for a record outside the party.</summary>
    public static int CycleColour(GameState state, PartyMenuState menu, int key)
    {
        int slot = SelectedSlot(state, menu);
        if (slot < 0) return -1;
        var member = state.Party.Slot(slot);
        menu.Colours.Cycle(key, member.Image, member.ImagePalette);
        return slot;
    }

    /// <summary>
    /// Fills the row table and lists its rows: in the inn the records staying in this town and the
    /// party's members, elsewhere every record, up to the table's length; a member is marked. The
    /// highlight is kept on a row.
    /// </summary>
    public static IEnumerable<(int Row, Character Record, bool Marked)> List(GameState state, PartyMenuState menu, int callerWord)
    {
        state.Roster.Reconcile(state.Party);
        var characters = state.Roster.Characters;
        var rows = new List<(int Row, Character Record, bool Marked)>();
        for (int entry = 0; entry < characters.Count && rows.Count < PartyMenuState.RowTableLength; entry++)
        {
            bool member = Array.IndexOf(state.Roster.PartySlots, entry) >= 0;
            if (callerWord == Inn && !member && characters[entry].RosterLocation != state.CurrentLocation) continue;
            menu.Rows[rows.Count] = entry;
            rows.Add((rows.Count, characters[entry], member));
        }
        menu.Count = rows.Count;
        menu.Selected = Math.Clamp(menu.Selected, 0, Math.Max(0, rows.Count - 1));
        return rows;
    }

    /// <summary>The party slot whose figure the preview shows: the selected record's, or -1.</summary>
    public static int PreviewSlotOfRow(GameState state, PartyMenuState menu) => SelectedSlot(state, menu);

    /// <summary>The roster entry of the selected row, or -1.</summary>
    static int SelectedCharacter(PartyMenuState menu) =>
        menu.Selected >= 0 && menu.Selected < menu.Count ? menu.Rows[menu.Selected] : -1;

    /// <summary>The party slot of the selected row's record, or -1.</summary>
    static int SelectedSlot(GameState state, PartyMenuState menu) =>
        SelectedCharacter(menu) is var character and >= 0 ? PartyRules.SlotOfCharacter(state, character) : -1;
}
