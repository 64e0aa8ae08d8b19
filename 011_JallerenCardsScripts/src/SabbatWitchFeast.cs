/*
 * Runs the feast card reached from card 330. The party can leave, leave in shame, go to card 333,
 * or after entry 3 try to baptize, preach to, or pray for the innocents. Saving them notes fact 9,
 * which lightens the escape penalties here and on card 330, and moves to 333. A failed sermon
 * leads to three battle waves. When fact 13 is known the ointment is offered before each wave; it
 * can end the scene early, and _picture lets it restore the backdrop.
 */
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>The feast beside the altar: leave, stay, baptize or preach the innocents.</summary>
public sealed class SabbatWitchFeast : Card
{
    private const int Picture = 133;
    private const int FeastPicture = 138;
    private const int OintmentPicture = 149;
    private const int ThrongPicture = 160;
    private const int MaidenPicture = 157;

    /// <summary>
    /// Backdrop to restore after a declined ointment offer.
    /// </summary>
    private int _picture;

    public override int Number => 331;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;
        var menu = Menu(c, 2, true);
        menu.ItemBox = () => c.MemberPopupHint("Success is assured.");
        menu.SaintBox = c.SaintPopupChanceHint;
        menu.PopupRatedByItems = true;
        menu.Enable(2, 3, 4);
        c.SetCardItems(System.Array.Empty<int>());
        c.SetCardSaints(new[] { (int)Saint.None, (int)Saint.Agnes, (int)Saint.Anne, (int)Saint.Laurentius });
        c.Screen.Text(0);
        // With fact 9 already known, more entries are offered and the ointment picture becomes the
        // backdrop.
        if (SabbatFieldFacts.Known(c, 9))
        {
            menu.Offer(1, 0);
            _picture = OintmentPicture;
        }
        else
            _picture = FeastPicture;
        Card.ShowPicture(c, _picture);

        System.Func<OptionHint> sayNothingMore = OptionHint.Saying("Success is assured.", -2);
        var textEnd = new MenuLine(_ => { c.Screen.Text(0); c.PassHours(0); c.Next = 98; }, sayNothingMore);
        // Entry 3 prints text 3 and offers entries 5, 6 and 7: baptism, sermon and prayer.
        return menu.Run(new[]
        {
            new MenuLine(_ => LeaveTheSabbat(c), sayNothingMore),
            new MenuLine(_ => { c.Next = 333; }, sayNothingMore),
            new MenuLine(_ => LeaveInShame(c), sayNothingMore),
            new MenuLine(_ => { c.Screen.Text(3); menu.Offer(12, 5, 6, 7); }, sayNothingMore),
            new MenuLine(_ => { c.Next = 333; }, sayNothingMore),
            new MenuLine(chance => BaptizeTheInnocents(c, chance), () => BaptismChance(c)),
            new MenuLine(chance => Preach(c, chance), () => PreachingChance(c)),
            new MenuLine(_ => PrayForTheInnocents(c), OptionHint.Saying("Select a person and a saint.", -2),
                () => c.MemberPopupHint("Success is assured.")),
            textEnd,
            textEnd,
        });
    }

    private static void LeaveTheSabbat(CardContext c)
    {
        SabbatFieldFacts.AbandonSite(c);
        c.Next = 12;
    }

    private static void LeaveInShame(CardContext c)
    {
        c.AddSkill(-2, Skill.Virtue, -2);
        c.AddAttribute(-2, Attribute.Endurance, -20);
        LeaveTheSabbat(c);
    }

    /// <summary>
    /// Three quarters of the best Religion, rounded down: 70 gives 210 / 4 = 52.
    /// </summary>
    private static OptionHint BaptismChance(CardContext c) =>
        OptionHint.ChanceOf(c.PartyMaxSkill(Skill.Religion) * 3 / 4, -2);

    /// <summary>
    /// The roll only chooses the text, and a failure also adds 2 to fact 7; either way Religion is
    /// practised and the innocents count as saved.
    /// </summary>
    private static void BaptizeTheInnocents(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
            c.Screen.Text(4);
        else
        {
            c.Screen.Text(5);
            SabbatFieldFacts.Add(c, 7, 2);
        }
        c.PracticeSkill(-2, Skill.Religion, 1, 10);
        InnocentsSaved(c);
    }

    /// <summary>
    /// Every successful baptism or sermon, and every failed baptism, ends here, noting fact 9 and
    /// moving to 333.
    /// </summary>
    private static void InnocentsSaved(CardContext c)
    {
        c.AddSkill(-2, Skill.Virtue, 1);
        c.AddAttribute(-2, Attribute.Endurance, 10);
        SabbatFieldFacts.Note(c, 9, 24);
        c.Next = 333;
    }

    private static OptionHint PreachingChance(CardContext c) =>
        OptionHint.ChanceOf(c.PartyMaxAttribute(Attribute.Intelligence) + c.PartyMaxSkill(Skill.SpeakCommon) / 2, -2);

    /// <summary>
    /// Success saves the innocents; failure fights three waves, and survivors gain rewards and
    /// leave for card 12 rather than 333.
    /// </summary>
    private void Preach(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(6);
            c.PracticeSkill(-2, Skill.SpeakCommon, 1, 10);
            InnocentsSaved(c);
            return;
        }
        _picture = ThrongPicture;
        Card.ShowPicture(c, _picture);
        c.Screen.Text(7);
        FightAWave(c, 13);
        if (!Over(c)) FightAWave(c, 14);
        if (!Over(c)) FightAWave(c, 0);
        if (!Over(c))
        {
            c.Screen.Text(7);
            c.AddSkill(-2, Skill.Virtue, 1);
            c.AddAttribute(-2, Attribute.Endurance, 10);
            c.PracticeSkill(-2, Skill.Virtue, 1, 10);
            c.PracticeSkill(-2, Skill.Religion, 1, 10);
            LeaveTheSabbat(c);
        }
    }

    /// <summary>
    /// -1 changes nothing, and 0 prints text 12 and stays. Slots 0 to 3 print their own text, then
    /// give 1 Virtue and move to 333; any other slot returns without either.
    /// </summary>
    private static void PrayForTheInnocents(CardContext c)
    {
        int line = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (line == -1) return;
        if (line == 0)
        {
            c.Screen.Text(12);
            return;
        }
        switch (c.MenuSlot)
        {
            case 0:
            case 1:
                Card.ShowPicture(c, MaidenPicture);
                c.Screen.Text(8);
                c.Screen.Text(18);
                break;
            case 2:
                c.Screen.Text(9);
                break;
            case 3:
                c.Screen.Text(10);
                break;
            default:
                return;
        }
        c.AddSkill(-2, Skill.Virtue, 1);
        c.Next = 333;
    }

    private static bool Over(CardContext c) => c.Next is 12 or 334;

    /// <summary>
    /// Escape through the ointment sets Next to 12 and skips the battle. Results 0 and 1 show the
    /// follow-up text unless it is 0; 2 to 4 drop the party away to 334.
    /// </summary>
    private void FightAWave(CardContext c, int text)
    {
        if (SabbatFieldFacts.Known(c, 13))
            OfferTheOintment(c);
        if (c.Next == 12) return;
        int result = c.RunBattle(79, -1,
            new[] { (int)Monster.MaleCleric, 3, 2, (int)Monster.Witch, 3, 6, -1, 1, 0 });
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
        if (c.Screen.Choose(16, lines,
                _ => OptionHint.Say("Success is assured.", -2)) != 8)
        {
            Card.ShowPicture(c, _picture);
            return;
        }
        c.Screen.Text(17);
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
}
