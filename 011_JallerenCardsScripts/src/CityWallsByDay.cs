/*
 * Runs the daytime wall scene, offering a bribe, a single climber, a whole-party climb, a potion
 * or a saint. Each menu line sets c.Next to the side street on success or back to a wall card on
 * failure. Run first decides which of the first five options are usable, picks the best climber
 * into _climber and _climbing, and prices the bribe. The menu hints and actions then read those
 * fields and c.Variables.Chosen[0], which several helpers overwrite and restore. Using a potion
 * records a watch event that later leaves the climbing options shown only.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 14 — by day outside the city walls: bribe the sentry, climb over, use a potion or call
/// upon a saint. A climber who succeeds takes the party into the side street; one who fails falls
/// and is hurt.
/// </summary>
public sealed class CityWallsByDay : Card
{
    public const int CardNumber = 14;

    private const int Picture = 280;
    private const int BribePicture = 274;
    private const int TopPicture = 248;
    private const int FallPicture = 65;
    private const int CaughtPicture = 296;
    private const int SaintPicture = 273;

    private const int CityOutskirts = 4;
    private const int SideStreet = 9;
    private const int SideStreetAtNight = 10;
    private const int WallsByNight = 15;

    private const int PotionSuccess = 99;
    private const int Grapple = 59;

    // Things seen while next to the walls
    private const int WallsWatched = 15;

    /// <summary>
    /// Index of the chosen climber and that member's climbing value, filled by Run and read by
    /// ClimberChance and SendUpTheClimber.
    /// </summary>
    private int _climber = 1;
    private int _climbing;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);

        OptionState[] visible = new OptionState[5];
        // Options start as Enabled and are lowered to Shown below when a precondition fails.
        Array.Fill(visible, OptionState.Enabled);

        // The hook count covers the whole party (-2). Without a hook the single climb drops to
        // Shown; with one, the whole-party climb does.
        if (c.CountItems(-2, Grapple) == 0)
        {
            // No grappling hook
            visible[1] = OptionState.Shown;
            visible[3] = OptionState.Shown;
        }
        else
        {
            visible[2] = OptionState.Shown;
        }

        // A watch event recorded here by UseAPotion closes the climbing options.
        if (c.EventAtHere(WallsWatched))
        {
            visible[1] = OptionState.Shown;
            visible[2] = OptionState.Shown;
            visible[3] = OptionState.Shown;
        }

        if (!c.PartyAllWell())
        {
            visible[2] = OptionState.Shown;     // Not all of the party is well
        }

        // The climber is anyone in the party; best climbing value wins
        c.HereQuery(2);
        // Only Able members compete, and because the comparison is strict, the first of several
        // equal values keeps the role.
        for (int member = 0; member < c.PartySize; member += 1)
        {
            if (c.Status(member) == CharacterStatus.Able)
            {
                int eff = ClimbingValue(c, member);
                if (_climbing < eff)
                {
                    _climber = member;
                    _climbing = eff;
                }
            }
        }
        c.Variables.Chosen[0] = _climber;

        // The sentry
        c.StandingSeen = c.Reputation(c.Here);
        // Example: a HereQuery(2) of 9 and a party of four give (3 + 1) * 4 * 14 / 10 = 22
        // pfennigs. Negative standing replaces this price, so a standing of -20 gives 120 / 33 =
        // 3.
        int pfennigs = ((c.HereQuery(2) / 3) + 1) * c.PartySize * CardNumber / 10;
        if (c.StandingSeen < 0)
        {
            pfennigs = (100 - c.StandingSeen) / 33;
        }

        Money bribe = Money.FromPfennigs(pfennigs);
        c.Variables.Money[0] = bribe;
        // If the purse cannot cover the bribe, that option stays visible but is not enabled.
        if (c.State.Party.Purse < bribe)
        {
            visible[0] = OptionState.Shown;
        }

        // Items and saints
        c.SetCardItems([100, 95]);
        c.SetCardSaints([89, 97]);
        // These calls replace the earlier settings of entries 3 and 4 outright.
        visible[3] = c.ItemsUsable();
        visible[4] = c.SaintsUsable();

        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        for (int i = 0; i < visible.Length; i += 1)
        {
            menu[i] = visible[i];
        }

        // Default exit, kept when a line returns without choosing a card, such as a refused saint
        // call.
        c.Next = Number;

        // Ten lines match the ten enabled indices, and the last five all lead to the outskirts.
        return menu.Run(new MenuLine[]
        {
            // Bribe the sentry
            new(() =>
            {
                BribeTheSentry(c, bribe);
            }, OptionHint.Saying("No risk."), null),

            // Climb the walls (or send someone up)
            new((int chance) =>
            {
                // close marks both climbing options Shown so that a failed attempt cannot be
                // repeated from the same menu.
                SendUpTheClimber(c, chance, () => { menu[1] = OptionState.Shown; menu[2] = OptionState.Shown; });
            }, ClimberChance, null),

            // Send up as many climbers as you can!
            new((int chance) =>
            {
                EveryoneClimbs(c, chance, () => { menu[1] = OptionState.Shown; menu[2] = OptionState.Shown; });
            }, () => WeakestClimber(c), null),

            // Make use of potions
            new((int chance) =>
            {
                UseAPotion(c, chance);
            }, OptionHint.Saying("Of course the potion will work!"), () => PotionChance(c, c.MenuSlot)),

            // Use saints
            new((int _) =>
            {
                CallUponASaint(c);
            }, OptionHint.Saying("Select a person and a saint."), () => SaintChance(c)),

            new(() =>
            {
                c.Next = CityOutskirts;
                c.PassHours(0);
            }, OptionHint.Saying("No risk."), null),

            BackOutside(c, TextFrame.BlankPage, () => OptionHint.Say("No risk.", c.Leader)),

            BackOutside(c, TextFrame.BlankPage, () => OptionHint.ChanceOf(100, c.Leader)),

            BackOutside(c, TextFrame.BlankPage, () => OptionHint.ChanceOf(100, c.Leader)),

            BackOutside(c, TextFrame.OnPicture, () => OptionHint.ChanceOf(100, c.Leader)),
        });
    }

    /// <summary>
    /// Agility counts twice and skill 15 once, then the sum is halved. Agility 40 and skill 30 give
    /// (80 + 30) / 2 = 55, which is used directly as a percentage.
    /// </summary>
    private static int ClimbingValue(CardContext c, int member)
    {
        int
            agility = c.EffectiveAgility(member),
            eff = (agility * 2 + c.Skill(member, 15)) / 2;
        return eff;
    }

    /// <summary>
    /// After a failure the party stays at the walls: on this card by day, or on card 15 once night
    /// has fallen.
    /// </summary>
    private static int WallsForTheHour(CardContext c)
    {
        if (!c.IsDaylight)
        {
            return WallsByNight;
        }

        return CardNumber;              // A new hour of sentry duty
    }

    private static void BribeTheSentry(CardContext c, Money bribe)
    {
        // The purse pays first; Run enables this option only when the purse covers the bribe.
        c.State.Party.Purse = c.State.Party.Purse.Subtract(bribe);

        ShowPicture(c, BribePicture);
        c.Screen.Text(1);

        c.PassHours(1);
        c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
    }

    private OptionHint ClimberChance()
    {
        return OptionHint.ChanceOf(_climbing, _climber);
    }

    private void SendUpTheClimber(CardContext c, int chance, Action close)
    {
        c.Variables.Chosen[0] = _climber;

        // On success the climber practises skill 15 and crosses in one hour, and the side street's
        // day or night version is chosen after that hour.
        if (c.Random(100) < chance)
        {
            ShowPicture(c, TopPicture);
            c.Screen.Text(3);

            c.PracticeSkill(_climber, 15, 7, SideStreetAtNight);
            c.PassHours(1);
            c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
        }
        else
        {
            // Falls and is hurt, then back at the walls
            ShowPicture(c, FallPicture);
            c.Screen.Text(4);
            Show(c, Picture);

            // On a fall the climber is injured and still practises, with 0 where a success passes
            // 7.
            c.Injure(_climber, 0, 1, SideStreetAtNight);
            c.PracticeSkill(_climber, 15, 0, SideStreetAtNight);
            c.PassHours(1);

            close();
            c.Next = WallsForTheHour(c);
        }
    }

    /// <summary>
    /// The whole party is only as good as its weakest Able member, so that member's value is the
    /// odds shown and that member goes into Chosen[0].
    /// </summary>
    private static OptionHint WeakestClimber(CardContext c)
    {
        int climbing = 999;                 // Weakest climber found

        for (int member = 0; member < c.PartySize; member += 1)
        {
            if (c.Status(member) == CharacterStatus.Able)
            {
                int eff = ClimbingValue(c, member);
                if (eff < climbing)
                {
                    c.Variables.Chosen[0] = member;
                    climbing = eff;
                }
            }
        }

        return OptionHint.ChanceOf(climbing, -2);
    }

    private void EveryoneClimbs(CardContext c, int chance, Action close)
    {
        // One roll for everyone; those whose climbing value beats it still get over
        int roll = c.Random(100);
        // Below the chance, the whole party is over at once and everyone practises together.
        if (roll < chance)
        {
            ShowPicture(c, TopPicture);
            c.Screen.Text(11);

            c.PracticeSkill(-2, 15, 7, SideStreetAtNight);
            c.PassHours(1);
            c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;

            return;
        }

        int saved = c.Variables.Chosen[0];
        // Indexed by party slot, so five entries cover the largest party.
        Span<bool> climbed = stackalloc bool[5];

        // Otherwise every non-Empty member is measured against the same roll. With a roll of 60, a
        // value of 55 falls and is injured while 70 gets up. Falls are shown first, climbers
        // afterwards.
        for (int member = 0; member < c.PartySize; member += 1)
        {
            if (c.Status(member) != CharacterStatus.Empty)
            {
                if (ClimbingValue(c, member) <= roll)
                {
                    c.Variables.Chosen[0] = member;
                    ShowPicture(c, FallPicture);
                    c.Screen.Text(12);
                    Show(c, Picture);

                    c.Injure(member, 0, 1, SideStreetAtNight);
                    c.PracticeSkill(member, 15, 7, 2);
                }
                else
                {
                    climbed[member] = true;             // Up at the right moment
                    c.PracticeSkill(member, 15, 7, 5);
                }
            }
        }

        for (int member = 0; member < c.PartySize; member += 1)
        {
            if (climbed[member])
            {
                c.Variables.Chosen[0] = member;
                ShowPicture(c, TopPicture);
                c.Screen.Text(13);
                Show(c, Picture);
            }
        }

        // Even members who got over end the turn with the party back at the walls, and Chosen[0]
        // gets its earlier value back.
        close();
        c.Variables.Chosen[0] = saved;

        c.PassHours(1);
        c.Next = WallsForTheHour(c);
    }

    /// <summary>
    /// Example: a skill 4 of 30 gives 70 for the first potion slot and 70 * 8 / 10 = 56 for the
    /// second, and the result is kept within 0 to 99.
    /// </summary>
    private static OptionHint PotionChance(CardContext c, int slot)
    {
        c.Variables.Chosen[0] = c.MenuMember;

        int
            skill = c.Skill(c.MenuMember, 4) + 40,
            chance;

        if (slot == 0)
        {
            chance = skill;
        }
        else
        {
            chance = skill * 8 / 10;
        }

        return OptionHint.ChanceOf(Math.Clamp(chance, 0, 99), c.MenuMember);
    }

    private static void UseAPotion(CardContext c, int chance)
    {
        // The potion is taken before the roll, so it is spent whether or not it works.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);

        if (c.Random(100) < chance)
        {
            // The potion works
            c.Screen.Text(c.MenuSlot == 0 ? 5 : 6);

            c.PracticeSkill(c.MenuMember, 4, 7, SideStreetAtNight);
            c.PassHours(0);
            // A working potion leads to card 99 with no hours passing.
            c.Next = PotionSuccess;
        }
        else
        {
            // Caught
            ShowPicture(c, CaughtPicture);
            c.Screen.Text(7);

            c.PracticeSkill(c.MenuMember, 4, 0, SideStreetAtNight);
            c.PassHours(1);
            c.Next = WallsForTheHour(c);
        }

        // Recorded on either outcome; this WallsWatched event is what Run checks on later visits
        // to close the climbing options.
        c.Events.Renew(-2, c.Here, 0, WallsWatched, 1, PotionSuccess, 0, 30);
    }

    private static OptionHint SaintChance(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        // Uses the saint of the selected entry and shows a low-to-high range rather than a single
        // percentage.
        int saint = c.CardSaints[c.MenuEntrySlot];

        int
            low = c.SaintChanceLow(c.MenuMember, saint),
            high = c.SaintChanceHigh(c.MenuMember, saint);

        return OptionHint.Say(c.ChanceText(low, high), c.MenuMember);
    }

    private void CallUponASaint(CardContext c)
    {
        int effect = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 leaves everything unchanged, so Next stays on this card as Run set it.
        if (effect == -1)
        {
            return;
        }

        // _climber briefly holds the previous Chosen[0] while the invoking member is named in the
        // texts, and it is written back at the end.
        _climber = c.Variables.Chosen[0];
        c.Variables.Chosen[0] = c.MenuMember;

        // Only an effect of 1 succeeds: standing here is adjusted and the party enters the side
        // street's day version with no time passing. Any other value keeps the party on this card.
        if (effect - 1 == 0)
        {
            ShowPicture(c, SaintPicture);
            c.Screen.Text(9);

            c.AdjustReputation(c.Here, 1, 4);
            c.PassHours(0);
            c.Next = SideStreet;
        }
        else
        {
            c.Screen.Text(10);

            c.PassHours(0);
            c.Next = CardNumber;
        }

        c.Variables.Chosen[0] = _climber;
    }

    /// <summary>
    /// Builds one of the exit lines; the lines differ only in text frame and hint.
    /// </summary>
    private static MenuLine BackOutside(CardContext c, TextFrame frame, Func<OptionHint> hint)
    {
        return new MenuLine(() =>
        {
            c.Screen.Text(0, frame);
            c.Next = CityOutskirts;
            c.PassHours(0);
        }, hint);
    }
}
