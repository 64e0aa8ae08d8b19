
namespace Jalleren.Cards.Scripts
{
    /// <summary>Placeholder scene that shows its message file.</summary>
    public sealed class TradingHousePlaceholder_Trade01 : PlaceholderScene
    {
        /// <summary>
        /// Only the card number and message file differ; the base class supplies the scene.
        /// </summary>
        public override int Number => 64;
        protected override string MessageFile => "$Trade01";
    }

    /// <summary>Placeholder scene that shows its message file.</summary>
    public sealed class FuggerHousePlaceholder_Fugge01 : PlaceholderScene
    {
        public override int Number => 68;
        protected override string MessageFile => "$Fugge01";
    }
}
