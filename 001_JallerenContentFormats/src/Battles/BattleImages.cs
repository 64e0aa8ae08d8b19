/*
 * Fixed indices into a battle image set of Count entries, each one below Count.
 */
namespace Jalleren.Content.Formats.Battles;

public static class BattleImages
{
    /// <summary>
    /// Count is one past the highest usable index, so indices can run up to 200, two past LootPile
    /// at 198.
    /// </summary>
    public const int Count = 201;
    public const int PartyDamage = 0;
    public const int EnemyDamage = 43;
    public const int ScrollArrows = 86;
    public const int MemberCursor = 94;
    public const int TargetCursor = 95;
    public const int GroundBlocked = 96;
    public const int GroundFree = 97;
    public const int TargetBlocked = 98;
    public const int GroupFree = 99;
    public const int GroupBlocked = 100;
    public const int SingleFileFree = 101;
    public const int SingleFileBlocked = 102;
    /// <summary>
    /// Indices 103 to 112 have no named constant here.
    /// </summary>
    public const int NormalPointer = 113;
    public const int OrderPointer = 114;
    public const int Missiles = 115;
    public const int BigProjectile = 163;
    public const int BigProjectile2 = 164;
    public const int Bullet = 165;
    public const int Sparkles = 193;
    public const int LootPile = 198;
}
