using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// The village graveyard: hand over the item to resolve the graveyard quest, leave, or be turned away.
/// </summary>
public sealed class VillageGraveyard : Card
{
    public const int CardNumber = 42;
    private const int Picture = 182;

    private const int NoGo = 98;

    private const int QuestKind = 8;
    private const int GraveyardTag = 10;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);

        c.SetCardItems(95, 96, 101, 97);

        c.SetCardSaints(0, 89, 97, 128);

        // With no graveyard quest here, Variables.Item keeps whatever value it already held.
        var questSlot = c.Events.Find(QuestKind, -1, -1, c.Here, GraveyardTag);
        if (questSlot != -1)
        {
            c.Variables.Item = c.EventType(questSlot);
        }

        var m = Menu(c, 0);
        m.Enable(0, 1);

        // Ten lines, one per menu entry. Only the first two are enabled, and the rest turn the
        // party away.
        MenuLine[] lines = new MenuLine[GraveyardTag];
        lines[0] = new MenuLine(() => GiveUpTheItem(c), SuccessText, null);
        lines[1] = new MenuLine(() => Leave(c), SuccessText, null);

        for (var i = 2; i < lines.Length; i++)
        {
            lines[i] = new MenuLine(() => TurnAway(c), SuccessText, null);
        }

        c.Next = Number;
        return m.Run(lines);
    }

    private static OptionHint SuccessText() => OptionHint.Say("Success is assured.");

    /// <summary>
    /// Give up the item and resolve the quest, then return to the previous card.
    /// </summary>
    private static void GiveUpTheItem(CardContext c)
    {
        c.PassHours(0);
        // The quest is resolved before leaving, so PreviousCard sees it done.
        c.ResolveQuest(GraveyardTag, c.Here);
        c.Next = c.State.PreviousCard;
    }

    /// <summary>
    /// Back to the previous card.
    /// </summary>
    private static void Leave(CardContext c)
    {
        c.PassHours(0);
        c.Next = c.State.PreviousCard;
    }

    private static void TurnAway(CardContext c)
    {
        c.PassHours(0);
        c.Next = NoGo;
    }
}
