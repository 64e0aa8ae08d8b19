namespace Jalleren.Cards.Scripts;

/// <summary>One stop of the western Baltic voyage: a day at sea, then land at one of the ports, sail on to the
/// North Sea or the eastern Baltic, or keep sailing.</summary>
public sealed class WesternBalticVoyage : Card
{
    public override int Number => 269;
    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = Number;
        var m = Menu(c, 0);
        // Option 8 is only shown, so it cannot replay the card on its own.
        m.Set(OptionState.Enabled, 0, 1, 2, 3, 4, 5, 6, 7, 9);
        m[8] = OptionState.Shown;
        // The day passes before the menu runs, each time the card is run. A replay adds another 24
        // hours on top of the option's own time.
        c.PassHours(24);
        m.Popup = () => c.MemberPopupHint("Success is assured.");
        return m.Run(
            new MenuLine(_ => Land(c, c.Random(5) + 6)),  // 0
            new MenuLine(_ => Land(c, c.Random(5) + 6)),  // 1
            new MenuLine(_ => Land(c, c.Random(5) + 5)),  // 2
            new MenuLine(_ => Land(c, c.Random(4) + 4)),  // 3
            new MenuLine(_ => Land(c, c.Random(3) + 3)),  // 4
            new MenuLine(_ => Land(c, c.Random(3) + 3)),  // 5
            new MenuLine(_ => Land(c, c.Random(3) + 3)),  // 6
            new MenuLine(_ => { c.PassHours(c.Random(10) + 24); c.Next = 268; }), // 7: on to the North Sea voyage
            new MenuLine(_ => c.PassHours(c.Random(5) + 20)), // 8
            new MenuLine(_ => { c.PassHours(c.Random(5) + 18); c.Next = 270; })); // 9: on to the eastern Baltic voyage
    }

    private static void Land(CardContext c, int hours) { c.PassHours(hours); c.Next = 90; }
}
