namespace Jalleren.Core.Characters.Creation;

/// <summary>
/// The page of character creation being shown, in the order a character passes through them;
/// its number is kept in the creation record's word 12.
/// </summary>
public enum CreationStage
{
    NameAndSex, FamilyBackground, ChildhoodAttributes, Occupation, OccupationSkills,
}
