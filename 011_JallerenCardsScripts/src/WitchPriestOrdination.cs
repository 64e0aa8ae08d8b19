/*
 * Runs card 313, an ordination at an altar. The menu starts with listening, fighting and slipping
 * away. Listening and slipping away both roll against StealthChance, and a failed roll ends in
 * Noticed, an ambush fight with NoMessage and Retreat to -3. A successful listen opens staying
 * hidden, going on, and purifying, the last only if a listed saint is usable. The prayer always
 * ends with Retreat and -3.
 */
using System;

namespace Jalleren.Cards.Scripts;

public sealed class WitchPriestOrdination : Card
{
    private const int AltarPicture = 175;
    private const int AmbushPicture = 167;
    private const int PurifiedAltarPicture = 176;

    public override int Number => 313;

    public override int Run(CardContext c)
    {
        Show(c, AltarPicture);

        c.Next = Number;
        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2);
        c.SetCardItems();
        c.SetCardSaints(0, 89, 97, 128);

        Func<OptionHint> stranger = OptionHint.Saying("You can always encounter the unknown");
        MenuLine repeat = new(_ => ShowTheAltarAgain(c), stranger);
        return menu.Run(
            new MenuLine(chance => WaitToHearMore(c, menu, chance), () => StealthChance(c)),
            new MenuLine(_ =>
            {
                c.CombatFlags |= CombatFlags.NoMessage;
                c.BattleMode = BattleMode.Retreat;
                c.Next = -3;
            }, stranger),
            new MenuLine(chance => SlipAway(c, chance), () => StealthChance(c)),
            new MenuLine(_ =>
            {
                c.BattleMode = BattleMode.Normal;
                c.Next = CardEventClear.DoNothing;
            }, stranger),
            new MenuLine(_ => PurifyTheAltar(c),
                OptionHint.Saying("Select a person and a saint."), c.SaintPopupChanceHint),
            repeat, repeat, repeat, repeat, repeat);
    }

    private static OptionHint StealthChance(CardContext c)
    {
        // The shift doubles the party's lowest Stealth, so 30 gives a 60 hint. That value is
        // passed as the chance and compared with a roll below it.
        int requiredStealth = c.PartyMinSkill((int)Core.Characters.Skill.Stealth) << 1;
        int member = c.BestMember;
        return OptionHint.ChanceOf(requiredStealth, member);
    }

    private void WaitToHearMore(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) < chance)
        {
            menu.Offer(2, 3);
            menu[4] = c.SaintsUsable();
            return;
        }

        Noticed(c);
    }

    private void SlipAway(CardContext c, int chance)
    {
        if (c.Random(100) < chance)
        {
            // A successful slip-away sets Normal and leaves with the do-nothing code, unlike every
            // fight path, which sets Retreat and -3.
            c.BattleMode = BattleMode.Normal;
            c.Next = CardEventClear.DoNothing;
            return;
        }

        Noticed(c);
    }

    private void Noticed(CardContext c)
    {
        Show(c, AmbushPicture);
        c.Screen.Text(3, TextFrame.OnPicture);
        c.CombatFlags |= CombatFlags.NoMessage;
        c.BattleMode = BattleMode.Retreat;
        c.Next = -3;
    }

    private void PurifyTheAltar(CardContext c)
    {
        int saintEffect = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A -1 result returns without a picture, a text or a change to Next.
        if (saintEffect == -1)
            return;

        Show(c, PurifiedAltarPicture);
        // Both outcomes show the purified altar. Only success gives the leader 2 Religion.
        if (saintEffect != 0)
        {
            c.Screen.Text(4, TextFrame.OnPicture);
            c.AddSkill(c.Leader, (int)Core.Characters.Skill.Religion, 2);
        }
        else
        {
            c.Screen.Text(5, TextFrame.OnPicture);
        }

        c.BattleMode = BattleMode.Retreat;
        c.Next = -3;
    }

    private static void ShowTheAltarAgain(CardContext c)
    {
        c.Screen.Text(0, TextFrame.OnPicture);
        c.PassHours(0);
        c.Next = 98;
    }
}
