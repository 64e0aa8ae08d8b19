/*
 * Shows a menu at a map location that either leaves to card 12 or goes to encounter card 98. It
 * also ensures quest 7's events exist: on entry, if no quest 7 exists, StartTheWildHuntQuest
 * creates a quest event holding two random line numbers plus a type 5 fact, both tagged 7. Option
 * 3 creates them again before leaving, without checking whether they already exist. Options 0 to 2
 * leave the map, with only option 0 skipping PassHours, and options 4 to 9 go to the encounter.
 */
using System;
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Jalleren.Core.Events;

namespace Jalleren.Cards.Scripts;

public sealed class RandomMonsterFromTheSlime : Card
{
    /// <summary>
    /// cs room 172 - Random monster from the slime map.
    /// </summary>
    public const int CardNumber = 172;
    private const int Picture = 0;
    private const int EncounterCard = 98;

    /// <inheritdoc />
    public override int Number => CardNumber;

    /// <inheritdoc />
    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = CardNumber;
        CardMenu menu = Menu(c, 0);
        // Only options 0 to 2 are enabled here.
        menu.Enable(0, 1, 2);
        c.SetCardItems(Array.Empty<int>());
        c.SetCardSaints(Array.Empty<int>());
        menu.Popup = () => ItemLineHint(c, c.MenuMember);
        if (!c.Events.QuestExists(7))
        {
            StartTheWildHuntQuest(c);
        }

        return menu.Run(
            new MenuLine(() => LeaveTheMap(c, hours: false), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => LeaveTheMap(c, hours: true), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => LeaveTheMap(c, hours: true), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => { StartTheWildHuntQuest(c); LeaveTheMap(c, hours: true); }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => GoToTheEncounter(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => GoToTheEncounter(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => GoToTheEncounter(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => GoToTheEncounter(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => GoToTheEncounter(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => GoToTheEncounter(c), OptionHint.Saying("Success is assured.", -2)));
    }

    private static void StartTheWildHuntQuest(CardContext c)
    {
        // The start line is a random value offset by 139, while the leave line is an unshifted
        // random value. They are written into the new quest event as Data2 and Data1.
        int startLine = c.Random(32) + 139;
        int leaveLine = c.Random(136);
        int index = c.Events.Create(-2, c.Here, 95, 8, 0, 0, 0, 9999, 0, 7);
        // The property pattern skips the assignments when the indexer yields null for the new
        // index.
        if (c.Events[index] is { } quest)
        {
            quest.Data1 = leaveLine;
            quest.Data2 = startLine;
            quest.Data3 = 0;
        }

        c.Events.Create(-2, c.Here, 95, 28, 5, 0, 0, 9999, 0, 7);
    }

    /// <summary>
    /// Sets CurrentLocation to -1 and Next to 12, the same exit the other cards here use. When
    /// hours is true, PassHours(0) is called first.
    /// </summary>
    private static void LeaveTheMap(CardContext c, bool hours)
    {
        if (hours)
        {
            c.PassHours(0);
        }
        c.State.CurrentLocation = -1;
        c.Next = 12;
    }

    private static void GoToTheEncounter(CardContext c)
    {
        c.PassHours(0);
        c.Next = EncounterCard;
    }

    private static OptionHint ItemLineHint(CardContext c, int member)
    {
        c.Variables.Chosen[0] = member;
        return OptionHint.Say("Success is assured.", member);
    }
}
