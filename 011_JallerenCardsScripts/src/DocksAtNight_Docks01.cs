// Card 32 — the docks at night: a reduced menu with picture 68, where the
// party may try to swim away.
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Docks at night: a small menu whose swim lines depend on season and on whether anyone is mounted,
/// plus moves to the docks, the streets and the outskirts.
/// </summary>
public sealed class DocksAtNight_Docks01 : Card
{
    public const int CardNumber = 32;

    private const int Picture = 68;              // docks at night
    private const int SwimmersPicture = 236;
    /// <summary>
    /// Card numbers assigned to c.Next; the two uint masks are item flags stripped before swimming.
    /// </summary>
    private const int Docks = 31;
    private const int MainStreet = 6;
    private const int MainStreetAtNight = 8;
    private const int SideStreet = 9;
    private const int SideStreetAtNight = 10;
    private const int OverlandMap = 12;
    private const int CityOutskirts = 4;
    private const uint MountKinds = 8192u;
    private const uint ArmourKinds = 67108928u;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);

        short month = c.State.Date.Month;
        // Months at or above 10 and at or below 4 count as winter. Winter leaves the swim line
        // Shown and passes menu mode 1; otherwise the line is Enabled and the mode is 0.
        bool winter = month >= 10 || month <= 4;
        var mainState = winter ? OptionState.Shown : OptionState.Enabled;
        var sideState = mainState;

        if (c.PartyGet(QueryStat.AnyMounted) != 0)
        {
            mainState = OptionState.Hidden;
        }
        else
        {
            sideState = OptionState.Hidden;
        }
        var menu = Menu(c, winter ? 1 : 0, true);
        menu.Enable(0, 1, 2, 3, 4);
        menu[1] = mainState;
        menu[2] = sideState;

        c.Next = CardNumber;
        return menu.Run(
            new MenuLine(() => { c.Next = Docks; }, null, null),
            new MenuLine(chance => SwimAway(c, chance), () => SwimChance(c), null),
            new MenuLine(chance => SwimAway(c, chance), () => SwimChance(c), null),
            new MenuLine(() => { c.Next = c.IsDaylight ? MainStreet : MainStreetAtNight; }, null, null),
            new MenuLine(() => { c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight; }, null, null),
            new MenuLine(() => LeaveForOutskirts(c), null, null),
            new MenuLine(() => LeaveForOutskirts(c), null, null),
            new MenuLine(() => LeaveForOutskirts(c), () => OptionHint.ChanceOf(100, c.Leader), null),
            new MenuLine(() => LeaveForOutskirts(c), null, null),
            new MenuLine(() => LeaveForOutskirts(c), null, null)
        );
    }

    private static void LeaveForOutskirts(CardContext c)
    {
        c.Screen.Text(0, TextFrame.OnPicture);
        c.PassHours(0);
        c.Next = CityOutskirts;
    }

    /// <summary>
    /// Uses the party's lowest Strength. At 10 or below the chance is ten times it, credited to
    /// c.BestMember, so a lowest of 7 gives 70. Above 10 it reports 99.
    /// </summary>
    private static OptionHint SwimChance(CardContext c)
    {
        int bestSwim = c.PartyMinAttribute((int)Attribute.Strength);
        if (bestSwim <= 10)
        {
            return OptionHint.ChanceOf(bestSwim * 10, c.BestMember);
        }
        return OptionHint.ChanceOf(99);
    }

    // Mounts and armour are lost, 4 to 7 hours pass, and those who cannot
    // make it are left behind.
    private static void SwimAway(CardContext c, int chance)
    {
        c.RemoveItemsWithFlags(PartyStat.Any, MountKinds);
        c.RemoveItemsWithFlags(PartyStat.Any, ArmourKinds);
        c.KeepItems(PartyStat.Any, 30);

        int days = c.Random(4) + 4;
        c.PassHours(days);
        c.Variables.Numbers[0] = days;

        // A chance of 99 or more skips the per-member rolls and shows text 2.
        if (chance < 99)
        {
            // Chosen[0] = -1 marks that no one has reached shore yet. The first Able survivor is
            // kept in Chosen[0] and the latest in Chosen[1], so text 4 greets the first and text 5
            // each later one.
            c.Variables.Chosen[0] = -1;
            for (int i = 0; i < c.PartySize; i++)
            {
                CharacterStatus status = c.Status(i);
                if (status != CharacterStatus.Empty)
                {
                    int swim = c.Attribute(i, Attribute.Strength);
                    // Back of 10 or more always passes; otherwise the roll must be at or under
                    // ten times Back. A survivor who is not Healthy is removed all the same.
                    if (swim >= 10 || c.Random(100) <= swim * 10)
                    {
                        if (status == CharacterStatus.Able)
                        {
                            if (c.Variables.Chosen[0] == -1) { c.Variables.Chosen[0] = i; }
                            c.Variables.Chosen[1] = i;
                            ShowPicture(c, SwimmersPicture);
                            c.Screen.Text(c.Variables.Chosen[0] == c.Variables.Chosen[1] ? 4 : 5, TextFrame.OnPicture);
                            continue;
                        }
                    }
                    // Failed rolls, and survivors whose status is not Able, are stored in
                    // Chosen[2] for text 3 and deleted from the party.
                    c.Variables.Chosen[2] = i;
                    ShowPicture(c, SwimmersPicture);
                    c.Screen.Text(3, TextFrame.OnPicture);
                    c.DeleteMember(i);
                }
            }
            c.PassHours(0);
        }
        else
        {
            c.Screen.Text(2, TextFrame.OnPicture);
        }

        // Every outcome ends on the overland map.
        c.Next = OverlandMap;
    }
}
