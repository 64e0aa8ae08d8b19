/*
 * Card 241 looks up an event with 71 and -1 for the other arguments, and the found event's Type
 * names the member who leaves. That event is freed, the member is deleted and their slot set Empty
 * before the party leaves for the map. With no event found it only leaves for the map.
 */
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

/// <summary>A party member leaving the party.</summary>
public sealed class MemberTakesLeave : Card
{
    public override int Number { get { return 241; } }

    public override int Run(CardContext c)
    {
        const int picture = 193;
        Show(c, picture);
        c.Next = Number;
        // Find returns -1 when no event matches.
        int id = c.Events.Find(71, -1, -1, -1, -1, -1);
        if (id != -1)
        {
            int member = c.Events[id].Type;
            c.Variables.Chosen[0] = member;
            c.Screen.Text(0, TextFrame.BlankPage);
            c.Events.Free(id);
            c.DeleteMember(member);
            c.SetStatus(member, CharacterStatus.Empty);
            c.PassHours(0);
        }
        c.LeaveForTheMap();
        // Returns whatever c.Next holds after LeaveForTheMap.
        return c.Next;
    }
}
