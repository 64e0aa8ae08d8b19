namespace Jalleren.Simulation.Mods;

/// <summary>
/// The costs a chosen option (or an unconditioned page) carries: coin paid and the day's clock
/// moved forward (<c>DATIF_F++.DOC</c>'s "pfennigs and hours, spent"). Both may be negative —
/// inns that pay, prayers that repay.
/// </summary>
public sealed record CardEffects(int Pfennigs = 0, int Hours = 0)
{
   /// <summary>
   /// Shared zero-cost instance; by value equality a plain new CardEffects() equals it too.
   /// </summary>
   public static readonly CardEffects None = new();
}

/// <summary>
/// One answer on a page: <c>text</c>, its price in pfennigs (<c>-1</c> when none), the costs it
/// carries, and its target.
/// </summary>
public sealed record DataOption(string Text, int RequiresPfennigs, CardEffects Effects, CardTarget Next);

/// <summary>
/// One page of a chapter, read from a <c>*.TXT</c> block (<c>DATIF_F++.DOC</c>): its id, the block
/// it belongs to, the chance out of a hundred, the options, the page's costs, its target, where
/// it goes when its condition fails, and the cards that may not have shown before.
/// </summary>
public sealed record DataPage(
   string Id,
   int Block,
   int? Chance,
   IReadOnlyList<DataOption> Options,
   CardEffects Effects,
   CardTarget Next,
   CardTarget Otherwise)
{
   /// <summary>
   /// Not a constructor parameter, so it stays null unless an initializer sets it; page equality
   /// compares this list and Options by reference.
   /// </summary>
   public IReadOnlyList<int> PreviousCards { get; init; }
}
