namespace Jalleren.Cards.Scripts;

/// <summary>Card 199: the dwarves' numbered door. Each wrong knob costs the
/// leader a point of an attribute and of its maximum; the right one opens the
/// way into the dwarven halls.</summary>
public sealed class DwarfDoorOfNumerals : Card
{
    private const int ClosedDoorPicture = 215;
    private const int OpenDoorPicture = 216;
    private const int DwarfPicture = 217;
    public override int Number => (int)CardCode.DwarfDoorOfNumerals;

    public override int Run(CardContext c)
    {
        Show(c, ClosedDoorPicture);
        c.Next = Number;
        // Calling these with no arguments sets no items or saints for this card.
        c.SetCardItems();
        c.SetCardSaints();
        CardMenu menu = Menu(c);
        menu.Enable(0, 1, 2, 3, 4, 5);
        return menu.Run(
            new MenuLine((_) => WrongKnob(c), () => new OptionHint(-1, "You can always encounter the unknown", c.Leader)),
            new MenuLine((_) => WrongKnob(c), () => new OptionHint(-1, "You can always encounter the unknown", c.Leader)),
            new MenuLine((_) => RightKnob(c), () => new OptionHint(-1, "You can always encounter the unknown", c.Leader)),
            new MenuLine((_) => WrongKnob(c), () => new OptionHint(-1, "You can always encounter the unknown", c.Leader)),
            new MenuLine((_) => WrongKnob(c), () => new OptionHint(-1, "You can always encounter the unknown", c.Leader)),
            new MenuLine((_) => TurnAndLeave(c), OptionHint.Saying("Success is assured.")));
    }

    /// <summary>The dwarf bars the way; the leader pays a point of the
    /// attribute and of its maximum.</summary>
    private void WrongKnob(CardContext c)
    {
        c.Variables.Chosen[0] = c.Leader;
        ShowPicture(c, DwarfPicture);
        c.Screen.Text(1, TextFrame.OnPicture);
        // The closed door is redrawn so the party can try again on this card.
        ShowPicture(c, ClosedDoorPicture);
        // The current value and its maximum both drop by one, so every wrong pick lowers the
        // ceiling as well.
        c.AddAttribute(c.Leader, 4, -1);
        c.AddAttributeMaximum(c.Leader, 4, -1);
        c.Next = Number;
    }

    /// <summary>The door opens, and the kind of mine decides which of the
    /// dwarven halls follows.</summary>
    private void RightKnob(CardContext c)
    {
        ShowPicture(c, OpenDoorPicture);
        c.Screen.Text(2, TextFrame.OnPicture);
        // MineSort 1 leads to the rough halls and 2 to the shaft. Any other value leads to the
        // dressed halls.
        c.Next = c.MineSort() switch
        {
            1 => (int)CardCode.MinesDwarvenHallsRough,
            2 => (int)CardCode.MinesDwarvenHallsShaft,
            _ => (int)CardCode.MinesDwarvenHallsDressed,
        };
    }

    private static void TurnAndLeave(CardContext c)
    {
        // Battle.Mode is set before leaving by card -2.
        c.Memory.Battle.Mode = 1;
        c.Next = -2;
    }
}
