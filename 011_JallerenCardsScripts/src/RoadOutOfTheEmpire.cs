namespace Jalleren.Cards.Scripts;

/// <summary>A road out of the Empire: so far only leaving is open.</summary>
public sealed class RoadOutOfTheEmpire : Card
{
    public override int Number => 271;
    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = Number;
        var m = Menu(c, 0);
        // Only option 9 is enabled. It sets Next to 12.
        m.Set(OptionState.Enabled, 9);
        m.Popup = () => c.MemberPopupHint("Success is assured.");
        // every button but the last replays the card
        return m.Run(
            new MenuLine(_ => { }, Unknown),
            new MenuLine(_ => { }, Unknown),
            new MenuLine(_ => { }, Unknown),
            new MenuLine(_ => { }, Unknown),
            new MenuLine(_ => { }, Unknown),
            new MenuLine(_ => c.PassHours(0)),
            new MenuLine(_ => c.PassHours(0)),
            new MenuLine(_ => c.PassHours(0)),
            new MenuLine(_ => c.PassHours(0)),
            new MenuLine(_ => c.Next = 12) // Dismiss
        );
    }

    private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown", -2);
}
