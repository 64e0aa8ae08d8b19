/*
 * Card 66 runs the shared PlaceholderScene flow with message file "$Pharm01".
 */
namespace Jalleren.Cards.Scripts;

public sealed class ApothecaryPlaceholder_Pharm01 : PlaceholderScene
{
    public override int Number => 66;

    protected override string MessageFile => "$Pharm01";
}
