/*
 * Runs the card the game state names and moves the state to the card it returns. RunCard looks the
 * number up in the registry and falls back to UnknownCard, which says the card has no script and
 * returns the previous card. Unless the result is a battle code, FinishPass makes the run card
 * previous and the result current, then advances time.
 */
using System.Reflection;
using Jalleren.Cards;
using Jalleren.Core;
using Jalleren.Core.Rules;
using Jalleren.Core.Time;

namespace Jalleren.Simulation;

public sealed class CardDispatcher
{
    public const int OverlandMap = 12;
    public const int EndOfGame = 98;
    public const int QuitGame = -99;

    private readonly CardRegistry _cards;

    public CardDispatcher(params Assembly[] scriptAssemblies) : this(new CardRegistry(scriptAssemblies)) { }

    public CardDispatcher(CardRegistry cards)
    {
        _cards = cards;
    }

    public CardRegistry Cards => _cards;

    public int ScriptedCount => _cards.Count;

    public bool HasScript(int number) => _cards.Contains(number);

    public int RunCard(CardContext c)
    {
        GameState g = c.State;
        int number = g.CurrentCard;
        Card card = _cards.Find(number) ?? new UnknownCard(number);
        int next = card.Run(c);

        // A battle code leaves CurrentCard and PreviousCard unchanged and time not advanced; the
        // number only goes back to the caller.
        if (!IsBattle(next))
        {
            FinishPass(g, next);
        }

        return next;
    }

    // Leaving any card but the map clears the map's leave mode; the card just run becomes the previous one and time passes.
    public static void FinishPass(GameState state, int next)
    {
        if (state.CurrentCard != OverlandMap)
        {
            state.MapLeaveMode = 0;
        }

        state.PreviousCard = state.CurrentCard;
        state.CurrentCard = next;
        TimePassage.Advance(state, 0);
    }

    /// <summary>
    /// Battle codes are -2 through -6, so -1 and QuitGame (-99) count as ordinary cards.
    /// </summary>
    public static bool IsBattle(int card) => card <= -2 && card >= -6;
}

public sealed class UnknownCard : Card
{
    private readonly int _number;

    public UnknownCard(int number) => _number = number;

    public override int Number => _number;

    public override int Run(CardContext c)
    {
        CardInfo? info = CardTable.Find(_number);

        if (info is not CardInfo entry)
        {
            c.Screen.Tell($"Card {_number} is not in the card table.");
            return c.State.PreviousCard;
        }

        c.Screen.Show(entry.Name, PictureNames.Of(entry.Picture));
        c.Screen.Text(0, TextFrame.OnPicture);
        c.Screen.Tell($"{entry.Name} has no script.");
        return c.State.PreviousCard;
    }
}
