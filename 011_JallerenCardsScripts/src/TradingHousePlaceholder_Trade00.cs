/*
 * Card 63 runs the shared PlaceholderScene flow with message file "$Trade00".
 */
namespace Jalleren.Cards.Scripts;

public sealed class TradingHousePlaceholder_Trade00 : PlaceholderScene
{
    public override int Number => 63;

    protected override string MessageFile => "$Trade00";
}
