/*
 * Runs the wall-climb scene. On entry it scores every able member by agility and stealth and keeps
 * the best climber and score in two data words. It also leaves the rope climb visible but
 * unselectable when no one carries a rope, and does the same to the solo climb when the party is
 * not all well. The option hints choose whom a climb concerns by writing Chosen[0], and the climb
 * handlers read that slot back to injure or train the right member. A successful climb leads
 * inside the wall and a failed one leaves the party outside; the remaining options pass no time
 * and go outside or to card 98.
 */
using Jalleren.Cards;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Port of the original's Card 99: climbing the city wall past the guards. The party can climb
/// with a rope (led by the best climber), climb one by one alone, or give up and leave.
/// </summary>
public sealed class ClimbingTheWallPastTheGuards : Card
{
    private const int MainPicture = 280;
    private const int WallPicture = 65;
    private const int FallPicture = 66;
    private const int RopeItem = 59;
    private const int Stealth = 15;
    private const int BestClimberWord = 24056;
    private const int BestScoreWord = 24058;

    /// <summary>
    /// The destination depends on the time of day: a successful climb lands on Inside, while a
    /// failure or turning back lands on Outside.
    /// </summary>
    private static int Outside(CardContext c) => c.IsDaylight ? 14 : 15;
    private static int Inside(CardContext c) => c.IsDaylight ? 9 : 10;

    public override int Number => 99;

    public override int Run(CardContext c)
    {
        Show(c, MainPicture);
        // Next is set to this card first so the scene repeats unless the chosen option's handler
        // assigns another card.
        c.Next = Number;
        CardMenu menu = Menu(c, 0);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);

        bool hasRope = false;
        for (int i = 0; i < c.PartySize; i++)
        {
            // A single rope anywhere in the party is enough, since the loop ORs each member's
            // count check.
            hasRope |= c.CountItems(i, RopeItem) >= 1;
        }

        if (!hasRope)
        {
            // Shown rather than enabled, so the rope climb is listed but cannot be chosen.
            menu[0] = OptionState.Shown;
        }

        if (!c.PartyAllWell())
        {
            menu[1] = OptionState.Shown;
        }

        for (int i = 0; i < c.PartySize; i++)
        {
            if (c.Status(i) == Jalleren.Core.Characters.CharacterStatus.Able)
            {
                int score = ClimbingScore(c, i);
                // The scan compares against whatever score the data word already holds and
                // replaces it only on a strict improvement, so between two equal scores the
                // earlier member keeps the spot.
                if (c.DataWord(BestScoreWord) < score)
                {
                    c.Variables.Chosen[0] = i;
                    c.SetDataWord(BestClimberWord, i);
                    c.SetDataWord(BestScoreWord, score);
                }
            }
        }

