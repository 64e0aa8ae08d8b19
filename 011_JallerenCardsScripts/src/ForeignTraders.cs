/*
 * Drives the foreign-traders card: it shows picture 0, sets this card as the default next card and
 * enables six of the ten menu lines it hands to menu.Run. Each chosen line's action decides the
 * following card through c.Next. Bartering fills the name and leader variables and then opens a
 * barter screen. Sounding out politics records a side in Support[0]. Asking for the leader rolls
 * against MeetingChance and moves to SwayingAMerchantLeader on success.
 */
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Foreign traders in a city: barter with them, sound out their politics
/// or ask to meet their leader.
/// </summary>
public sealed class ForeignTraders : Card
{
    private const int Picture = 0;

    public override int Number => Cards.ForeignTraders;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        // Lines whose actions are empty leave Next at this card.
        c.Next = Number;
        c.SetCardSaints();
        c.SetCardItems();

        var menu = Menu(c, 0);
        // Indices 2, 4, 5 and 6 are not enabled by this call.
        menu.Enable(0, 1, 3, 7, 8, 9);

        return menu.Run([
            new MenuLine(() => Trade(c)),
            new MenuLine(() => SoundOutTheirPolitics(c), OptionHint.Saying("No risk.")),
            new MenuLine(() => { }, () => OptionHint.ChanceOf(chance: 0)),
            new MenuLine(chance => AskForTheirLeader(c, chance), () => OptionHint.ChanceOf(MeetingChance(c))),
            new MenuLine(() => { }, () => OptionHint.ChanceOf(100)),
            new MenuLine(() => TheEnd(c), () => OptionHint.ChanceOf(100)),
            new MenuLine(() => TheEnd(c), () => OptionHint.ChanceOf(100)),
            new MenuLine(() =>
            {
                c.PassHours(1);
                // PassHours runs first so that IsDaylight reads the later hour; the next two lines
                // pick 9 or 10, and 6 or 8, the same way.
                c.Next = c.IsDaylight ? 21 : 22;
            }),
            new MenuLine(() =>
            {
                c.PassHours(1);
                c.Next = c.IsDaylight ? 9 : 10;
            }),
            new MenuLine(() =>
            {
                c.PassHours(1);
                c.Next = c.IsDaylight ? 6 : 8;
            })
        ]);
    }

    private static void Trade(CardContext c)
    {
        // Title index 4 is used only when the title table is non-empty; otherwise Named[0] keeps
        // its value.
        c.Variables.Named[0] = c.PersonalNames.Count(NameTable.Titles) > 0
            ? c.PersonalNames.Name(NameTable.Titles, 4)
            : c.Variables.Named[0];
        c.Variables.Chosen[0] = (byte)c.Leader;
        c.Screens.Barter(-1, "Foreign Trader", 230463L);
    }

    private static void SoundOutTheirPolitics(CardContext c)
    {
        c.Support[0] = c.SideOf(Sides.Protestant);
        c.Screen.Text(3, TextFrame.BlankPage);
        c.PassHours(1);
        c.Next = Cards.ForeignTraders;
    }

    /// <summary>
    /// Reputation, plus a twenty-fifth of the party's fame, plus half the average charisma,
    /// clamped to 0–99. Example: 10, 100 and 40 give 10 + 4 + 20 = 34.
    /// </summary>
    private static int MeetingChance(CardContext c) =>
        Math.Clamp(c.ReputationHere + c.PartyGet(QueryStat.HostileCount) / 25 +
            c.PartyAverageAttribute(Attribute.Charisma) / 2, 0, 99);

    private static void AskForTheirLeader(CardContext c, int chance)
    {
        // Success needs a draw no greater than chance. Reputation here then moves by +2, and a
        // miss moves it by -2.
        if (c.Random(100) <= chance)
        {
            c.AdjustReputation(c.Here, 2, 2);
            c.Screen.Text(1);
            c.State.SavedCard = Cards.ForeignTraders;
            c.Next = Cards.SwayingAMerchantLeader;
        }
        else
        {
            c.AdjustReputation(c.Here, -2, -2);
            c.Screen.Text(2);
            c.Next = Cards.ForeignTraders;
        }
    }

    private static void TheEnd(CardContext c)
    {
        c.Screen.Text(0);
        c.PassHours(0);
        c.Next = 98;
    }
}
