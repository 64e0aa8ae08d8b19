/*
 * Runs the tower of a hostile knight at the current location with an eight-option menu: siege,
 * potions, asking entry, a challenge, sneaking in, a saint, storming or leaving. All approaches
 * but the saint and leaving call the local Recognise, which sets event 38 here and changes option
 * 2 to Shown. Raids reads a value with Events.FactValue(3, 2, here) that weighs the siege, entry
 * and challenge rolls and goes into battles, and CountRaids updates counters by type through
 * Events.Update. Paths end at this card, card 12, the hall (149) or inside (148). TheFinalBattle
 * can end in TheKnightIsDead, which rewrites the location.
 */
using Jalleren.Core.Events;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 147 — the robber knight's tower, inside and out.
/// </summary>
public sealed class RobberKnightsTower : Card
{
    public const int CardNumber = 147;
    const int TowerPicture = 21;
    const int FortPicture = 57;
    const int SortiePicture = 33;
    const int BeatenPicture = 177;
    const int WelcomePicture = 52;
    const int RefusedPicture = 260;
    const int TheHall = 149;
    const int Inside = 148;
    const int Recognised = 38;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, TowerPicture);
        // Default next card; handlers that set no other card repeat this one.
        c.Next = CardNumber;

        CardMenu menu = Menu(c, 0);
        menu.Enable(0, 2, 3, 4, 7);
        // Storming starts as Shown; it becomes enabled through fact 5 or 39 below or a potion
        // attack that returns true.
        menu[6] = OptionState.Shown;
        c.RandomName(c.Here + 1100, 0, 0);
        c.SetCardSaints(Array.Empty<int>());
        c.SetCardItems(Array.Empty<int>());

        // Local so it can change menu[2]; sets event 38 for 6480 and marks option 2 as Shown
        // rather than Enabled.
        void Recognise()
        {
            c.EventHere(Recognised, 6480);
            menu[2] = OptionState.Shown;
        }
        // An earlier recognition, still present as event 38 here, marks option 2 at once.
        if (c.EventAtHere(Recognised))
            menu[2] = OptionState.Shown;
        if (c.Events.Fact(3, 5, c.Here))
            menu[6] = OptionState.Enabled;             // Storm

        int picture = TowerPicture;
        // Fact 39 switches to the fort picture and menu block 24 and enables storming.
        if (c.Events.Fact(3, 39, c.Here))
        {
            menu[6] = OptionState.Enabled;
            picture = FortPicture;
            ShowPicture(c, picture);
            menu.Block = 24;
        }
        else
            menu.Block = 0;
        c.SetCardItems(new[] { 102, 99, 103 });
        c.SetCardSaints(new[] { 41, 46, 64, 114 });
        // Potions and saints are enabled only when the card's items and saints can be used.
        menu[1] = c.ItemsUsable();
        menu[5] = c.SaintsUsable();

        return menu.Run(
            new MenuLine(() => { Recognise(); LaySiege(c); },
                OptionHint.Saying("This may take some time", -2), null),
            new MenuLine(() =>
                {
                    // The potion is taken from the member before the attack, whatever the result.
                    c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
                    Recognise();
                    // A true result, only after a failed first potion or the second potion,
                    // enables storming.
                    if (AttackWithAlchemy(c, picture))
                        menu[6] = OptionState.Enabled;
                },
                OptionHint.Saying("Select a person and a potion.", -2),
                () => c.MemberPopupHint("Success is assured.")),
            new MenuLine(() => AskToComeInside(c, Recognise),
                OptionHint.Saying("You can always encounter the unknown", -2), null),
            new MenuLine((int chance) => { Recognise(); ChallengeTheKnight(c, chance); },
                () => ChallengeChance(c), null),
            new MenuLine((int chance) => SneakInAfterDark(c, chance, Recognise),
                () => SneakingChance(c), null),
            new MenuLine(() => CallASaint(c),
                OptionHint.Saying("Select a person and a saint.", -2), c.SaintPopupHint),
            new MenuLine(() => { Recognise(); c.Events.Create(-2, c.Here, 0, 28, 6, 0, 0, 3, 0, 3);
                // Storming records an event and goes straight to card 148.
                c.Next = Inside; },                // force your way in
                OptionHint.Saying("Enter Combat", -2), null),
            new MenuLine(() => c.Next = 12,            // Other ideas
                OptionHint.Saying("Success is assured.", -2), null));
    }

    /// <summary>
    /// Weighs the siege, entry and challenge rolls and is passed as the eighth battle value.
    /// </summary>
    static int Raids(CardContext c) => c.Events.FactValue(3, 2, c.Here);

    static void CountRaids(CardContext c, int type, int change)
    {
        c.Events.Update(-2, c.Here, 28, type, change, 3, EventUpdate.Add);
    }

    /// <summary>
    /// Creates an event with value 2400, resolves quest 3 here and sets event 39. It then changes
    /// the location: icon 26, flag bit 4 added to the existing flags, arrival card 343, encounter
    /// card 98 and notice range 1.
    /// </summary>
    static void TheKnightIsDead(CardContext c)
    {
        c.Events.Create(-2, c.Here, 91, 28, 1, 0, 0, 2400, 0, 3);
        c.ResolveQuest(3, c.Here);
        c.EventHere(39, 800);
        var castle = c.State.Locations[c.Here];
        castle.Icon = 26;
        castle.Flags = castle.Flags | 4;
        castle.ArrivalCard = 343;
        castle.EncounterCard = 98;
        castle.NoticeRange = 1;
        c.Next = 12;
    }

    /// <summary>
    /// Outcome 0, or outcomes 1 to 4 with c.BattleTargetSlain, call TheKnightIsDead. Otherwise
    /// outcomes 1 and 2 return here after two hours, while 3 and 4 cost 24 hours, injuries, lost
    /// items and one off type 2 through CountRaids. Outcomes 3 and 4 always end at card 12.
    /// </summary>
    static void TheFinalBattle(CardContext c)
    {
        switch (c.RunBattle(117, -2, new[] { 35, 4, 1, -1, 0, 0, -1, Raids(c), 0 }))
        {
            case 0:                                    // slain
                ShowPicture(c, Recognised);
                c.Screen.Text(20, TextFrame.OnPicture);
                TheKnightIsDead(c);
                break;
            case 1:
            case 2:
                c.DropAway();
                if (c.BattleTargetSlain)
                {
                    ShowPicture(c, Recognised);
                    c.Screen.Text(20, TextFrame.OnPicture);
                    c.PassHours(1);
                    TheKnightIsDead(c);
                }
                else
                {
                    ShowPicture(c, FortPicture);
                    c.Screen.Text(TowerPicture, TextFrame.OnPicture);
                    c.PassHours(2);
                    c.Next = CardNumber;
                }
                break;
            case 3:
            case 4:
                if (c.BattleTargetSlain)
                {
                    ShowPicture(c, Recognised);
                    c.Screen.Text(20, TextFrame.OnPicture);
                    c.PassHours(1);
                    TheKnightIsDead(c);
                }
                else
                {
                    ShowPicture(c, BeatenPicture);
                    c.Screen.Text(22, TextFrame.OnPicture);
                    c.PassHours(24);
                    c.Injure(-2, 0, 1, 20);
                    c.LoseItems(-2);
                    CountRaids(c, 2, -1);
                }
                c.Next = 12;
                break;
        }
    }

    /// <summary>
    /// Battle 121 during a siege, 62 otherwise, with c.Random(5) + 3 in the third entry and the
    /// raid value in the eighth. Only outcome 0 returns to this card, adding one to type 2;
    /// outcomes 1 to 4 move to card 12.
    /// </summary>
    static void TheMenSallyForth(CardContext c, bool siege)
    {
        int counter = Raids(c);
        int friends = c.Random(5) + 3;
        int outcome = siege
            ? c.RunBattle(121, -2, new[] { 3, 2, friends, 0, 3, 1, -1, counter, 0 })
            : c.RunBattle(62, -2, new[] { 3, 2, friends, 0, 3, 1, -1, counter, 0 });
        switch (outcome)
        {
            case 0:
                ShowPicture(c, FortPicture);
                c.Screen.Text(23, TextFrame.OnPicture);
                c.PassHours(1);
                CountRaids(c, 2, 1);
                c.Next = CardNumber;
                break;
            case 1:
            case 2:
                ShowPicture(c, FortPicture);
                c.Screen.Text(TowerPicture, TextFrame.OnPicture);
                c.PassHours(3);
                c.Next = 12;
                break;
            case 3:
            case 4:
                ShowPicture(c, BeatenPicture);
                c.Screen.Text(22, TextFrame.OnPicture);
                c.PassHours(3);
                c.Next = 12;
                break;
        }
    }

    /// <summary>
    /// Waits c.Random(24) hours, then the raid value picks the result. The knight comes out for the
    /// final battle when c.Random(3) + 2 is at most the value, so a value below 2 never reaches it.
    /// Otherwise c.Random(11) against value + 5 picks the siege sortie over the ordinary one.
    /// Example: value 3 gives the final battle on a first roll of 0 or 1.
    /// </summary>
    static void LaySiege(CardContext c)
    {
        int counter = Raids(c);
        c.PassHours(c.Random(24));
        ShowPicture(c, 293);
        c.Screen.Text(1, TextFrame.OnPicture);
        if (c.Random(3) + 2 <= counter)
        {
            ShowPicture(c, SortiePicture);
            c.Screen.Text(7, TextFrame.OnPicture);
            TheFinalBattle(c);
        }
        else if (c.Random(11) <= counter + 5)
        {
            ShowPicture(c, SortiePicture);
            c.Screen.Text(8, TextFrame.OnPicture);
            TheMenSallyForth(c, siege: true);
        }
        else
        {
            ShowPicture(c, SortiePicture);
            c.Screen.Text(9, TextFrame.OnPicture);
            TheMenSallyForth(c, siege: false);
        }
    }

    /// <summary>
    /// Acts on the potion slot. Slots 0 and 2 each add one to their own type (3 or 4) and win when
    /// a roll is within that type's fact value; a win sets event 39, adds 2 to type 2 and starts
    /// the final battle. Returns true only when it creates the event with value 72, that is after
    /// slot 0 fails or for slot 1; a failed slot 2 returns false.
    /// </summary>
    static bool AttackWithAlchemy(CardContext c, int picture)
    {
        switch (c.MenuSlot)
        {
            case 0:
                CountRaids(c, 3, 1);
                // Example: fact value 4 succeeds when c.Random(10) + 1 is 4 or less.
                if (c.Random(10) + 1 <= c.Events.FactValue(3, 3, c.Here))
                {
                    ShowPicture(c, 189);
                    c.Screen.Text(2, TextFrame.OnPicture);
                    c.EventHere(39, 800);
                    CountRaids(c, 2, 2);
                    TheFinalBattle(c);
                    return false;
                }
                ShowPicture(c, 189);
                c.Screen.Text(3, TextFrame.OnPicture);
                ShowPicture(c, picture);
                c.Events.Create(-2, c.Here, 91, 28, 5, 0, 0, 72, 0, 3);
                CountRaids(c, 2, 1);
                return true;
            case 1:
                ShowPicture(c, 333);
                c.Screen.Text(4, TextFrame.OnPicture);
                ShowPicture(c, picture);
                c.Events.Create(-2, c.Here, 91, 28, 5, 0, 0, 72, 0, 3);
                return true;
            case 2:
                CountRaids(c, 4, 1);
                if (c.Random(8) <= c.Events.FactValue(3, 4, c.Here))
                {
                    ShowPicture(c, 31);
                    c.Screen.Text(5, TextFrame.OnPicture);
                    c.PassHours(1);
                    c.EventHere(39, 800);
                    CountRaids(c, 2, 2);
                    TheFinalBattle(c);
                    return false;
                }
                ShowPicture(c, 31);
                c.Screen.Text(6, TextFrame.OnPicture);
                ShowPicture(c, picture);
                CountRaids(c, 2, 1);
                return false;
        }
        return false;
    }

    /// <summary>
    /// Fame above 200 and above 400 each lower the value by one. With the value above zero, a roll
    /// at or below it brings the welcome picture but also a sortie, and a roll up to value + 4 is
    /// refused. A value of zero or less, or a higher roll, lets the party into the hall. Example:
    /// value 3 and fame 450 give 1, so rolls of 0 or 1 start a sortie.
    /// </summary>
    static void AskToComeInside(CardContext c, Action recognise)
    {
        int counter = Raids(c);
        recognise();
        if (c.State.Party.Fame > 200)
            counter--;
        if (c.State.Party.Fame > 400)
            counter--;
        int roll = c.Random(6);
        if (counter > 0 && counter + 4 >= roll)
        {
            if (counter >= roll)
            {
                ShowPicture(c, WelcomePicture);
                c.Screen.Text(12, TextFrame.OnPicture);
                c.PassHours(1);
                TheMenSallyForth(c, siege: false);
            }
            else
            {
                ShowPicture(c, RefusedPicture);
                c.Screen.Text(10, TextFrame.OnPicture);
                c.PassHours(3);
                c.Next = CardNumber;
            }
        }
        else
        {
            ShowPicture(c, 54);
            c.Screen.Text(11, TextFrame.OnPicture);
            c.PassHours(1);
            c.Next = TheHall;
        }
    }

    /// <summary>
    /// Raids times 4, less a tenth of fame, plus 50, clamped to 1..99: raids 2 and fame 300 give
    /// 28.
    /// </summary>
    static OptionHint ChallengeChance(CardContext c)
        => OptionHint.ChanceOf(
            Math.Clamp((Raids(c) * 4) - (c.State.Party.Fame / 10) + 50, 1, 99), -2);

    /// <summary>
    /// A successful roll leads after two hours to the final battle; otherwise c.Random(4) within
    /// the raid value provokes a sortie, and failing that entry is refused and the card repeats.
    /// </summary>
    static void ChallengeTheKnight(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, WelcomePicture);
            c.Screen.Text(13, TextFrame.OnPicture);
            c.PassHours(2);
            TheFinalBattle(c);
        }
        else if (c.Random(4) <= Raids(c))
        {
            ShowPicture(c, SortiePicture);
            c.Screen.Text(14, TextFrame.OnPicture);
            c.PassHours(1);
            TheMenSallyForth(c, siege: false);
        }
        else
        {
            ShowPicture(c, RefusedPicture);
            c.Screen.Text(10, TextFrame.OnPicture);
            c.PassHours(3);
            c.Next = CardNumber;
        }
    }

    /// <summary>
    /// Averages the party's skill 15 and attribute 2, halves the sum and adds 30 when fact 4 holds
    /// here, clamped to 0..99: averages 40 and 50 give 45, or 75 with the fact.
    /// </summary>
    static OptionHint SneakingChance(CardContext c)
    {
        int chance = (c.PartyAverageSkill(15) + c.PartyAverageAttribute(2)) / 2
                   + (c.Events.Fact(3, 4, c.Here) ? 30 : 0);
        return OptionHint.ChanceOf(Math.Clamp(chance, 0, 99), -2);
    }

    static void SneakInAfterDark(CardContext c, int chance, Action recognise)
    {
        // Two hours pass first; if it is still daylight the party waits until hour 19.
        c.PassHours(2);
        if (c.IsDaylight)
            c.WaitUntilHour(19);
        recognise();
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, 32);
            c.Screen.Text(16, TextFrame.OnPicture);
            // Skill 15 is practised on both outcomes, with 1 after success and 0 after failure as
            // the third argument.
            c.PracticeSkill(-2, 15, 1, 10, 0);
            c.Next = Inside;
        }
        else
        {
            ShowPicture(c, SortiePicture);
            c.Screen.Text(17, TextFrame.OnPicture);
            c.PracticeSkill(-2, 15, 0, 10, 0);
            TheMenSallyForth(c, siege: false);
        }
    }

    /// <summary>
    /// A result of -1 returns with c.Next still this card, and 0 costs an hour and repeats the
    /// card. Otherwise slots 0 to 2 lead to the hall, and slot 3 leads inside with skill 15
    /// practised.
    /// </summary>
    static void CallASaint(CardContext c)
    {
        int answer = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (answer == -1)
            return;
        if (answer == 0)
        {
            ShowPicture(c, 16);
            c.Screen.Text(19, TextFrame.OnPicture);
            c.PassHours(1);
            c.Next = CardNumber;
            return;
        }
        switch (c.MenuSlot)
        {
            case 0:
            case 1:
            case 2:
                ShowPicture(c, 54);
                c.Screen.Text(15, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = TheHall;
                break;
            case 3:
                ShowPicture(c, 32);
                c.Screen.Text(18, TextFrame.OnPicture);
                c.PracticeSkill(-2, 15, 1, 10, 0);
                c.PassHours(1);
                c.Next = Inside;
                break;
        }
    }
}
