namespace Jalleren.Cards;

/// <summary>
/// A hint shown with an option: a chance, a message and the member it
/// names.
/// </summary>
public readonly record struct OptionHint(int Chance, string Message, int Member = OptionHint.WholeParty)
{
    /// <summary>
    /// This is the same -2 that ICardScreen.Tell takes as its default narrator.
    /// </summary>
    public const int WholeParty = -2;

    /// <summary>
    /// A chance of -1 goes with a message-only hint. ChanceOf gives the percent with an empty
    /// message.
    /// </summary>
    public static OptionHint Say(string message, int member = WholeParty)
        => new OptionHint(-1, message, member);

    public static OptionHint ChanceOf(int chance, int member = WholeParty)
        => new OptionHint(chance, "", member);

    public bool ChanceUnset { get; init; }

    public static OptionHint UnsetChance(int otherwise, int member)
        => new OptionHint(otherwise, "", member) { ChanceUnset = true };

    public static System.Func<OptionHint> Saying(string message, int member = WholeParty)
    {
        // The hint is built once, so the returned function gives the same value on every call.
        var hint = Say(message, member);
        return () => hint;
    }
}
