/*
 * Runs the locked sally port on the city wall. Run shows the picture, picks the strongest party
 * member and offers three options: blast the door with a potion, force it, or fight the guards.
 * Each option rolls or fights, passes time, changes the city's standing and sets the next card.
 * Run stores the strongest member in a field because the force-chance hint reads it when the menu
 * draws. Run sets Next to this card before the menu, so a choice that leaves Next alone stays
 * here.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Time;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// The locked sally port on the city wall: blast it with a potion, force the door with the strongest
/// member, or fight the guards.
/// </summary>
public sealed class CityWallSallyPort : Card
{
    public const int CardNumber = 47;
    private const int Picture = 0;
    private const int Strength = 1;
    private const int WallAlarm = 19;
    private const int WallTried = 33;
    private const int Banned = 17;
    private const int SideStreet = 9;
    private const int SideStreetAtNight = 10;
    private const int OverlandMap = 12;
    private const int Dungeon = 13;
    private const int CityOutskirtsFought = 115;
    private const int WallBlocked = 118;

    /// <summary>
    /// Index of the party member with the highest strength. Run resets and fills it before building
    /// the menu, and ForceChance reads it.
    /// </summary>
    private int _strongest;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);

        _strongest = 0;
        var best = 0;
        // A member replaces the current best only with strictly greater strength, so ties keep the
        // earlier member. If no member has strength above 0, index 0 is kept and Chosen[0] is not
        // written.
        for (var i = 0; i < c.PartySize; i++)
        {
            var strength = c.Attribute(i, Strength);
            if (best >= strength)
            {
                continue;
            }

            c.Variables.Chosen[0] = i;
            best = strength;
            _strongest = i;
        }

        // Once a WallTried event exists here, the force option is only shown and cannot be chosen.
        var wallTried = c.EventAtHere(WallTried) ? OptionState.Shown : OptionState.Enabled;
        // BlastWithPotion does not use this value, but FightTheGuards reads it after the battle.
        c.StandingSeen = c.Reputation(c.Here);

        c.SetCardItems(102, 99, 103);
        var items = c.ItemsUsable();

        var m = Menu(c, 0);
        m.Enable(0, 1, 2);
        // The potion option is enabled only as far as ItemsUsable allows for the three card items
        // set just above.
        m[0] = items;
        m[1] = wallTried;

        c.Next = Number;

        return m.Run(
            new MenuLine(
                chance => BlastWithPotion(c, chance),
                OptionHint.Saying("Select a person and a potion."),
                () => PotionHint(c, c.MenuSlot)),
            new MenuLine(
                chance =>
                {
                    if (ForceTheDoor(c, chance))
                    {
                        // A successful force blocks the wall, so the option is set to shown-only
                        // while the menu is still open.
                        m[1] = OptionState.Shown;
                    }
                },
                () => ForceChance(c)),
            new MenuLine(() => FightTheGuards(c), OptionHint.Saying("Enter Combat")));
    }

    /// <summary>
    /// The strongest member's chance to force the door: a third of their strength.
    /// </summary>
    private OptionHint ForceChance(CardContext c) =>
        OptionHint.ChanceOf(c.Attribute(_strongest, Strength) / 3, _strongest);

    /// <summary>
    /// Sets Chosen[0] to the member under the cursor, then rates the potion in the given slot from
    /// HereQuery(2). For example, with 20 there: slot 0 gives (45 − 20) × 2 = 50 and slot 1 gives
    /// 80 − 60 = 20.
    /// </summary>
    private static OptionHint PotionHint(CardContext c, int slot)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        var quest4 = c.HereQuery(2);
        return slot switch
        {
            0 => OptionHint.ChanceOf(-(quest4 - 45) << 1, c.MenuMember),
            1 => OptionHint.ChanceOf(80 - quest4 * 3, c.MenuMember),
            2 => OptionHint.Say("You can always encounter the unknown", c.MenuMember),
            _ => OptionHint.Say("screwed up."),
        };
    }

    private void BlastWithPotion(CardContext c, int chance)
    {
        // The potion is taken from the chosen member before any roll, so it is spent even when the
        // blast fails.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);

        // Renews the wall alarm event here for 24 hours.
        c.Events.Renew(-2, c.Here, 0, WallAlarm, 1, 99, 0, 24);

        c.MenuSlot = 2;
        chance = 100;

        if (c.Random(100) > chance)
        {
            c.Screen.Text(4, TextFrame.BlankPage);
            c.PassHours(0);
            c.Next = WallBlocked;
            return;
        }

        c.AdjustReputation(c.Here, 0, -3);

        switch (c.MenuSlot)
        {
            case 0:
                c.Screen.Text(1, TextFrame.BlankPage);
                c.AdjustReputation(c.Here, -1, -6);
                break;
            case 1:
                c.Screen.Text(2, TextFrame.BlankPage);
                c.AdjustReputation(c.Here, 0, -3);
                break;
            case 2:
                c.Screen.Text(3, TextFrame.BlankPage);
                c.Injure(-2, 0, 0, 5);
                c.AdjustReputation(c.Here, -1, -4);
                break;
        }

        c.PassHours(0);
        c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
    }

    /// <summary>
    /// Rolls against the chance and names whether the wall is now blocked.
    /// </summary>
    private bool ForceTheDoor(CardContext c, int chance)
    {
        // A roll at or above the chance shows text 5, passes an hour, raises standing by 4 and
        // leads back to the side street, returning false. A lower roll shows text 6, adds a
        // 48-hour WallTried event and goes to the blocked-wall card, returning true.
        if (c.Random(100) >= chance)
        {
            c.Screen.Text(5, TextFrame.BlankPage);
            c.PassHours(1);
            c.AdjustReputation(c.Here, 1, 4);
            c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
            return false;
        }

        c.Screen.Text(6, TextFrame.BlankPage);
        c.PassHours(0);
        c.Events.Create(-2, c.Here, 0, WallTried, 1, 99, 0, 48);
        c.Next = WallBlocked;
        return true;
    }

    private void FightTheGuards(CardContext c)
    {
        // The numbers of both enemy groups grow with the party's lore level. At level 9, walk gets
        // 3 and leg gets 2 on top of their rolls.
        var pp = c.PartyLoreLevel();
        var walk = c.Random(4) + pp / 3 + 1;
        var leg = c.Random(2) + pp / 4 + 1;

        var result = c.RunBattle(
            84,
            CardNumber + c.Here,
            new[]
            {
                8,
                leg,
                walk,
                WallTried,
                pp % 3 + 1,
                Strength,
                -1,
                0,
                0,
            });

        // Standing at or below −40 goes to ImproveRoll. Higher standing drops by 40, so 10 becomes
        // −30. The result is stored only when Here is a valid location index.
        var standing = c.StandingSeen;
        if (standing <= -40)
        {
            c.ImproveRoll(standing, -3, -9);
        }
        else
        {
            standing -= 40;
        }

        if (c.Here >= 0 && c.Here < c.State.Locations.Count)
        {
            c.SetReputation(c.Here, standing);
        }

        c.Events.Renew(-2, c.Here, 20, WallAlarm, 1, 100, 0, 48);

        // Each battle result from 0 to 4 has its own text, time cost and next card. Any other
        // result keeps the Next that was set earlier.
        switch (result)
        {
            case 0:
                c.Screen.Text(7, TextFrame.BlankPage);
                c.PassHours(0);
                c.Next = CityOutskirtsFought;
                break;
            case 1:
            case 2:
                c.ReportAway();
                c.Screen.Text(8, TextFrame.BlankPage);
                c.PassHours(1);
                c.Next = CityOutskirtsFought;
                break;
            case 3:
                c.Screen.Text(9, TextFrame.BlankPage);
                c.PassHours(0);
                c.Next = OverlandMap;
                break;
            case 4:
                c.Screen.Text(10, TextFrame.BlankPage);
                c.PassHours(3);
                c.Next = Dungeon;
                break;
        }

        // The ban lasts 240 hours when standing was at or below −75, otherwise 120 hours.
        c.EventHere(Banned, c.StandingSeen <= -75 ? 240 : 120);
    }
}
