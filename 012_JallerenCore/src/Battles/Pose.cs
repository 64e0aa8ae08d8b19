namespace Jalleren.Core.Battles;

/// <summary>
/// The posture a combatant's animation shows; the save keeps it as a signed byte (combatant record
/// offset 24). No code reads the numbers, so they follow the order here. The fighting and hit
/// postures share one animation set (slot + 2) under both of their names.
/// </summary>
public enum Pose : sbyte
{
    Walking,
    Fighting,
    Hit,
    Dying,
    /// <summary>Set just before <c>SetPose</c> so that the posture counts as changed and its animation is loaded again.</summary>
    Reload,
    Step,
    StepBack,
    StepRear,
    MedUp,
    MeleeWeaponReady,
    DrawingWeapon = Fighting,
    GettingHit = Hit,
}
