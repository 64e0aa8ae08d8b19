namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 78 — placeholder scene that plays its message file.
/// </summary>
public sealed class SoldiersPlaceholder_Soldi01 : PlaceholderScene
{
    public override int Number => 78;
    /// <summary>
    /// Besides its number, this card supplies only the message file it plays.
    /// </summary>
    protected override string MessageFile => "$Soldi01";
}
