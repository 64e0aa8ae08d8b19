/*
 * Runs the night wall scene, offering a single climb, a whole-party climb, forcing the sewer
 * grating, a potion or a saint. Each menu line sets c.Next to the side street on success or to a
 * wall card on failure. Run marks which of the first five options are usable, picks the best Able
 * climber into _climber and _climbing, and fills the card's items and saints before the menu runs.
 * Hint methods write the member they rate into c.Variables.Chosen[0], and ForceTheGrating reads
 * that value back, so the grating hint must run before its action. A failed grating attempt
 * records an event that closes that option on later visits.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 15 — outside the city walls at night: climb over, force the sewer grating, use a potion
/// or call upon a saint.
/// </summary>
public sealed class CityWallsByNight : Card
{
    public const int CardNumber = 15;

    private const int Picture = 0;
    private const int TopPicture = 273;
    private const int FallPicture = 66;
    private const int SewerPicture = 42;
    private const int GratingPicture = 43;
    private const int PotionPicture = 275;
    private const int EludePicture = 59;
    private const int StairsPicture = 13;

    private const int CityOutskirts = 4;
    private const int SideStreet = 9;
    private const int SideStreetAtNight = 10;
    private const int WallsByDay = 14;

    private const int Grapple = 59;

    // Things seen while on a night watch here
    private const int SewerWatched = 16;

    /// <summary>
    /// Best climber and that member's value, recomputed on each Run; EveryoneClimbs overwrites
    /// _climbing later.
    /// </summary>
    private int _climber = 1;
    private int _climbing;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);

        OptionState[] visible = new OptionState[5];
        Array.Fill(visible, OptionState.Enabled);

        // Without a hook anywhere in the party (-2), the single climb drops to Shown.
        if (c.CountItems(-2, Grapple) == 0)
        {
            // No grappling hook
            visible[0] = OptionState.Shown;
        }

        if (!c.PartyAllWell())
        {
            visible[1] = OptionState.Shown;     // Not all of the party is well
        }

        // The value is reset before the search. Only Able members count, and because the
        // comparison is strict, the first of several equal values keeps the role.
        _climbing = 0;
        for (int member = 0; member < c.PartySize; member += 1)
        {
            if (c.Status(member) == CharacterStatus.Able)
            {
                int eff = ClimbingValue(c, member);
                if (eff > _climbing)
                {
                    _climber = member;
                    _climbing = eff;
                }
            }
        }
        c.Variables.Chosen[0] = _climber;

        // The event left by a failed grating attempt closes that option.
        if (c.EventAtHere(SewerWatched))
        {
            visible[2] = OptionState.Shown;
        }

        c.StandingSeen = c.Reputation(c.Here);

        c.SetCardItems([99, 102]);
        c.SetCardSaints([21, 89, 97]);
        visible[3] = c.ItemsUsable();
        visible[4] = c.SaintsUsable();

        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        for (int i = 0; i < visible.Length; i += 1)
        {
            menu[i] = visible[i];
        }

        c.Next = Number;

        // Ten lines match the ten enabled indices, and the last five all return to the outskirts.
        return menu.Run(new MenuLine[]
        {
            // Climb the walls
            new((int chance) =>
            {
                // After a fall, close marks both climbing options Shown so neither can be tried
                // again from this menu.
                SendUpTheClimber(c, chance, () => { menu[0] = OptionState.Shown; menu[1] = OptionState.Shown; });
            }, ClimberChance, null),

            // Send up as many climbers as you can!
            new((int chance) =>
            {
                EveryoneClimbs(c, chance, () => { menu[0] = OptionState.Shown; menu[1] = OptionState.Shown; });
            }, () => EveryoneChance(c), null),

            // Force the sewer grating
            new((int chance) =>
            {
                ForceTheGrating(c, chance);
            }, () => GratingChance(c), null),

            // Use a potion
            new((int _) =>
            {
                UseAPotion(c);
            }, OptionHint.Saying("Select a person and a potion."), () => PotionHint(c)),

            // Use saints
            new((int _) =>
            {
                CallUponASaint(c);
            }, OptionHint.Saying("Select a person and a saint."), () => SaintChance(c)),

            new(() =>
            {
                c.PassHours(0);
                c.Next = CityOutskirts;
            }, () => OptionHint.Say("No risk.", c.Leader), null),

            BackOutside(c), BackOutside(c), BackOutside(c), BackOutside(c),
        });
    }

    /// <summary>
    /// The skill number here is the constant 15, the same skill card 14 uses. Agility 40 and skill
    /// 30 give (80 + 30) / 2 = 55.
    /// </summary>
    private static int ClimbingValue(CardContext c, int member)
    {
        int
            agility = c.EffectiveAgility(member),
            eff = (agility * 2 + c.Skill(member, CardNumber)) / 2;
        return eff;
    }

    /// <summary>
    /// After a failure the party stays on this card while it is dark and moves to card 14 once day
    /// has come.
    /// </summary>
    private static int WallsForTheHour(CardContext c)
    {
        if (!c.IsDaylight)
        {
            return CardNumber;              // A new hour of night watch
        }

        return WallsByDay;
    }

    private OptionHint ClimberChance()
    {
        return OptionHint.ChanceOf(_climbing, _climber);
    }

    private void SendUpTheClimber(CardContext c, int chance, Action close)
    {
        if (c.Random(100) < chance)
        {
            // Success — as in card 14's version
            ShowPicture(c, TopPicture);
            c.Screen.Text(1);

            // On success the climber practises and an hour passes, and the day or night side
            // street is picked after that hour.
            c.PracticeSkill(_climber, CardNumber, 7, SideStreetAtNight);
            c.PassHours(1);
            c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
        }
        else
        {
            // Fail — as in card 14's version — and the adventurer is back
            ShowPicture(c, FallPicture);
            c.Screen.Text(2, TextFrame.BlankPage);
            Show(c, Picture);

            // A fall injures the climber, who still practises with 0 where a success passes 7.
            c.Injure(_climber, 0, 1, SideStreetAtNight);

            c.PracticeSkill(_climber, CardNumber, 0, SideStreetAtNight);
            c.PassHours(1);

            close();
            c.Next = WallsForTheHour(c);
        }
    }

    // Odds shown for the whole party's climb
    private OptionHint EveryoneChance(CardContext c)
    {
        // Each Able member whose value is below _climbing replaces the previous pick, so the last
        // such member ends in Chosen[0] and that member's value is the one shown.
        int best = 999;

        for (int member = 0; member < c.PartySize; member += 1)
        {
            if (c.Status(member) == CharacterStatus.Able)
            {
                int eff = (c.Skill(member, CardNumber) + (c.EffectiveAgility(member) << 1)) / 2;
                if (_climbing > eff)
                {
                    c.Variables.Chosen[0] = member;
                    best = eff;
                }
            }
        }

        return OptionHint.ChanceOf(best, -2);
    }

    private void EveryoneClimbs(CardContext c, int chance, Action close)
    {
        // One shared roll: below the chance, the whole party is over in an hour.
        int roll = c.Random(100);
        if (roll < chance)
        {
            // Everyone out — as in card 14's version
            ShowPicture(c, TopPicture);
            c.Screen.Text(3);
            Show(c, Picture);

            c.PracticeSkill(-2, CardNumber, 7, SideStreetAtNight);
            c.PassHours(1);
            c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;

            return;
        }

        // A maximum of 5 characters can be in your party
        int saved = c.Variables.Chosen[0];
        Span<bool> climbed = stackalloc bool[5];

        for (int member = 0; member < c.PartySize; member += 1)
        {
            if (c.Status(member) != CharacterStatus.Empty)
            {
                // _climbing is overwritten with each member's value in turn, so after a failed
                // group climb it holds the last checked member's value until Run recomputes it.
                // With a roll of 60, a value of 70 gets up while 55 falls and is injured.
                _climbing = ClimbingValue(c, member);
                if (roll < _climbing)
                {
                    climbed[member] = true;
                }
                else
                {
                    c.Variables.Chosen[0] = member;
                    ShowPicture(c, FallPicture);
                    c.Screen.Text(11);
                    Show(c, Picture);

                    c.Injure(member, 0, 1, SideStreetAtNight);
                }

                // Every non-Empty member practises, whether that member got up or fell.
                c.PracticeSkill(member, CardNumber, 0, 5);
            }
        }

        for (int member = 0; member < c.PartySize; member += 1)
        {
            if (climbed[member])
            {
                c.Variables.Chosen[0] = member;
                ShowPicture(c, FallPicture);
                c.Screen.Text(12);
                Show(c, Picture);
            }
        }

        // Chosen[0] gets its earlier value back after the per-member texts, and the party still
        // ends at the walls, including those who got up.
        c.Variables.Chosen[0] = saved;

        c.PassHours(1);
        close();
        c.Next = WallsForTheHour(c);
    }

    private static OptionHint GratingChance(CardContext c)
    {
        // Strongest in the party
        int strongest = 0;

        for (int member = 0; member < c.PartySize; member += 1)
        {
            // Attribute 1 is read for every member whatever their status, and the strongest goes
            // into Chosen[0]. Example: a value of 50 gives (50 << 4) / 10 = 80.
            if (c.Attribute(member, 1) > strongest)
            {
                strongest = c.Attribute(member, 1);
                c.Variables.Chosen[0] = member;
            }
        }

        return OptionHint.ChanceOf((strongest << 4) / 10, c.Variables.Chosen[0]);
    }

    private static void ForceTheGrating(CardContext c, int chance)
    {
        // Relies on GratingChance having already stored the strongest member in Chosen[0].
        int strongest = c.Variables.Chosen[0];

        // The attribute 0 cost is paid before the roll, so it also applies on failure.
        c.AddAttribute(strongest, 0, -3);

        if (c.Random(100) < chance)
        {
            ShowPicture(c, SewerPicture);
            c.Screen.Text(4);

            // On success, standing is adjusted only while it is positive, and HereQuery(2) / 3
            // hours pass, so a query value of 9 costs three hours.
            if (c.Reputation(c.Here) > 0)
            {
                c.AdjustReputation(c.Here, -2, -4);
            }

            c.PassHours(c.HereQuery(2) / 3);
            c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
        }
        else
        {
            // The attempt is noted
            c.Events.Renew(strongest, c.Here, 0, SewerWatched, 3, 99, 0, 500);

            // The SewerWatched event recorded just above for this member is what Run checks to
            // close the grating option.
            ShowPicture(c, GratingPicture);
            c.Screen.Text(5);

            c.PassHours(1);
            c.Next = WallsForTheHour(c);
        }
    }

    private static OptionHint PotionHint(CardContext c)
    {
        // Sets Chosen[0] for the text. UseAPotion makes no roll, and both slots end in the side
        // street.
        c.Variables.Chosen[0] = c.MenuMember;
        return OptionHint.Say("Success is assured.", c.MenuMember);
    }

    private static void UseAPotion(CardContext c)
    {
        // The potion is taken first, and the slot alone decides the outcome.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);

        if (c.MenuSlot == 0)
        {
            ShowPicture(c, PotionPicture);
            c.Screen.Text(6);

            c.PassHours(1);
            c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
        }
        else
        {
            ShowPicture(c, EludePicture);
            c.Screen.Text(7);

            // Standing gets the -1/-3 adjustment while above -10 and the -2/-4 one otherwise. This
            // path costs no time and always lands on the night side street.
            if (c.Reputation(c.Here) > -10)
            {
                c.AdjustReputation(c.Here, -1, -3);
            }
            else
            {
                c.AdjustReputation(c.Here, -2, -4);
            }

            c.PassHours(0);
            c.Next = SideStreetAtNight;
        }
    }

    private static OptionHint SaintChance(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int saint = c.CardSaints[c.MenuEntrySlot];

        int
            low = c.SaintChanceLow(c.MenuMember, saint),
            high = c.SaintChanceHigh(c.MenuMember, saint);

        return OptionHint.Say(c.ChanceText(low, high), c.MenuMember);
    }

    private static void CallUponASaint(CardContext c)
    {
        // A result of -1 leaves Next on this card as Run set it.
        int effect = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (effect == -1)
        {
            return;
        }

        if (effect != 0)
        {
            // Any non-zero effect succeeds. MenuSlot picks which picture and text describe the
            // crossing, and an hour passes either way.
            if (c.MenuSlot == 0)
            {
                ShowPicture(c, StairsPicture);
                c.Screen.Text(8);
            }
            else
            {
                ShowPicture(c, TopPicture);
                c.Screen.Text(9);
            }

            c.PassHours(1);
            c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
        }
        else
        {
            // A zero effect costs an hour and returns the party to a wall card.
            c.Screen.Text(10);

            c.PassHours(1);
            c.Next = WallsForTheHour(c);
        }
    }

    /// <summary>
    /// Makes one of the four identical exit lines, whose hint offers the leader a certain chance.
    /// </summary>
    private static MenuLine BackOutside(CardContext c)
    {
        return new MenuLine(() =>
        {
            c.Screen.Text(0);
            c.Next = CityOutskirts;
            c.PassHours(0);
        }, () => OptionHint.ChanceOf(100, c.Leader));
    }
}
