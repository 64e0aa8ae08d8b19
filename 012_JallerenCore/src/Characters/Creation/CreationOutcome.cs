namespace Jalleren.Core.Characters.Creation;

/// <summary>What a command of character creation asks the screen to do next.</summary>
public enum CreationOutcome
{
    /// <summary>Nothing changed.</summary>
    None,
    /// <summary>Values on the page changed; redraw them.</summary>
    Changed,
    /// <summary>Ask for the character's name.</summary>
    EnterName,
    /// <summary>Ask for the character's nickname.</summary>
    EnterNickname,
    /// <summary>The character is complete.</summary>
    Finished,
    /// <summary>Creation was left without a character.</summary>
    Left,
    /// <summary>Another page is shown.</summary>
    NewStage,
}
