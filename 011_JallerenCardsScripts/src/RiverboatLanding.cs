using static Jalleren.Cards.Card;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 272 - a riverboat landing.</summary>
public sealed class RiverboatLanding : Card
{
    public override int Number => 272;

    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.DrawsOptions = false;
        menu[9] = OptionState.Enabled;
        menu.Popup = () => c.MemberPopupHint("Success is assured.");
        // Options 1 and 3 move to card 90 and option 9 to card 12. Every other line keeps Next at
        // 272, so the card repeats.
        return menu.Run(
            new MenuLine(_ => { }, Unknown),
            new MenuLine(_ => c.Next = 90, Unknown),
            new MenuLine(_ => { }, Unknown),
            new MenuLine(_ => c.Next = 90, Unknown),
            new MenuLine(_ => { }, Unknown),
            new MenuLine(_ => { }, Unknown),
            new MenuLine(_ => { }, Unknown),
            new MenuLine(_ => { }, Unknown),
            new MenuLine(_ => { }, Unknown),
            new MenuLine(_ => c.Next = 12, Unknown));
    }

    private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown");
}
