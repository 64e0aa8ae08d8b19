/*
 * Runs the innocents card, where the party can leave, denounce the feast, attack, or pray to one
 * of three saints, and every branch ends by setting c.Next. Denouncing rolls against the party's
 * best Intelligence and SpeakCommon; a failed roll, an attack or a prayer in slot 0 or 1 leads to
 * up to three battle waves in SurviveTheWaves. Before each wave the ointment may be offered, which
 * can end the scene early. Surviving every wave celebrates and leaves through
 * SabbatAftermath.LeaveTheSite.
 */
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>The innocents themselves: denounce the feast, or fight at once.</summary>
public sealed class InnocentsAtTheWitchesFeast : Card
{
    private const int Picture = 138;
    private const int InnocentsPicture = 148;
    private const int AdoptionPicture = 157;

    /// <summary>
    /// Current backdrop, handed to OfferTheOintment so the scene returns when the ointment is
    /// declined; change it only through SetTheScene.
    /// </summary>
    private int _scene;

    public override int Number => 333;

    public override int Run(CardContext c)
    {
        _scene = Picture;
        Show(c, Picture);
        c.Screen.Text(0);
        // Next starts as this card's own number; branches overwrite it with the card to go to.
        c.Next = Number;
        var menu = Menu(c, 1, true);
        menu.ItemBox = () => c.MemberPopupHint("Success is assured.");
        menu.SaintBox = c.SaintPopupChanceHint;
        menu.PopupRatedByItems = true;
        menu.Enable(0, 1);
        c.SetCardItems(System.Array.Empty<int>());
        c.SetCardSaints(new[] { (int)Saint.Elisabeth, (int)Saint.Barbara, (int)Saint.Placidus });
        // Without fact 9 anywhere, more entries are offered, the prayer entry at index 4 follows
        // saint availability, and the innocents' picture becomes the backdrop.
        if (!c.Events.FactAnywhere(1, 9))
        {
            menu.Offer(2, 2, 3);
            menu[4] = c.SaintsUsable();
            _scene = InnocentsPicture;
            Card.ShowPicture(c, InnocentsPicture);
        }

        System.Func<OptionHint> sayNothingMore = OptionHint.Saying("Success is assured.", -2);
        System.Func<OptionHint> persuade = () => PersuasionChance(c);
        // Filler for the last three entries: text 0, no hours passed, and Next set to 98.
        System.Action<int> empty = _ => { c.Screen.Text(0); c.PassHours(0); c.Next = 98; };
        return menu.Run(new[]
        {
            new MenuLine(_ => SabbatAftermath.LeaveTheSite(c), sayNothingMore),
            new MenuLine(chance => Denounce(c, chance), persuade),
            new MenuLine(_ => AttackAtOnce(c), sayNothingMore),
            new MenuLine(chance => Denounce(c, chance), persuade),
            new MenuLine(_ => PrayForTheInnocents(c, menu), OptionHint.Saying("Select a person and a saint.", -2),
                () => c.MemberPopupHint("Success is assured.")),
            new MenuLine(_ => SabbatAftermath.LeaveTheSite(c), sayNothingMore),
            new MenuLine(chance => Denounce(c, chance), persuade),
            new MenuLine(empty, sayNothingMore),
            new MenuLine(empty, sayNothingMore),
            new MenuLine(empty, sayNothingMore),
        });
    }

    /// <summary>
    /// Averages the best Intelligence and best SpeakCommon with integer division: 61 and 40 give
    /// 101 / 2 = 50.
    /// </summary>
    private static OptionHint PersuasionChance(CardContext c)
    {
        var best = c.PartyMaxSkill(Skill.SpeakCommon);
        return OptionHint.ChanceOf((c.PartyMaxAttribute(Attribute.Intelligence) + best) / 2, c.BestMember);
    }

