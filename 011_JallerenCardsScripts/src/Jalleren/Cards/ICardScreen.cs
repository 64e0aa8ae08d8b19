namespace Jalleren.Cards;

/// <summary>
/// What a card needs to be shown: a picture, text, options, the clock
/// and messages.
/// </summary>
public interface ICardScreen
{
    /// <summary>
    /// Paint a card's picture and name it.
    /// </summary>
    void Show(string cardName, string picture);

    /// <summary>
    /// Paint a picture.
    /// </summary>
    void ShowPicture(string picture);

    /// <summary>
    /// Show one of the text blocks.
    /// </summary>
    void Text(int block, TextFrame frame = TextFrame.OnPicture);

    /// <summary>
    /// Show the options of a block and wait for the choice.
    /// Returns the chosen index.
    /// </summary>
    int Choose(int block, IReadOnlyList<OptionState> options, System.Func<int, OptionHint>? hint = null);

    /// <summary>
    /// Tell a message, narrated by the given member (-2 for the whole
    /// party).
    /// </summary>
    void Tell(string message, int member = -2);

    /// <summary>
    /// Let the given number of hours pass.
    /// </summary>
    void PassTime(int hours);

    /// <summary>
    /// Show a card by name, keeping the last picture.
    /// </summary>
    void ShowWithTheLastPicture(string cardName) => Show(cardName, "");

    /// <summary>
    /// Name the card; without a picture the last one is kept.
    /// </summary>
    void NameTheCard(string cardName, string picture)
    {
        // A null picture goes through ShowWithTheLastPicture, so an implementation that overrides
        // that method decides what happens. By default, null and "" both end in Show(cardName,
        // "").
        if (picture == null)
        {
            ShowWithTheLastPicture(cardName);
            return;
        }
        Show(cardName, picture);
    }

    /// <summary>
    /// Reload the card a battle returned to.
    /// </summary>
    void ReloadAfterBattle() { }

    /// <summary>
    /// Reload the current card.
    /// </summary>
    void Reload() { }

    /// <summary>
    /// Show the option lines of a block.
    /// </summary>
    void OptionLines(int block) => Text(block, TextFrame.OnPicture);

    /// <summary>
    /// Choose with a second hint shown when the player is over an option.
    /// </summary>
    int Choose(int block, IReadOnlyList<OptionState> options,
        System.Func<int, OptionHint>? hint,
        System.Func<int, OptionHint>? popupHint)
        => Choose(block, options, hint);

    /// <summary>
    /// Choose, running <paramref name="afterOptions"/> before the choice
    /// is awaited.
    /// </summary>
    int Choose(int block, IReadOnlyList<OptionState> options,
        System.Func<int, OptionHint>? hint,
        System.Func<int, OptionHint>? popupHint,
        System.Action? afterOptions)
    {
        // This runs at most once per call, before the choice is awaited. A null action is skipped.
        afterOptions?.Invoke();
        // By default the four-argument Choose drops popupHint, so unless it is overridden, only
        // hint reaches the screen.
        return Choose(block, options, hint, popupHint);
    }

    /// <summary>
    /// Choose from options on the last layout.
    /// </summary>
    int ChooseOnLastLayout(IReadOnlyList<OptionState> options,
        System.Func<int, OptionHint>? hint,
        System.Func<int, OptionHint>? popupHint)
        => Choose(0, options, hint, popupHint);

    /// <summary>
    /// Show a timed message for the given number of ticks.
    /// </summary>
    void ShowMessage(string text, int ticks) => Tell(text, -2);
}
