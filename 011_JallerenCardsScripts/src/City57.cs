/*
 * Cards 188–191 cover city politics. Card 191 answers gossip questions by filling Support and
 * Conditions, then showing a text. Cards 189 and 190 set up the arrest and the uprising. When
 * their tag-2 fact value doesn't match, they show a text chosen by facts 36 and 37; those facts
 * are written by their own refusal options and by desertion on card 186. Card 188 picks a menu
 * Block from the previous card and the city's query 41, and one option reshapes the menu in place.
 */
using System;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Gossip about the city's factions and buildings.
/// </summary>
public sealed class CityPoliticsGossip : Card
{
    private const int Picture = 0;

    /// <inheritdoc />
    public override int Number => 191;

    /// <inheritdoc />
    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;
        CardMenu menu = Menu(c);
        // Option 0 isn't enabled. Options 3 and 4 set Next to 191, which it already holds, and
        // options 5–8 do nothing.
        menu.Enable(1, 2, 3, 4, 5, 6, 7, 8, 9);
        // Each question gives Ask a text number, (group, guild) pairs and building queries. Only
        // the first two pass more than one building.
        return menu.Run(
            new MenuLine(() => Ask(
                c,
                3,
                [
                    (0, 2), (1, 4), (2, 16), (3, 8), (4, 32), (5, 64)
                ],
                [4, 5, 7, 6, 8])),
            new MenuLine(() => Ask(
                c,
                1,
                [(1, 1), (2, 8192), (3, 16384), (4, -32768), (5, 4096)],
                [14, 12, 13])),
            new MenuLine(() => Ask(c, 2, [(2, 2048), (3, 1024)], [28])),
            new MenuLine(() => c.Next = 191),
            new MenuLine(() => c.Next = 191),
            new MenuLine(() => { }),
            new MenuLine(() => { }),
            new MenuLine(() => { }),
            new MenuLine(() => { }),
            new MenuLine(() =>
            {
                // Option 9 is the only way out: it spends an hour and returns to ReturnCard.
                c.PassHours(1);
                c.Next = c.ReturnCard;
            }));
    }

    private static void Ask(CardContext c, int text, (int Group, int Guild)[] groups, int[] buildings)
    {
        // Conditions is cleared so flags from an earlier question don't carry over. Support is not
        // cleared, so groups not listed keep their earlier values.
        Array.Clear(c.Variables.Conditions, 0, c.Variables.Conditions.Length);
        foreach ((int group, int guild) in groups)
            c.Support[group] = c.SideOf(guild);
        // Conditions[i] becomes true when the i-th building query is nonzero, so Conditions needs
        // at least as many entries as the longest buildings array, which is 5.
        for (int i = 0; i < buildings.Length; i++)
        {
            if (c.HereQuery(buildings[i]) != 0)
                c.Variables.Conditions[i] = true;
        }
        c.Screen.Text(text, TextFrame.OnPicture);
        c.Next = 191;
    }
}

/// <summary>
/// Arrest of known rebel leaders.
/// </summary>
public sealed class RebelLeadersArrested : Card
{
    private const int Picture = 0;
    private const int RebelsTag = 2;

    /// <inheritdoc />
    public override int Number => 189;

    /// <inheritdoc />
    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;
        c.EventHere(62, 720);
        c.RandomName(c.City.Ordinal + 22, 2);
        c.RandomName(c.City.Ordinal + 35, 1, 1);

        CardMenu menu = Menu(c);
        menu.Enable(0, 1);
        // A fact value of 1 lets the menu run with Block 1 when the previous card was 6 or 8, and
        // 0 otherwise. Any other value shows text 4 if fact 36 holds (written by Betray), text 3
        // if fact 37 holds (written by HangBack or by desertion on card 186), and text 5
        // otherwise.
        if (c.Events.FactValue(RebelsTag, 0, c.Here) == 1)
        {
            int previous = c.State.PreviousCard;
            menu.Block = previous == 6 || previous == 8 ? 1 : 0;
        }
        else
        {
            if (c.Events.Fact(RebelsTag, 36, c.Here))
                c.Screen.Text(4, TextFrame.BlankPage);
            else if (c.Events.Fact(RebelsTag, 37, c.Here))
                c.Screen.Text(3, TextFrame.BlankPage);
            else
                c.Screen.Text(5, TextFrame.BlankPage);
            // Next is set here, but the menu still runs below.
            c.Next = c.IsDaylight ? 9 : 10;
        }

        return menu.Run(
            new MenuLine(() => c.Next = 84, OptionHint.Saying("You can always encounter the unknown")),
            new MenuLine(() => Betray(c), OptionHint.Saying("Easy")));
    }

    private static void Betray(CardContext c)
    {
        // Betraying the rebels writes fact 36, which this card and card 190 turn into text 4 on a
        // later visit.
        c.Events.Create(-2, c.Here, 90, 28, 36, 0, 0, 1440, 0, RebelsTag);
        // This is the steepest reputation loss among these cards.
        c.AdjustReputation(c.Here, -15, -40);
        c.Screen.Text(2, TextFrame.BlankPage);
        c.PassHours(1);
        c.Next = c.IsDaylight ? 9 : 10;
    }
}

