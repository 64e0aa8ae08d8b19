/*
 * Card 62 runs the shared PlaceholderScene flow with message file "$Merch01".
 */
namespace Jalleren.Cards.Scripts;

public sealed class MerchantPlaceholder_Merch01 : PlaceholderScene
{
    public override int Number => 62;

    protected override string MessageFile => "$Merch01";
}
