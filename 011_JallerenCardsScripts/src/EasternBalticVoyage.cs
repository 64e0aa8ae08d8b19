namespace Jalleren.Cards.Scripts;

/// <summary>One stop of the eastern Baltic voyage: land at one of the ports, or sail on for longer.</summary>
public sealed class EasternBalticVoyage : Card
{
    public override int Number => 270;
    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = Number;
        var m = Menu(c, 0);
        m.DrawsOptions = false;
        m.Set(OptionState.Enabled, 0, 1, 2, 9);
        m.Set(OptionState.Shown, 6, 7, 8);
        m.Popup = () => c.MemberPopupHint("Success is assured.");
        return m.Run(
            new MenuLine(_ => Land(c, c.Random(3) + 3)),          // 0
            new MenuLine(_ => Land(c, c.Random(4) + 4)),          // 1
            new MenuLine(_ => Land(c, c.Random(3) + 3)),          // 2
            new MenuLine(_ => { }),                                // 3
            new MenuLine(_ => { }),                                // 4
            new MenuLine(_ => { }),                                // 5
            new MenuLine(_ => c.PassHours(c.Random(6) + 20)),      // 6
            new MenuLine(_ => c.PassHours(c.Random(8) + 30)),      // 7
            new MenuLine(_ => c.PassHours(c.Random(4) + 16)),      // 8
            new MenuLine(_ => { c.PassHours(c.Random(5) + 18); c.Next = 269; }) // 9: on to the western Baltic voyage
        );
    }

    /// <summary>
    /// Hours pass before the move to card 90. Each port has its own range: Random(3)+3 or
    /// Random(4)+4.
    /// </summary>
    private static void Land(CardContext c, int hours) { c.PassHours(hours); c.Next = 90; }
}

/// <summary>One stop of the North Sea voyage: land at one of the ports, or sail on for longer.</summary>
public sealed class NorthSeaVoyage : Card
{
    public override int Number => 268;
    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = Number;
        var m = Menu(c, 0);
        m.DrawsOptions = false;
        m.Set(OptionState.Enabled, 0, 1, 2, 3, 4, 5);
        m.Set(OptionState.Shown, 6, 7, 8);
        m.Popup = () => c.MemberPopupHint("Success is assured.");
        return m.Run(
            new MenuLine(_ => Land(c)), // 0-4: the ports
            new MenuLine(_ => Land(c)),
            new MenuLine(_ => Land(c)),
            new MenuLine(_ => Land(c)),
            new MenuLine(_ => Land(c)),
            new MenuLine(_ => { c.PassHours(c.Random(6) + 18); c.Next = 269; }),               // 5: on to the western Baltic voyage
            new MenuLine(_ => c.PassHours(c.Random(8) + 24)),                                  // 6
            new MenuLine(_ => c.PassHours(c.Random(8) + 22)),                                  // 7
            new MenuLine(_ => c.PassHours(c.Random(8) + 22)),                                  // 8
            new MenuLine(_ => { }) // 9
        );
    }

    /// <summary>
    /// Every North Sea port uses the same range, Random(3)+3 hours.
    /// </summary>
    private static void Land(CardContext c) { c.PassHours(c.Random(3) + 3); c.Next = 90; }
}
