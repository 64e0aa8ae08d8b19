/*
 * Runs card 319, an ambush on a path. A menu first offers only listening or fighting. Listening
 * rolls against the chance that ConcealmentChance puts in its hint, and success opens fighting,
 * letting the group go, or attacking after listening. Fight runs one of two battles, chosen by
 * whether the party was noticed. Each listed battle result and letting them go set Next to 318.
 * The six trailing menu lines replay the opening text and send Next to 98.
 */
using System;
using Jalleren.Core.Events;

namespace Jalleren.Cards.Scripts;

public sealed class AmbushOnThePilgrimPath : Card
{
    private const int HiddenPicture = 145;

    public override int Number => 319;

    public override int Run(CardContext c)
    {
        Show(c, HiddenPicture);

        // Next is set to this card before the menu runs, and each handler that moves on overwrites
        // it.
        c.Next = Number;
        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1);
        c.SetCardItems();
        c.SetCardSaints();

        Func<OptionHint> stranger = OptionHint.Saying("Success is assured.");
        MenuLine repeat = new(_ => ShowThePathAgain(c), stranger);
        return menu.Run(
            new MenuLine(chance => Listen(c, menu, chance), () => ConcealmentChance(c)),
            new MenuLine(_ => Fight(c, false), stranger),
            new MenuLine(_ => LetThemGo(c), stranger),
            new MenuLine(_ => AttackAfterListening(c), stranger),
            repeat, repeat, repeat, repeat, repeat, repeat);
    }

    private static OptionHint ConcealmentChance(CardContext c)
    {
        int maxConcealment = c.PartyMaxSkill((int)Core.Characters.Skill.Woodwise);
        // The Woodwise member is kept before PartyMinSkill runs, so it is used when Woodwise wins.
        int maxConcealmentMember = c.BestMember;
        int minStealth = c.PartyMinSkill((int)Core.Characters.Skill.Stealth);
        // The hint uses the higher value: Woodwise 30 and stealth 35 gives 35.
        if (minStealth >= maxConcealment)
            return OptionHint.ChanceOf(minStealth, c.BestMember);

        return OptionHint.ChanceOf(maxConcealment, maxConcealmentMember);
    }

    private static void Listen(CardContext c, CardMenu menu, int chance)
    {
        // A roll at or below the hinted chance succeeds, so with chance 35 a roll of exactly 35
        // still passes.
        if (c.Random(100) <= chance)
        {
            menu.Offer(1, 2, 3);
            return;
        }

        c.Screen.Text(2, TextFrame.OnPicture);
        // A failed listen costs the party surprise: the fight runs in its noticed form.
        Fight(c, true);
    }

    private static void LetThemGo(CardContext c)
    {
        // Letting the group pass still gives the leader a small practice in both skills, 1 each,
        // against 7 when attacking after listening.
        c.PracticeSkill(c.Leader, (int)Core.Characters.Skill.Woodwise, 1, 10, 0);
        c.PracticeSkill(c.Leader, (int)Core.Characters.Skill.Stealth, 1, 10, 0);
        c.Next = 318;
    }

    private static void AttackAfterListening(CardContext c)
    {
        c.PracticeSkill(c.Leader, (int)Core.Characters.Skill.Woodwise, 7, 10, 0);
        c.PracticeSkill(c.Leader, (int)Core.Characters.Skill.Stealth, 7, 10, 0);
        Fight(c, false);
    }

    private static void Fight(CardContext c, bool noticed)
    {
        // Being noticed picks battle 71 instead of 70, and the remaining arguments are identical
        // in both cases.
        int combat = c.RunBattle(noticed ? 71 : 70, -1, 3, 1, 4, -1, 0, 0, -1, 0, 0);
        switch (combat)
        {
            // Won and Running share one path and the other three listed results share another. A
            // result outside these five leaves Next as it was.
            case (int)Core.Battles.BattleResult.Won:
            case (int)Core.Battles.BattleResult.Running:
                c.DropAway();
                c.Screen.Text(3, TextFrame.OnPicture);
                c.PassHours(1);
                c.Events.Create(0, 0, 95, 28, 6, 0, 0, 72);
                c.Next = 318;
                break;
            case (int)Core.Battles.BattleResult.Lost:
            case (int)Core.Battles.BattleResult.AllDown:
            case (int)Core.Battles.BattleResult.Fled:
                c.DropAway();
                c.Screen.Text(4, TextFrame.OnPicture);
                c.Events.Update(-1, -1, 28, 7, 3, 1, EventUpdate.Add);
                c.Next = 318;
                break;
        }
    }

    private static void ShowThePathAgain(CardContext c)
    {
        c.Screen.Text(0, TextFrame.OnPicture);
        // Passing zero hours keeps the repeat from costing time.
        c.PassHours(0);
        c.Next = 98;
    }
}