/// <summary>
/// The siege of the city lord's fortress.
/// </summary>
public sealed class SiegeOfTheCityLord : Card
{
    private const int Picture = 0;

    /// <inheritdoc />
    public override int Number => 188;

    /// <inheritdoc />
    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;
        c.RandomName(c.City.Ordinal + 12, c.LocationQuery(c.Here, 33) % 5 == 0 ? 1 : 0);
        // Here the flag is true when HereQuery(41) is not 2, the opposite of the flag with the
        // same name on card 184.
        bool free = c.HereQuery(41) != 2;
        CardMenu menu = Menu(c);
        menu.Enable(0, 1);
        // Example: arriving from 186 with the flag true gives Block 2, false gives 0; from any
        // other card it gives 4 or 3.
        menu.Block = c.State.PreviousCard == 186 ? (free ? 2 : 0) : (free ? 4 : 3);
        return menu.Run(
            new MenuLine(() => c.Next = c.CardBefore, OptionHint.Saying("You can always encounter the unknown")),
            new MenuLine(() =>
            {
                // Option 1 reshapes the menu in place: it hides options 0 and 1, sets Block 1,
                // enables 3 and 4, and enables 2 only when HereQuery(18) is nonzero. The party
                // stays on this card.
                menu[0] = menu[1] = OptionState.Hidden;
                menu.Block = 1;
                menu[3] = menu[4] = OptionState.Enabled;
                if (c.HereQuery(18) != 0)
                    menu[2] = OptionState.Enabled;
                c.ConflictOutcome(1, -1, 1);
                c.Next = Number;
            }),
            new MenuLine(() =>
            {
                c.PassHours(1);
                // Option 2 leaves for card 31 in daylight and card 32 otherwise.
                c.Next = c.IsDaylight ? 31 : 32;
            }),
            new MenuLine(() =>
            {
                c.PassHours(1);
                c.Next = 58;
            }),
            new MenuLine(() =>
            {
                c.PassHours(1);
                c.Next = 59;
            }),
            new MenuLine(() => c.PassHours(0)),
            new MenuLine(() => c.PassHours(0)),
            new MenuLine(() => c.PassHours(0)),
            new MenuLine(() => c.PassHours(0)),
            new MenuLine(() => c.PassHours(0)));
    }
}

/// <summary>
/// The start of a city revolution.
/// </summary>
public sealed class RevolutionStarts : Card
{
    private const int Picture = 0;
    private const int RebelsTag = 2;

    /// <inheritdoc />
    public override int Number => 190;

    /// <inheritdoc />
    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;
        c.EventHere(62, 720);
        c.RandomName(c.City.Ordinal + 12, c.LocationQuery(c.Here, 33) % 5 == 0 ? 1 : 0);
        c.RandomName(c.City.Ordinal + 35, 1, 1);
        int previous = c.State.PreviousCard;
        bool familyRebel = previous == 6 || previous == 8;
        // Named[2] takes the first random name when the party came from card 6 or 8, and the
        // second name otherwise.
        c.Variables.Named[2] = familyRebel ? c.Variables.Named[0] : c.Variables.Named[1];

        CardMenu menu = Menu(c);
        menu.Enable(0, 1);
        // This card runs its menu on a fact value of -1, where card 189 needs 1.
        if (c.Events.FactValue(RebelsTag, 0, c.Here) == -1)
        {
            menu.Block = familyRebel ? 1 : 0;
        }
        else
        {
            if (c.Events.Fact(RebelsTag, 36, c.Here))
                c.Screen.Text(4, TextFrame.BlankPage);
            else if (c.Events.Fact(RebelsTag, 37, c.Here))
                c.Screen.Text(3, TextFrame.BlankPage);
            else
                c.Screen.Text(5, TextFrame.BlankPage);
            c.Next = c.IsDaylight ? 9 : 10;
        }

        return menu.Run(
            new MenuLine(() => c.Next = 185, OptionHint.Saying("You can always encounter the unknown")),
            new MenuLine(() => HangBack(c), OptionHint.Saying("Easy")));
    }

    private static void HangBack(CardContext c)
    {
        // Hanging back writes fact 37 and costs 12 and 12 reputation.
        c.Events.Create(-2, c.Here, 90, 28, 37, 0, 0, 1440, 0, RebelsTag);
        c.AdjustReputation(
            c.Here,
            -12,
            -12);
        c.Screen.Text(2, TextFrame.BlankPage);
        c.PassHours(1);
        c.Next = c.IsDaylight ? 9 : 10;
    }
}
