namespace Jalleren.Core.Battles;

/// <summary>
/// What a combatant is doing, as bits of the action word the battle keeps and the save stores
/// (combatant record offset 16). The numbers are those the orders code tests: 0x02 marks a melee
/// attack (the stance bits beside it say which), 0x80 a missile, 0x100 a thrown item, 0x400 a
/// place order; the attack orders ascend in the order <c>AttackOrders</c> lists them, with the
/// bits 0x01BE that <c>LeaveOrderMode</c> masks. Walk takes the one low bit no test names.
/// </summary>
[Flags]
public enum CombatAction
{
    None = 0,
    Walk = 0x01,
    Melee = 0x02,
    Berserk = 0x04,
    Vulnerable = 0x08,
    Standard = 0x10,
    Parry = 0x20,
    Missile = 0x80,
    /// <summary>A missile order seen as loading the weapon: the orders code tests it beside UseItem where the others test 0x80.</summary>
    Load = Missile,
    UseItem = 0x100,
    Place = 0x400,
    BerserkAttack = Melee | Berserk,
    VulnerableAttack = Melee | Vulnerable,
    StandardAttack = Melee | Standard,
    ParryAttack = Melee | Parry,
}
