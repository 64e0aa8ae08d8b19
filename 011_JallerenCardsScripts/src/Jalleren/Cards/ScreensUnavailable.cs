using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Cards;

/// <summary>
/// Stand-in screens for an interface with no graphics: every visit is
/// announced on the card screen and left without an effect, and a
/// battle counts as won.
/// </summary>
public sealed class ScreensUnavailable : IGameScreens
{
    private readonly ICardScreen screen;

    public ScreensUnavailable(ICardScreen screen)
    {
        this.screen = screen;
    }

    /// <summary>
    /// Only the name appears in the message. The shop number and categories have no effect.
    /// </summary>
    public void Barter(int shop, string name, long categories)
        => screen.Tell($"{name}: trading is not available here.");

    public void Camp(int mode) => screen.Tell("Camping is not available here.");

    public void Alchemy(int member, int place) =>
        screen.Tell("Alchemy is not available here.");

    public void ItemStore() =>
        screen.Tell("The item store is not available here.");

    public void CharacterSheet(int member) =>
        screen.Tell("The character sheet is not available here.");

    public void PartyInfo() =>
        screen.Tell("Party information is not available here.");

    /// <summary>
    /// The items and money are left as they were; nothing is taken or added.
    /// </summary>
    public void Loot(IList<ItemStack> items, Money money) =>
        screen.Tell("Loot is not available here.");

    /// <summary>
    /// The request is ignored entirely: no battlefield, groups or flags are read.
    /// </summary>
    public int Battle(BattleRequest request)
    {
        screen.Tell("Battles are not available here: you win.");
        // This is always 0, returned right after the player is told they win.
        return 0;
    }
}
