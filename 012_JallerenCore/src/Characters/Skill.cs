namespace Jalleren.Core.Characters;

/// <summary>
/// A character's nineteen skills, numbered as the record stores them and as
/// <see cref="Rules.MemberRules.SkillNames"/> lists them.
/// </summary>
public enum Skill
{
    EdgedWeapons, ImpactWeapons, FlailWeapons, Polearms, ThrownWeapons, Bows, MissileDevices,
    Alchemy, Religion, Virtue, SpeakCommon, SpeakLatin, ReadWrite, Healing,
    Artifice, Stealth, Streetwise, Riding, Woodwise,
}
