namespace Jalleren.Core.Characters;

/// <summary>
/// A character's seven attributes, numbered as the record stores them (End, Str, Agl, Per, Int,
/// Chr, DF). Files that also see <see cref="System.Attribute"/> alias this one.
/// </summary>
public enum Attribute
{
    Endurance, Strength, Agility, Perception, Intelligence, Charisma, DivineFavor,
}
