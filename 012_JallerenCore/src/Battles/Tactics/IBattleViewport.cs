/*
 * Camera position and per-combatant view checks; HasHotSpot defaults to true and LoggedSprites to
 * 0.
 */
namespace Jalleren.Core.Battles.Tactics;

public interface IBattleViewport
{
    int CameraX { get; }
    int CameraY { get; }

    bool CombatantInView(int i);

    bool HasHotSpot(int i) => true;

    int LoggedSprites => 0;
}
