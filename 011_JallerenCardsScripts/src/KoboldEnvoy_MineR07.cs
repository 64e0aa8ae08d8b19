/*
 * Offers three answers to an envoy plus a leave line. Each answer shows two texts around the envoy
 * picture and sets a retreat battle. The first two answers record quest fact 6 or 5 here, the
 * kinds that the golden and rusty iron doors read as Welcome or Enmity. The third records nothing
 * and uses Next -4.
 */
namespace Jalleren.Cards.Scripts;


public sealed class KoboldEnvoy_MineR07 : Card
{
    const int Picture = 201;
    const int KoboldPicture = 202;

    const int MineQuestTag = 12;

    public override int Number => 235;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;

        c.NameToSlot(7, c.MineDetail(), 0);
        c.SetCardSaints();
        c.SetCardItems();

        CardMenu m = Menu(c, 0);
        m.Enable(0, 1, 2, 3);

        return m.Run(
            new MenuLine(() => Answer(c, 1, 2, 6, -3), OptionHint.Saying("You can always encounter the unknown", -2), null),
            new MenuLine(() => Answer(c, 3, 4, 5, -3), OptionHint.Saying("You can always encounter the unknown", -2), null),
            new MenuLine(() => Answer(c, 5, 2, null, -4), OptionHint.Saying("You can always encounter the unknown", -2), null),
            new MenuLine(() => { c.BattleMode = BattleMode.Retreat; c.Next = -2; }, OptionHint.Saying("No risk.", -2), null));
    }

    void Answer(CardContext c, int reply, int more, int? fact, int fight)
    {
        c.Screen.Text(reply, TextFrame.OnPicture);
        ShowPicture(c, KoboldPicture);
        c.Screen.Text(more, TextFrame.OnPicture);
        // An event is created only when fact is non-null, with 720 in the same argument position
        // the doors use when they create Enmity.
        if (fact is int f) c.Events.Create(-2, c.Here, 0, 28, f, 0, 0, 720, 0, MineQuestTag);

        c.BattleMode = BattleMode.Retreat; c.Next = fight;
    }
}
