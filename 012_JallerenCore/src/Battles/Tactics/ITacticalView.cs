/*
 * Adds to the battle viewport the callbacks tactical battle code uses for sounds, messages, redraw
 * notices, furniture variants and loot windows; the bodied members do nothing by default.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Core.Battles.Tactics;

public interface ITacticalView : IBattleViewport
{
    int ScreenTileOf(int cell);
    void Sound(int n);
    void Message(int text, int ticks);
    void FarMessage(int text, int ticks);
    void Message(int text, int ticks, int member);
    void MemberMessage(int member, string text, int color);
    void RowChanged(int member);
    void MapChanged();
    FurnitureShape VaryFurniture(int tile, string set, int record);
    void OpenLoot(int member, List<ItemStack> list, Money money);
    void PanelFramesRedrawn() { }
    void OrderLetterDrawn() { }
    void FramesOfNobodyDrawn() { }
    void CombatModeLeft() { }
    void Recentre(int who) { }
    void SetUpScreenPlaces() { }
    bool KeepInView(int who) => false;
    /// <summary>
    /// Resume calls this with stages 0, 1, 2 and 3 in that order while it rebuilds a loaded battle.
    /// </summary>
    void SetUpTime(int stage) { }
}
