namespace Jalleren.Simulation.Mods;

/// <summary>
/// Where a card's pages can go next (<c>DATIF_F++.DOC</c>): back to the page the current text was
/// built on, or to a named page, a referenced card, or the card's original block.
/// </summary>
public abstract record CardTarget
{
   /// <summary>
   /// Records compare by value, so two targets naming the same page or card are equal and work as
   /// keys.
   /// </summary>
   public sealed record Page(string Id) : CardTarget;

   public sealed record Card(int Number) : CardTarget;

   /// <summary>The original block the card was read from.</summary>
   public sealed record Original : CardTarget;

   /// <summary>The page the current text was built on.</summary>
   public sealed record Previous : CardTarget;
}
