namespace Jalleren.Core.Characters;

/// <summary>
/// The state of the character in a party slot or on the battlefield, as the record's status byte
/// holds it. 0 is an empty slot.
/// </summary>
public enum CharacterStatus
{
    /// <summary>No character (and no combatant) in the slot.</summary>
    Empty = 0,
    /// <summary>On their feet, fit to act.</summary>
    Able = 1,
    /// <summary>Down but alive: endurance gone, incapacitated until they wake.</summary>
    Unconscious = 2,
    /// <summary>Dead, or dying on the field.</summary>
    Dead = 3,
    /// <summary>Away from the party, or gone from the field.</summary>
    Away = 4,
}
