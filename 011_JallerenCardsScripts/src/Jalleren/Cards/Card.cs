namespace Jalleren.Cards;

/// <summary>
/// One event card: its number in the card table and the script that runs it. The dispatcher
/// finds the cards by this base and runs them through a <see cref="CardContext"/>.
/// </summary>
public abstract class Card
{
    /// <summary>
    /// The card's number in <see cref="CardTable"/>.
    /// </summary>
    public abstract int Number { get; }

    /// <summary>
    /// Run the card; returns the number of the next card.
    /// </summary>
    public abstract int Run(CardContext c);

    /// <summary>
    /// The card's message-file name from the card table; blank for a number without one.
    /// </summary>
    public virtual string Name => CardTable.Find(Number)?.Name ?? "";

    /// <summary>
    /// Paint a picture, chosen by number, without naming the card.
    /// </summary>
    public static void ShowPicture(CardContext c, int picture) => c.Screen.ShowPicture(PictureNames.Of(picture));

    /// <summary>
    /// Paint the card's picture, chosen by number, and name the card.
    /// </summary>
    protected void Show(CardContext c, int picture) => c.Screen.Show(Name, PictureNames.Of(picture));

    /// <summary>
    /// The card's option menu: it runs while the next card stays this one, starts on the given
    /// text block (null keeps the block as it is), shares the option lines that
    /// <see cref="OptionFlagCopies"/> lists for this card and, for the cards in
    /// <see cref="OptionsBlockCards"/>, works on the context's options block.
    /// </summary>
    protected CardMenu Menu(CardContext c, int? block = 0, bool resetsHandlers = true)
    {
        var (copied, stale) = OptionFlagCopies.Of(GetType().Name);
        return new CardMenu(c, Number, block, copied, stale, resetsHandlers, OptionsBlockCards.Binds(GetType().Name));
    }
}
