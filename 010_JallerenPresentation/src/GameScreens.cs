using Jalleren.Cards;
using Jalleren.Content;
using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Presentation;

/// <summary>
/// The first-cut <see cref="IGameScreens"/> implementation: the purpose-built commerce screens, served out of one <see cref="BuySellPage"/>.
/// Every other group is not built yet and so falls through to the other screens.
/// </summary>
public sealed class GameScreens : IGameScreens
{
    private readonly BuySellPage _page;
    private readonly GameState _state;
    private readonly IGameScreens _others;
    /// <summary>
    /// Built once and reused across calls, unlike the barter and loot screens, which are built
    /// fresh for each call.
    /// </summary>
    private readonly ItemStoreScreen _itemStore;

    public GameScreens(GameUi ui, PartyPanel panel, GameState state, IGameScreens others)
    {
        _page = new BuySellPage(ui, panel);
        _state = state;
        _others = others;
        // Receives this object, not the other screens, as its screens.
        _itemStore = new ItemStoreScreen(_page, state, this);
    }

    public void Barter(int shop, string name, long categories) =>
        new BarterScreen(_page, _state, this, shop, name, categories).Run();

    public void ItemStore() => _itemStore.Run();

    public void Loot(IList<ItemStack> items, Money money) =>
        new LootScreen(_page, _state, items) { CannotView = CannotView }.Run(money);

    /// <summary>The visibility gate asked before granting a loot entry, by member index; <c>null</c> lets
    /// every party member see.</summary>
    public Func<int, bool>? CannotView { get; set; }

    public void Camp(int mode) => _others.Camp(mode);

    public void Alchemy(int member, int place) => _others.Alchemy(member, place);

    /// <summary>Shows a member's character sheet, by member index; <c>null</c> falls through to the other screens.</summary>
    public Action<int>? Sheet { get; set; }

    public void CharacterSheet(int member)
    {
        // A set Sheet takes over completely; the other screens are asked only when it is null.
        if (Sheet is { } sheet) sheet(member);
        else _others.CharacterSheet(member);
    }

    public void PartyInfo() => _others.PartyInfo();

    public int Battle(BattleRequest request) => _others.Battle(request);
}