    /// <summary>
    /// A roll from Random(100) at or below the chance succeeds and leaves with rewards; otherwise
    /// the waves are fought.
    /// </summary>
    private void Denounce(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            Card.ShowPicture(c, InnocentsPicture);
            c.Screen.Text(6);
            c.PracticeSkill(-2, Skill.SpeakCommon, 1, 10);
            c.AddSkill(-2, Skill.Virtue, 2);
            c.AddAttribute(-2, Attribute.Endurance, 20);
        }
        else
        {
            SetTheScene(c, SabbatAftermath.FightPicture);
            c.Screen.Text(7);
            // After an escape or defeat, Next already holds WorldMap or Overwhelmed, so nothing
            // more happens here.
            if (!SurviveTheWaves(c)) return;
            CelebrateTheVictory(c);
        }
        SabbatAftermath.LeaveTheSite(c);
    }

    private void AttackAtOnce(CardContext c)
    {
        SetTheScene(c, SabbatAftermath.FightPicture);
        if (SurviveTheWaves(c))
        {
            CelebrateTheVictory(c);
            SabbatAftermath.LeaveTheSite(c);
        }
    }

    /// <summary>
    /// The chosen member invokes the saint at MenuEntrySlot in CardSaints. -1 changes nothing; 0
    /// prints text 5 and sets the prayer entry to Shown; other results branch on MenuSlot.
    /// </summary>
    private void PrayForTheInnocents(CardContext c, CardMenu menu)
    {
        int member = c.MenuMember;
        int line = c.InvokeSaint(member, c.CardSaints[c.MenuEntrySlot]);
        if (line == -1) return;
        if (line == 0)
        {
            c.Screen.Text(5);
            menu[4] = OptionState.Shown;
            return;
        }
        // Slot 2 offers further entries over the adoption picture and leaves Next on this card;
        // slots other than 0 to 2 do nothing.
        switch (c.MenuSlot)
        {
            case 0:
            case 1:
                SetTheScene(c, SabbatAftermath.FightPicture);
                c.Screen.Text(3);
                if (!SurviveTheWaves(c)) break;
                CelebrateTheVictory(c);
                SabbatAftermath.LeaveTheSite(c);
                break;
            case 2:
                menu.Offer(4, 5, 6);
                SetTheScene(c, AdoptionPicture);
                break;
        }
    }

    private void SetTheScene(CardContext c, int picture)
    {
        _scene = picture;
        Card.ShowPicture(c, picture);
    }

    /// <summary>
    /// Waves after the first run only while Over is false; true means all three were survived
    /// without escape.
    /// </summary>
    private bool SurviveTheWaves(CardContext c)
    {
        FightAWave(c, 8);
        if (!SabbatAftermath.Over(c)) FightAWave(c, 9);
        if (!SabbatAftermath.Over(c)) FightAWave(c, 0);
        return !SabbatAftermath.Over(c);
    }

    private void FightAWave(CardContext c, int afterwards)
    {
        if (c.Events.FactAnywhere(1, 13))
            SabbatAftermath.OfferTheOintment(c, 11, 12, 7, _scene,
                _ => OptionHint.Say("Success is assured.", -2), 7, 8);
        if (c.Next == SabbatAftermath.WorldMap) return;
        int result = c.RunBattle(80, -1,
            new[] { (int)Monster.Guard, 3, 2, (int)Monster.MaleCleric, 3, 6, -1, 1, 0 });
        // Results 0 and 1 show the follow-up text unless it is 0; results 2 to 4 drop the party
        // away to Overwhelmed; other results change nothing.
        switch (result)
        {
            case 0:
            case 1:
                if (afterwards != 0) c.Screen.Text(afterwards);
                break;
            case 2:
            case 3:
            case 4:
                c.DropAway();
                c.Next = SabbatAftermath.Overwhelmed;
                break;
        }
    }

    /// <summary>
    /// It does not leave the site, so every caller follows it with LeaveTheSite.
    /// </summary>
    private static void CelebrateTheVictory(CardContext c)
    {
        Card.ShowPicture(c, SabbatAftermath.VictoryPicture);
        c.Screen.Text(10);
        c.AddSkill(-2, Skill.Virtue, 1);
        c.AddAttribute(-2, Attribute.Endurance, 10);
        c.PracticeSkill(-2, Skill.Virtue, 1, 10);
        c.PracticeSkill(-2, Skill.Religion, 1, 10);
    }
}
