/*
 * Grants the Magic Lantern, ORs bits into LastCastleFlags so earlier bits stay set, starts fight
 * 87 and returns whatever Next then holds.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>Card 352: the Lantern found in the dark hall.</summary>
public sealed class LanternInTheDarkness : Card
{
    private const int MagicLantern = 141;

    public override int Number => 352;

    public override int Run(CardContext c)
    {
        Show(c, 294);
        c.Next = Number;
        c.Screen.Text(0, TextFrame.OnPicture);
        c.AddItem(-1, MagicLantern);
        c.LastCastleFlags |= 2056;
        LastCastle.Fight(c, 87);
        return c.Next;
    }
}
