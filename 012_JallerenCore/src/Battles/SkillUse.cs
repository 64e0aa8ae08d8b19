namespace Jalleren.Core.Battles;

/// <summary>
/// The skills a party member used in a battle, kept as bits of one byte (variables offset 5863,
/// low seven bits). The numbers are those the masks of <see cref="BattleEnd"/> clear: a hit clears
/// its own bit and the plain use's bit.
/// </summary>
[Flags]
public enum SkillUse
{
    HandWeapon = 0x01,
    Missile = 0x02,
    Thrown = 0x04,
    HandWeaponHit = 0x08,
    MissileHit = 0x10,
    ArtificeSucceeded = 0x20,
    ArtificeTried = 0x40,
}
