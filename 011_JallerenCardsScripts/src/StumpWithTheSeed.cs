namespace Jalleren.Cards.Scripts;

/// <summary>Card 353: the Giant Seed found in the weeds of the castle.</summary>
public sealed class StumpWithTheSeed : Card
{
    private const int GiantSeed = 143;

    public override int Number => 353;

    public override int Run(CardContext c)
    {
        Show(c, 309);
        c.Next = Number;
        c.Screen.Text(0, TextFrame.OnPicture);
        c.AddItem(-1, GiantSeed);
        // Created before the fight, so the event exists whatever the fight's outcome.
        c.Events.Create(-2, c.Here, 0, 28,
            24, 0, 0, 9999, 0, 1);
        // OR keeps the castle flags already set by other cards.
        c.LastCastleFlags |= 257;
        LastCastle.Fight(c, 87);
        return c.Next;
    }
}
