/*
 * Screens a card can hand control to; only Battle returns a value, an int for a BattleRequest.
 */
using System.Collections.Generic;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Cards;

public interface IGameScreens
{
    void Barter(int shop, string name, long categories);
    void Camp(int mode);
    void Alchemy(int member, int place);
    void ItemStore();
    void CharacterSheet(int member);
    void PartyInfo();
    void Loot(IList<ItemStack> items, Money money);
    int Battle(BattleRequest request);
}