        return menu.Run([
            new MenuLine(chance => ClimbWithARope(c, chance), () => BestClimberHint(c), popup: null),
            new MenuLine(chance => ClimbAlone(c, chance), () => WeakestClimberHint(c), popup: null),
            new MenuLine(_ =>
            {
                c.PassHours(0);
                c.Next = Outside(c);
            }, OptionHint.Saying("Success is assured.", -2), popup: null),
            new MenuLine(_ => LeaveForTheWilderness(c), OptionHint.Saying("Success is assured.", -2), popup: null),
            new MenuLine(_ => LeaveForTheWilderness(c),
                () => new OptionHint(-1, "Success is assured.", c.Leader), popup: null),
            new MenuLine(_ => LeaveForTheWilderness(c), OptionHint.Saying("Success is assured.", -2), popup: null),
            GiveUp(c),
            GiveUp(c),
            GiveUp(c),
            GiveUp(c),
        ]);
    }

    private static MenuLine GiveUp(CardContext c) => new(
        _ => LeaveForTheWilderness(c),
        () => new OptionHint(100, "Success is assured.", c.Leader),
        popup: null);

    /// <summary>
    /// Integer division halves the sum, e.g. agility 12 and stealth 9 give (24 + 9) / 2 = 16.
    /// </summary>
    private static int ClimbingScore(CardContext c, int who) =>
        (c.EffectiveAgility(who) * 2 + c.Skill(who, Stealth)) / 2;

    private static void LeaveForTheWilderness(CardContext c)
    {
        c.PassHours(0);
        c.Next = 98;
    }

    private static void ClimbWithARope(CardContext c, int chance)
    {
        // Success needs the chance to exceed the roll: with chance 40, a roll of 39 succeeds and a
        // roll of 40 fails.
        if (chance > c.Random(100))
        {
            ShowPicture(c, WallPicture);
            c.Screen.Text(1, TextFrame.OnPicture);
            // Chosen[0] is the member most recently written by the best-climber hint or by the
            // scan in Run.
            c.PracticeSkill(c.Variables.Chosen[0], Stealth, 7, 10);
            c.PassHours(1);
            c.Next = Inside(c);
        }
        else
        {
            ShowPicture(c, FallPicture);
            c.Screen.Text(2, TextFrame.OnPicture);
            ShowPicture(c, MainPicture);
            c.Injure(c.Variables.Chosen[0], 1, 1, 10);
            c.PracticeSkill(c.Variables.Chosen[0], Stealth, 0, 10);
            c.PassHours(1);
            c.Next = Outside(c);
        }
    }

    private static void ClimbAlone(CardContext c, int chance)
    {
        // The roll is kept so that, on failure, the same number is tested against each member's
        // own score.
        int roll = c.Random(100);
        if (chance > roll)
        {
            c.Screen.Text(3, TextFrame.OnPicture);
            c.PracticeSkill(-2, Stealth, 7, 10);
            c.PassHours(1);
            c.Next = Inside(c);
        }
        else
        {
            int chosenId = c.Variables.Chosen[0];
            for (int i = 0; i < c.PartySize; i++)
            {
                if (c.Status(i) == Jalleren.Core.Characters.CharacterStatus.Able)
                {
                    // Chosen[0] points at each member in turn while their text is shown and is
                    // restored after the loop.
                    c.Variables.Chosen[0] = i;
                    // A member whose score is at or below the shared roll falls and is injured,
                    // while higher scorers get up with a lighter practice; a roll of 30 injures a
                    // member scoring 30 but not one scoring 31.
                    if (roll >= ClimbingScore(c, i))
                    {
                        ShowPicture(c, WallPicture);
                        c.Screen.Text(4, TextFrame.OnPicture);
                        ShowPicture(c, MainPicture);
                        c.Injure(i, 1, 1, 10);
                        c.PracticeSkill(i, Stealth, 0, 5);
                    }
                    else
                    {
                        ShowPicture(c, WallPicture);
                        c.Screen.Text(5, TextFrame.OnPicture);
                        ShowPicture(c, MainPicture);
                        c.PracticeSkill(i, Stealth, 7, 3);
                    }
                }
            }

            c.Variables.Chosen[0] = chosenId;
            c.PassHours(1);
            c.Next = Outside(c);
        }
    }

    private static OptionHint BestClimberHint(CardContext c)
    {
        // Computing this hint also sets Chosen[0], so the rope climb acts on the stored best
        // climber, and the hint's chance is that climber's stored score.
        int climber = c.DataWord(BestClimberWord);
        c.Variables.Chosen[0] = climber;
        return new OptionHint(c.DataWord(BestScoreWord), "", climber);
    }

    private static OptionHint WeakestClimberHint(CardContext c)
    {
        // 999 is the starting value, so if no member is able the hint keeps a chance of 999.
        int result = 999;
        for (int i = 0; i < c.PartySize; i++)
        {
            if (c.Status(i) == Jalleren.Core.Characters.CharacterStatus.Able)
            {
                int score = ClimbingScore(c, i);
                if (score < result)
                {
                    // The weakest able member becomes Chosen[0], and the lowest able score becomes
                    // the solo climb's chance.
                    c.Variables.Chosen[0] = i;
                    result = score;
                }
            }
        }

        return new OptionHint(result, "", -2);
    }
}
