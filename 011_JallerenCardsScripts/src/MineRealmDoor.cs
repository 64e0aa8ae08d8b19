/*
 * Shared door encounter: subclasses supply the card number, two fact kinds and the pictures. Run
 * first asks a two-line question; only the first line goes on, and the second retreats with Next
 * -2. A Welcome fact here is consumed and gives Next -4 with combat flag 0x08. An Enmity fact
 * gives the same without being removed. With neither fact, the envoy scene plays and an Enmity
 * fact is created before Next -3.
 */
namespace Jalleren.Cards.Scripts;


public abstract class MineRealmDoor : Card
{
    const int Picture = 0;
    const int DoorPicture = 213;

    protected const int MineQuestTag = 12;
    protected const int RefusedTheKobolds  = 5;
    protected const int PromisedTheKobolds = 6;

    protected abstract int Welcome { get; }
    protected abstract int Enmity { get; }
    protected abstract int FolkPicture { get; }
    protected abstract (int A, int B) EnvoyPictures { get; }

    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.NameToSlot(7, c.MineDetail(), 0);
        c.Next = Number;

        int choice = 1;
        CardMenu m = Menu(c, 5); m.Enable(0, 1);
        // OnChoice sets Next to 0 during the menu, so Next is set back to Number after Run. The
        // menu's return value is ignored, and choice carries the answer.
        m.OnChoice = () => c.Next = 0;
        m.Run(
            new MenuLine(() => choice = 0, OptionHint.Saying("You can always encounter the unknown", -2), null),
            new MenuLine(() => { }, OptionHint.Saying("You can always encounter the unknown", -2), null));
        c.Next = Number;

        if (choice != 0) { c.BattleMode = BattleMode.Retreat; return c.Next = -2; }

        // Welcome is checked first, so when both facts are present the welcome applies once and
        // the next visit meets the enmity.
        if (c.Events.Fact(MineQuestTag, Welcome, c.Here))
        {
            c.Events.Remove(28, Welcome, c.Here, -1, MineQuestTag);
            ShowPicture(c, FolkPicture);
            c.Screen.Text(4, TextFrame.OnPicture);
            c.CombatFlags |= 0x08;
            c.BattleMode = BattleMode.Retreat; c.Next = -4;
        }
        else if (c.Events.Fact(MineQuestTag, Enmity, c.Here))
        {
            ShowPicture(c, FolkPicture);
            c.Screen.Text(3, TextFrame.OnPicture);
            c.CombatFlags |= 0x08;
            c.BattleMode = BattleMode.Retreat; c.Next = -4;
        }
        else
        {
            ShowPicture(c, DoorPicture); c.Screen.Text (0, TextFrame.OnPicture);
            ShowPicture(c, EnvoyPictures.A); c.Screen.Text (1, TextFrame.OnPicture);
            ShowPicture(c, EnvoyPictures.B); c.Screen.Text (2, TextFrame.OnPicture);
            c.Events.Create(-2, c.Here, 0, 28, Enmity, 0, 0, 720, 0, MineQuestTag);
            c.BattleMode = BattleMode.Retreat; c.Next = -3;
        }
        return c.Next;
    }
}
