/*
 * Runs the summoning card, whose entries depend on facts left by card 329. With fact 14 the party
 * first faces the priest and can slip away, meet his gaze or pray; otherwise the ritual choices
 * open at once. Meeting the gaze or a prayer result other than 0 opens the ritual choices;
 * failures lead to FightTheWaves, three battles ending in card 332 when survived. When fact 13 is
 * known the ointment is offered before each wave, and _picture lets it restore the backdrop.
 * Defeat goes to 334, escape to 12.
 */
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>The summoning itself: leave, pray, fight the crowd or the demon.</summary>
public sealed class SabbatSummoning : Card
{
    private const int Picture = 133;
    private const int PriestPicture = 219;
    private const int RitualPicture = 150;
    private const int CrowdPicture = 148;
    private const int ThrongPicture = 160;
    private const int DemonPicture = 151;
    private const int SwoonPicture = 143;
    private const int OintmentPicture = 149;
    private const int DemonFight = 18;

    /// <summary>
    /// Current backdrop; OfferTheOintment shows it again when declined, so each backdrop change
    /// also updates it.
    /// </summary>
    private int _picture;

    public override int Number => 330;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        // Stores the nearest location of type 22 to the party's map position before the quest
        // starts.
        c.Variables.Location = c.NearestLocationOfType(c.State.MapPosition.X, c.State.MapPosition.Y, 22);
        c.Next = Number;
        c.StartQuest7();
        c.Screen.Text(0);
        var menu = Menu(c, 1, true);
        if (SabbatFieldFacts.Known(c, 14))
        {
            menu.Offer(1, 0, 1, 2);
            _picture = PriestPicture;
        }
        else
        {
            Show(c, PriestPicture);
            c.Screen.Text(5);
            OfferTheRitualChoices(c, menu);
            _picture = RitualPicture;
        }
        Card.ShowPicture(c, _picture);
        c.SetCardItems(System.Array.Empty<int>());
        c.SetCardSaints(new[] { (int)Saint.Margaret, (int)Saint.John });
        // Only a prayer entry that isn't Hidden is narrowed by saint availability.
        if (menu[2] != OptionState.Hidden) menu[2] = c.SaintsUsable();

