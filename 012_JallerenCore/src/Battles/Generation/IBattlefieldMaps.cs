namespace Jalleren.Core.Battles.Generation;

/// <summary>
/// The prepared battlefield maps the generators load by member name (e.g. <c>icity.600</c>).
/// </summary>
public interface IBattlefieldMaps
{
    /// <summary>The level stored under <paramref name="member"/>.</summary>
    BattlefieldLevel Load(string member);
}
