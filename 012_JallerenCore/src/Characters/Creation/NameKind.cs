namespace Jalleren.Core.Characters.Creation;

/// <summary>The kind of name <see cref="RandomNames.Make"/> draws, numbered as the cards' name kinds.</summary>
public enum NameKind
{
    Man, Woman, PatricianMan, PatricianWoman, ManFirstNameOnly,
}
