namespace Jalleren.Cards.Scripts;

using Jalleren.Core.Characters;

/// <summary>One of the dwarf's riddle doors: the riddle's answers, and the three cards
/// beyond, picked by how the mine quest stands.</summary>
public abstract class DwarfRiddleDoor : Card
{
    private const int DoorPicture = 215;
    private const int OpenDoorPicture = 216;
    protected const int MineQuestTag = 12;

    /// <summary>The cards beyond the door, for each way the mine quest can stand.</summary>
    protected abstract (int WholeSale, int QuestSold, int GiftKept) Beyond { get; }

    /// <summary>The riddle's answers and how each goes, in the file's order.</summary>
    protected abstract MenuLine[] Answers(CardContext c);

    /// <summary>The hours that pass on going through; none by default.</summary>
    protected virtual int HoursThrough => 0;

    public override int Run(CardContext c)
    {
        Show(c, DoorPicture);
        c.SetCardItems(); // no main-screen Show follows to reset it
        c.SetCardSaints();
        var answers = Answers(c);
        var menu = Menu(c, 0, true);
        // One enabled line per answer, so the menu follows whatever Answers returns.
        menu.Enable(System.Linq.Enumerable.Range(0, answers.Length).ToArray());
        // Set before the menu runs: a handler that sets no card, such as Nothing, leaves the next
        // card as this door.
        c.Next = Number;
        return menu.Run(answers);
    }

    /// <summary>The hint an answer gives unless it has its own.</summary>
    protected static OptionHint Unknown(CardContext c) =>
        OptionHint.Say("You can always encounter the unknown", c.Leader);

    /// <summary>A wrong answer: the text, and the leader loses a point of the attribute,
    /// its maximum as well.</summary>
    protected MenuLine Wrong(CardContext c, int text, Attribute attribute,
        System.Func<OptionHint>? hint = null) =>
        new(() => Curse(c, text, attribute), hint ?? (() => Unknown(c)));

    /// <summary>A right answer: the open door, the text, the closed door shown again, and
    /// on to the card beyond.</summary>
    protected MenuLine Right(CardContext c, int text, bool doorOpens = true,
        bool doorShownAgain = true, System.Func<OptionHint>? hint = null) =>
        new(() => GoThrough(c, text, doorOpens, doorShownAgain), hint ?? (() => Unknown(c)));

    /// <summary>"Or turn away from the door": a battle with the dwarf.</summary>
    protected MenuLine TurnAway(CardContext c, int hintMember = -2,
        string hint = "Success is assured.") =>
        new(() => Fight(c), () => OptionHint.Say(hint, hintMember));

    /// <summary>"Do nothing": the script's own line, no handler.</summary>
    protected static MenuLine Nothing(CardContext c) =>
        new(() => { }, () => Unknown(c));

    /// <summary>An answer that is right while the mine quest holds the given fact; otherwise
    /// it curses and records an event that leads on to another tag.</summary>
    protected MenuLine Shifting(CardContext c, int opensWith, int leaves,
        int rightText, int wrongText, Attribute attribute) => new(() =>
        {
            // The fact is tested when the answer is chosen, at the current place.
            if (c.Events.Fact(MineQuestTag, opensWith, c.Here))
                GoThrough(c, rightText, true, true);
            else
            {
                Curse(c, wrongText, attribute);
                c.Events.Create(-2, c.Here, 90, 28, leaves, 99, 0, 1, 0, MineQuestTag);
            }
        }, () => Unknown(c));

    private void Curse(CardContext c, int text, Attribute attribute)
    {
        c.Variables.Chosen[0] = c.Leader; // "... curses <leader name>'s mind"
        c.Screen.Text(text, TextFrame.OnPicture);
        c.AddAttribute(c.Leader, (int)attribute, -1); // AddAttributePoints with negative points
        c.AddAttributeMaximum(c.Leader, (int)attribute, -1);
        // The next card is this door again.
        c.Next = Number;
    }

    private void GoThrough(CardContext c, int text, bool doorOpens, bool doorShownAgain)
    {
        // On screen in this order: the open door, the text, then the closed door.
        if (doorOpens) ShowPicture(c, OpenDoorPicture);
        c.Screen.Text(text, TextFrame.OnPicture);
        if (doorShownAgain) Show(c, DoorPicture);
        if (HoursThrough > 0) c.PassHours(HoursThrough);
        var (wholeSale, questSold, giftKept) = Beyond;
        // MineSort 1 and 2 pick their own cards; any other value goes to the whole-sale card.
        c.Next = c.MineSort() switch { 1 => questSold, 2 => giftKept, _ => wholeSale };
    }

    private static void Fight(CardContext c)
    {
        c.BattleMode = 1; // turn away: the battle the dwarf fights
        c.Next = -2;
    }
}