        System.Func<OptionHint> sayNothingMore = OptionHint.Saying("Success is assured.", -2);
        var textEnd = new MenuLine(_ => { c.Screen.Text(0); c.PassHours(0); c.Next = 98; }, sayNothingMore);
        return menu.Run(new[]
        {
            new MenuLine(chance => SlipAway(c, chance), () => OptionHint.ChanceOf(c.PartyAverageSkill(Skill.Stealth), -2)),
            new MenuLine(chance => MeetHisGaze(c, menu, chance), () => OptionHint.ChanceOf(c.PartyAverageSkill(Skill.Virtue), -2)),
            new MenuLine(_ => PrayForStrength(c, menu), OptionHint.Saying("Select a person and a saint.", -2),
                c.SaintPopupChanceHint),
            new MenuLine(chance => SlipAway(c, chance), () => EscapeChance(c)),
            new MenuLine(_ => ChallengeTheThrong(c), sayNothingMore),
            new MenuLine(_ => FightTheDemon(c, 16), sayNothingMore),
            new MenuLine(_ => LetTheRitualFinish(c), OptionHint.Saying("You can always encounter the unknown", -2)),
            new MenuLine(_ => FightTheDemon(c, 15), sayNothingMore),
            textEnd,
            textEnd,
        });
    }

    private static void OfferTheRitualChoices(CardContext c, CardMenu menu)
    {
        menu.Offer(2, 3, 4, 5, 6);
        // Entry 7, the second demon challenge, is enabled only once fact 15 is known, which card
        // 329 notes when sabotage succeeds.
        menu[7] = SabbatFieldFacts.Known(c, 15) ? OptionState.Enabled : OptionState.Hidden;
    }

    private void TheRitualBegins(CardContext c, CardMenu menu)
    {
        c.Screen.Text(5);
        OfferTheRitualChoices(c, menu);
        _picture = RitualPicture;
        Card.ShowPicture(c, _picture);
    }

    /// <summary>
    /// Averages two party averages: Streetwise 40 and Stealth 61 give 101 / 2 = 50.
    /// </summary>
    private static OptionHint EscapeChance(CardContext c)
    {
        int disguise = c.PartyAverageSkill(Skill.Streetwise);
        int stealth = c.PartyAverageSkill(Skill.Stealth);
        return OptionHint.ChanceOf((disguise + stealth) / 2, -2);
    }

    /// <summary>
    /// Success costs 2 Virtue and 15 Endurance, plus 2 maximum Endurance unless fact 9 is known,
    /// then goes to card 12; failure faces the throng.
    /// </summary>
    private void SlipAway(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            Card.ShowPicture(c, CrowdPicture);
            c.Screen.Text(3);
            c.AddSkill(-2, Skill.Virtue, -2);
            c.AddAttribute(-2, Attribute.Endurance, -15);
            if (!SabbatFieldFacts.Known(c, 9)) c.AddAttributeMaximum(-2, Attribute.Endurance, -2);
            SabbatFieldFacts.AbandonSite(c);
            c.Next = 12;
            return;
        }
        Card.ShowPicture(c, PriestPicture);
        c.Screen.Text(4);
        FaceTheThrong(c);
    }

    /// <summary>
    /// Success prints text 9 and opens the ritual choices on this card; failure prints text 10 and
    /// starts the waves.
    /// </summary>
    private void MeetHisGaze(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
        {
            Card.ShowPicture(c, CrowdPicture);
            c.Screen.Text(9);
            Card.ShowPicture(c, PriestPicture);
            TheRitualBegins(c, menu);
        }
        else
        {
            Card.ShowPicture(c, CrowdPicture);
            c.Screen.Text(10);
            FaceTheThrong(c);
        }
    }

    /// <summary>
    /// -1 changes nothing; any result but 0 opens the ritual choices; 0 starts the waves.
    /// </summary>
    private void PrayForStrength(CardContext c, CardMenu menu)
    {
        int line = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (line == -1) return;
        if (line != 0)
        {
            Card.ShowPicture(c, CrowdPicture);
            c.Screen.Text(11);
            _picture = PriestPicture;
            Card.ShowPicture(c, _picture);
            TheRitualBegins(c, menu);
            return;
        }
        Card.ShowPicture(c, ThrongPicture);
        c.Screen.Text(12);
        FightTheWaves(c);
    }

    private void ChallengeTheThrong(CardContext c)
    {
        _picture = ThrongPicture;
        Card.ShowPicture(c, _picture);
        c.Screen.Text(13);
        FightTheWaves(c);
    }

    private void FaceTheThrong(CardContext c)
    {
        _picture = ThrongPicture;
        Card.ShowPicture(c, _picture);
        FightTheWaves(c);
    }

    private static bool Over(CardContext c) => c.Next is 12 or 334;

    /// <summary>
    /// Waves use texts 6, 7 and none, each after the first only while Over is false. Survivors are
    /// redeemed if fact 16 is known, otherwise they lose 2 Virtue and 15 Endurance; either way Next
    /// becomes 332.
    /// </summary>
    private void FightTheWaves(CardContext c)
    {
        FightAWave(c, 6);
        if (!Over(c)) FightAWave(c, 7);
        if (!Over(c)) FightAWave(c, 0);
        if (!Over(c))
        {
            if (SabbatFieldFacts.Known(c, 16))
                Redeemed(c);
            else
            {
                c.AddSkill(-2, Skill.Virtue, -2);
                c.AddAttribute(-2, Attribute.Endurance, -15);
            }
            c.Next = 332;
        }
    }

    /// <summary>
    /// challenge is the text block of the chosen entry, 16 or 15. The first wave passes DemonFight,
    /// which selects battle 115 in FightAWave. The later waves use the ordinary battle, and
    /// surviving all three always redeems and goes to 332.
    /// </summary>
    private void FightTheDemon(CardContext c, int challenge)
    {
        Card.ShowPicture(c, RitualPicture);
        c.Screen.Text(challenge);
        c.Screen.Text(17);
        SabbatFieldFacts.Note(c, 16, 72);
        _picture = DemonPicture;
        Card.ShowPicture(c, _picture);
        FightAWave(c, DemonFight);
        // The throng backdrop is set before the next wave so that an ointment offered then
        // restores it.
        _picture = ThrongPicture;
        Card.ShowPicture(c, _picture);
        if (!Over(c)) FightAWave(c, 7);
        if (!Over(c)) FightAWave(c, 0);
        if (!Over(c))
        {
            Redeemed(c);
            c.Next = 332;
        }
    }

    private static void Redeemed(CardContext c)
    {
        c.AddSkill(-2, Skill.Virtue, 1);
        c.AddAttribute(-2, Attribute.Endurance, 10);
        c.PracticeSkill(-2, Skill.Virtue, 1, 10);
        c.PracticeSkill(-2, Skill.Religion, 1, 10);
    }

    /// <summary>
    /// text is the block shown after a won battle; 0 shows none, and DemonFight also switches to
    /// the demon battle.
    /// </summary>
    private void FightAWave(CardContext c, int text)
    {
        if (SabbatFieldFacts.Known(c, 13))
            OfferTheOintment(c);
        // Escape through the ointment sets Next to 12, so the battle is skipped.
        if (c.Next == 12) return;
        int result = text == DemonFight
            ? c.RunBattle(115, -1,
                new[] { (int)Monster.Lightning, 5, 1, -1, 0, 0, -1, 0, 0 })
            : c.RunBattle(78, -1,
                new[] { (int)Monster.Guard, 4, 1, (int)Monster.MaleCleric, 3, 7, -1, 0, 0 });
        // Results 2 to 4 drop the party away to 334; results other than 0 to 4 change nothing.
        switch (result)
        {
            case 0:
            case 1:
                if (text != 0) c.Screen.Text(text);
                break;
            case 2:
            case 3:
            case 4:
                c.DropAway();
                c.Next = 334;
                break;
        }
    }

    private void OfferTheOintment(CardContext c)
    {
        Card.ShowPicture(c, OintmentPicture);
        var lines = new OptionState[20];
        lines[8] = lines[9] = OptionState.Enabled;
        if (c.Screen.Choose(19, lines,
                _ => OptionHint.Say("Success is assured.", -2)) != 8)
        {
            Card.ShowPicture(c, _picture);
            return;
        }
        c.Screen.Text(20);
        SabbatFieldFacts.AbandonSite(c);
        c.Next = 12;
        if (SabbatFieldFacts.Known(c, 9))
        {
            c.AddSkill(-2, Skill.Virtue, -1);
            c.AddAttribute(-2, Attribute.Endurance, -10);
        }
        else
        {
            c.AddSkill(-2, Skill.Virtue, -2);
            c.AddAttribute(-2, Attribute.Endurance, -25);
        }
    }

    /// <summary>
    /// Subtracts 3 from fact 7, costs 2 Virtue and 20 Endurance, and moves to the feast card 331.
    /// </summary>
    private static void LetTheRitualFinish(CardContext c)
    {
        Card.ShowPicture(c, SwoonPicture);
        c.Screen.Text(14);
        SabbatFieldFacts.Add(c, 7, -3);
        c.AddSkill(-2, Skill.Virtue, -2);
        c.AddAttribute(-2, Attribute.Endurance, -20);
        c.Next = 331;
    }
}
