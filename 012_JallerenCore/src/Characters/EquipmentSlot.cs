namespace Jalleren.Core.Characters;

/// <summary>
/// The places a character carries equipment, numbered as the cards ask for them (0 the hand
/// weapon, 4 the missile weapon).
/// </summary>
public enum EquipmentSlot
{
    Weapon, VitalArmor, LimbArmor, Shield, MissileWeapon,
}
