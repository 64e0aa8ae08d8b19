/*
 * Shows the city's official notices, then always returns to the card in SavedCard2. When the
 * party's best reading skill is 10 or less, the notices can be read only by day, and at night a
 * night picture is shown instead. ShowTheNotices adds texts chosen from two location values and
 * from whether the politics quest is at this location.
 */
using Jalleren.Core.Events;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 109: OfficialNotices — the notices posted in the city.</summary>
public sealed class OfficialNotices : Card
{
    private const int NoticePicture = 192;
    private const int NightPicture = 193;
    private const int ReadWrite = 12;
    private const int PoliticsQuest = 2;

    public override int Number => (int)CardCode.OfficialNotices;

    public override int Run(CardContext c)
    {
        Show(c, NoticePicture);
        c.Next = Number;
        // A best skill of 10 or less cannot read the notices at night. A higher skill reads them
        // at any hour.
        if (c.PartyMaxSkill(ReadWrite) <= 10)
        {
            if (c.IsDaylight)
            {
                c.Screen.Text(4, TextFrame.OnPicture);
                ShowTheNotices(c);
            }
            else
            {
                ShowPicture(c, NightPicture);
                c.Screen.Text(5, TextFrame.OnPicture);
            }
        }
        else
        {
            ShowTheNotices(c);
        }
        c.Next = c.State.SavedCard2;
        return c.Next;
    }

    private static void ShowTheNotices(CardContext c)
    {
        int standing = c.HereQuery(32);
        // Only values 1 and 2 of query 32 show a text. Any other value shows nothing here.
        if (standing == 1)
        {
            c.Screen.Text(1, TextFrame.OnPicture);
        }
        else if (standing == 2)
        {
            c.Screen.Text(2, TextFrame.OnPicture);
        }
        if (c.Events.QuestAt(PoliticsQuest, c.Here))
        {
            c.Screen.Text(3, TextFrame.OnPicture);
        }
        // Bit 0 of query 33 chooses between text 0 and text 6, so exactly one of them is always
        // shown.
        if ((c.HereQuery(33) & 1) != 0)
        {
            c.Screen.Text(0, TextFrame.OnPicture);
        }
        else
        {
            c.Screen.Text(6, TextFrame.OnPicture);
        }
    }
}
