/*
 * Runs an encounter with a locked box that offers five choices: hammer it with the party's
 * weapons, blast it with a potion, pick the lock, force it, or leave. Run prepares the menu states
 * and chance hints, then hands each line to a handler, and most handlers roll c.Random(100)
 * against their chance. Every success goes through Opened, which records a quest event and sets a
 * retreat battle with Next -3. Most failures set Next back to 228, this card's number, so the card
 * repeats. A failed force goes to card 230 instead.
 */
using Jalleren.Core.Characters;


namespace Jalleren.Cards.Scripts;


public sealed class DwarfStoneBox_MineB01 : Card
{
    const int Picture        = 200;
    const int BoxOpensPicture = 201;
    const int PickingPicture  = 202;
    const int BlastPicture    = 203;

    const int Lockpicks = 64;

    const int MineQuestTag = 12;

    public override int Number => 228;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;

        CardMenu m = Menu(c, 0);
        m.Enable(0, 2, 3, 4);

        // PartyMaxSkill fills BestMember, which is copied into Chosen[0] before any text uses it.
        c.PartyMaxSkill(14);
        c.Variables.Chosen[0] = (byte)c.BestMember;

        // The lock-pick line is marked Shown only when CountItems for item 64 is nonzero.
        // SetCardItems runs before ItemsUsable so that the potion line's state reflects items 102
        // and 99.
        if (c.CountItems(-2, Lockpicks) is not 0) m[2] = OptionState.Shown;
        c.SetCardSaints();
        c.SetCardItems(102, 99);
        m[1] = c.ItemsUsable();

        // PickTheLock is given -1, which makes its chance < 0 test true, so the lock-picking line
        // always takes the success branch.
        return m.Run(
            new MenuLine(chance => Hammer(c, chance), () => OptionHint.ChanceOf (HammerChance(c)), null),
            new MenuLine(chance => BlowItOpen(c, chance), OptionHint.Saying ("Select a person and a potion.", -2), () => PotionHint(c)),
            new MenuLine(() => PickTheLock(c, -1, m), OptionHint.Saying ("Success is assured.", -2), null),
            new MenuLine(chance => ForceIt(c, chance, m), () => OptionHint.ChanceOf(ForceChance(c)), null),
            new MenuLine(() => { c.BattleMode = BattleMode.Retreat; c.BattleEnemy = 11; c.BattleSeed = c.Random(1000); c.Next = -2; }, OptionHint.Saying("No risk.", -2), null));
    }

    /// <summary>
    /// Shared success ending: the event is created first, then the battle fields are set, with a
    /// seed drawn from c.Random(1000).
    /// </summary>
    static void Opened(CardContext c)
    {
        c.Events.Create(-2, c.Here, 0, 28, 11, 0, 0, 99, 0, MineQuestTag);
        c.BattleMode = BattleMode.Retreat; c.BattleEnemy = 11; c.BattleSeed = c.Random(1000); c.Next = -3;
    }

    /// <summary>
    /// Sums the sbyte-cast weapon Quality of every non-dead member in slots 0 to 4, divides by 3
    /// and clamps to 1..99. Qualities 40, 30 and 50 give 120 / 3 = 40. Under the cast, a Quality
    /// above 127 counts as negative.
    /// </summary>
    static int HammerChance(CardContext c)
    {
        int sum = 0;
        for (int i = 0; i < 5; i++)
        {
            Character m = c.State.Party.Slot(i);
            if (m.Status is not CharacterStatus.Dead)
                sum += (sbyte)m.Weapon.Quality;
        }
        return Math.Clamp (sum / 3, 1, 99);
    }

    /// <summary>
    /// Success and failure differ only in the text, the bound of the loss roll (15 or 20) and the
    /// next card. Either way, every living member then loses that much weapon quality, floored at
    /// 1.
    /// </summary>
    static void Hammer(CardContext c, int chance)
    {
        int loss;
        if (c.Random(100) <= chance) { c.Screen.Text (1, TextFrame.OnPicture); loss = c.Random(15); Opened(c); }
        else                         { c.Screen.Text (2, TextFrame.OnPicture); loss = c.Random(20); c.Next = 228; }

        for (int i = 0; i < 5; i++)
        {
            Character m = c.State.Party.Slot(i);
            if (m.Status is CharacterStatus.Dead) continue;
            m.Weapon  = m.Weapon  with { Quality = Math.Max (1, m.Weapon.Quality  - loss) };
            c.EquippedItem(i, 0);
            // The pack slot that is worn down is indexed by the Skill of c.State.Party.Last, read
            // inside the loop after EquippedItem.
            int skill = c.State.Party.Last.Skill;
            m.Pack[skill] = m.Pack[skill] with { Quality = (byte)Math.Max(1, m.Pack[skill].Quality - loss) };
        }
    }

    /// <summary>
    /// Sets Chosen[0] to the member picked in the menu and shows a fixed chance of 35 for them.
    /// </summary>
    static OptionHint PotionHint(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        return OptionHint.ChanceOf(35, c.MenuMember);
    }

    void BlowItOpen(CardContext c, int chance)
    {
        // The chosen potion is taken before the roll, so it is used up whether or not the blast
        // works.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, BoxOpensPicture); c.Screen.Text(4, TextFrame.OnPicture);
            Opened(c);
        }
        else
        {
            ShowPicture(c, BlastPicture); c.Screen.Text(3, TextFrame.OnPicture);
            ShowPicture(c, Picture);
            c.Next = 228;
        }
    }

    void PickTheLock(CardContext c, int chance, CardMenu m)
    {
        if (chance < 0 || c.Random(100) <= chance)
        {
            ShowPicture(c, PickingPicture); c.Screen.Text(5, TextFrame.OnPicture);
            Opened(c);
        }
        else
        {
            ShowPicture(c, PickingPicture); c.Screen.Text(6, TextFrame.OnPicture);
            m[2] = OptionState.Shown;
            ShowPicture(c, Picture);
            c.Next = 228;
        }
    }

    /// <summary>
    /// Twice the party's average of attribute 1, clamped to 1..99. An average of 30 gives 60, and
    /// an average of 60 gives 120, which clamps to 99.
    /// </summary>
    static int ForceChance(CardContext c) => Math.Clamp (c.PartyAverageAttribute(1) * 2, 1, 99);

    void ForceIt(CardContext c, int chance, CardMenu m)
    {
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, BoxOpensPicture); c.Screen.Text(4, TextFrame.OnPicture);
            Opened(c);
        }
        else
        {
            c.Screen.Text(7, TextFrame.OnPicture);
            // A failed force marks the force line Shown and leaves for card 230 rather than
            // repeating this card.
            m[3] = OptionState.Shown;
            c.Next = 230;
        }
    }
}
