namespace Jalleren.Core.Battles.Generation;

/// <summary>
/// The mission's cross-battle statics.
/// </summary>
/// <remarks>
/// <see cref="LastLocation"/> and <see cref="ClearedLevels"/> persist
/// from one battle to the next within a session: when the location
/// changes, the cleared-floor count resets.
/// </remarks>
public sealed class BattlefieldMemory
{
    public int LastLocation { get; set; }

    /// <summary>
    /// Reset to zero by MarkPersistent when a persistent battle takes place at a location other
    /// than LastLocation.
    /// </summary>
    public int ClearedLevels { get; set; }

    public int BattlesFought { get; set; }
}
