/*
 * Offers each occupied party slot from 0 to 3 a fruit that adds 4 to Strength and to its maximum,
 * or a way to leave. On entry a type 4 fact tagged 7 is created before the menu runs, so it exists
 * whichever option is picked. Every option ends at card 12 with no current location.
 */
using System;
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Jalleren.Core.Events;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// cs room 175 - Schrat's magic fruit.
/// </summary>
public sealed class SchratsMagicFruit : Card
{
    /// <summary>
    /// cs room 175 - Schrat's magic fruit.
    /// </summary>
    public const int CardNumber = 175;
    private const int Picture = 125;
    private const int Strength = 1;

    /// <inheritdoc />
    public override int Number => CardNumber;

    /// <inheritdoc />
    public override int Run(CardContext c)
    {
        c.PlayMusic(37);
        Show(c, Picture);
        c.Next = CardNumber;
        c.Variables.Chosen[0] = 0;
        CardMenu menu = Menu(c, 0);
        menu.Enable(4);
        // An empty slot hides its option, so only occupied slots can eat. Option 4, which leaves
        // with text 2, is enabled without any condition.
        menu[0] = c.Status(0) == CharacterStatus.Empty ? OptionState.Hidden : OptionState.Enabled;
        menu[1] = c.Status(1) == CharacterStatus.Empty ? OptionState.Hidden : OptionState.Enabled;
        menu[2] = c.Status(2) == CharacterStatus.Empty ? OptionState.Hidden : OptionState.Enabled;
        menu[3] = c.Status(3) == CharacterStatus.Empty ? OptionState.Hidden : OptionState.Enabled;
        // With Chosen[0] reset to 0 above, Chosen holds 0 to 3 in order until a member eats.
        c.Variables.Chosen[1] = 1;
        c.Variables.Chosen[2] = 2;
        c.Variables.Chosen[3] = 3;
        c.Events.Create(-2, c.Here, 0, 28, 4, 0, 0, 9999, 0, 7);
        c.SetCardItems(Array.Empty<int>());
        c.SetCardSaints(Array.Empty<int>());
        return menu.Run(
            new MenuLine(() => EatTheFruit(c, 0), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => EatTheFruit(c, 1), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => EatTheFruit(c, 2), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => EatTheFruit(c, 3), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() =>
            {
                c.Screen.Text(2, TextFrame.OnPicture);
                c.State.CurrentLocation = -1;
                c.Next = 12;
            }, OptionHint.Saying("Success is assured.", -2)));
    }

    private static void EatTheFruit(CardContext c, int member)
    {
        c.Variables.Chosen[0] = member;
        // The maximum is raised before the current value, so if AddAttribute is capped by the
        // maximum, the 4 added points still fit.
        c.AddAttributeMaximum(member, Strength, 4);
        c.AddAttribute(member, Strength, 4);
        c.Screen.Text(1, TextFrame.OnPicture);
        c.State.CurrentLocation = -1;
        c.Next = 12;
    }
}
