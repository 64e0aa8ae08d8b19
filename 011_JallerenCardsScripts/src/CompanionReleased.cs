using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;
/// <summary>
/// Card 288: the companion is freed. The prisoner's event here is cleared and
/// the joining character is remembered in spot 0; then the story text, and
/// on by day (18) or night (25).
/// </summary>
public sealed class CompanionReleased : Card
{
    public override int Number => 288;

    public override int Run(CardContext c)
    {
        // With no prisoner event here, nothing is freed and spot 0 may hold -1.
        int cha = c.Events.Find(77, -1, c.Here, -1, -1, -1);
        var found = c.Events[cha];
        // This card keeps the joining character in spot 0, where the cells card uses spot 1.
        c.Variables.Chosen[0] = found is not null ? c.CharacterJoins(found.Type) : -1;
        if (cha != -1) c.Events.Free(cha);

        Show(c, 310);
        c.Screen.Text(0, TextFrame.OnPicture);
        return c.IsDaylight ? 18 : 25;
    }
}
