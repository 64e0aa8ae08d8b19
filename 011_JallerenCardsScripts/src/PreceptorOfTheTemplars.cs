/*
 * Runs card 316, the preceptor. On the first visit it creates a fact (tag 1, fact 28), shows text
 * 0, adds combat flag 8, sets BattleMode and returns -3. On every later visit the fact is found,
 * and the card offers three replies that each show a text, set BattleMode and set c.Next to -2.
 */
using System;
using Jalleren.Core;
using Jalleren.Core.Events;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 316: the preceptor of the Templars.
/// </summary>
public sealed class PreceptorOfTheTemplars : Card
{
    private const int PreceptorPicture = 171;

    /// <summary>Event fact tag.</summary>
    private const int FactTag = 1;

    /// <summary>The fact that marks the fight done.</summary>
    private const int PreceptorFoughtFact = 28;

    public override int Number => 316;

    public override int Run(CardContext c)
    {
        Show(c, PreceptorPicture);
        // The fact is created before returning, so the fight setup runs only once while the fact
        // exists.
        if (!c.Events.FactAnywhere(FactTag, PreceptorFoughtFact))
        {
            c.Events.Create(-2, c.Here, 0,
                PreceptorFoughtFact, PreceptorFoughtFact, 0, 0, 99);
            c.Screen.Text(0);
            c.CombatFlags |= 8;
            c.BattleMode = 1;
            return -3;
        }
        c.Next = Number;
        var menu = Menu(c, 1, true);
        menu.Enable(0, 1, 2, 3);
        c.SetCardItems();
        c.SetCardSaints();
        Func<OptionHint> unknown = OptionHint.Saying("You can always encounter the unknown");
        var stay = new MenuLine(_ => ShowTheRoomAgain(c), unknown);
        return menu.Run(
            new MenuLine(_ => LastWords(c, 2), unknown),
            new MenuLine(_ => LastWords(c, 3), unknown),
            new MenuLine(_ => LastWords(c, 4), unknown),
            stay, stay, stay, stay, stay, stay, stay);
    }

    private static void LastWords(CardContext c, int text)
    {
        c.Screen.Text(text);
        // Each reply sets BattleMode to 1, just as the first visit does.
        c.BattleMode = 1;
        c.Next = -2;
    }

    private static void ShowTheRoomAgain(CardContext c)
    {
        c.Screen.Text(0);
        c.PassHours(0);
        c.Next = 98;
    }
}
