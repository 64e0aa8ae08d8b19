namespace Jalleren.Core.Battles;

/// <summary>
/// What the end-of-battle rules (<see cref="BattleEnd"/>) ask of the running tactical battle:
/// loot, redraws, level switches and placing members again.
/// </summary>
public interface IBattleEndActions
{
    /// <summary>Gathers the loot of the fallen after a won fight.</summary>
    void LootAfterFight();

    /// <summary>Opens the loot for <paramref name="member"/>.</summary>
    void OpenLoot(int member);

    /// <summary>Redraws the field around <paramref name="member"/> (-1: the whole view).</summary>
    void RedrawAround(int member);

    /// <summary>The battle has left combat mode.</summary>
    void LeftCombatMode();

    /// <summary>Puts a member who has come round back on the field.</summary>
    void PlaceWokenMember(int member);

    /// <summary>Tidies the field after a victory.</summary>
    void VictoryCleanUp();

    /// <summary>Shows <paramref name="floor"/>.</summary>
    void SwitchLevel(int floor);
}
