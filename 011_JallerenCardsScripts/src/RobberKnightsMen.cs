/*
 * Runs an encounter with an armed band near a location of type 2. A skill 18 check against
 * c.Random(100) picks one of four menu blocks: approach 1 uses the full skill, other approaches a
 * third of it, and the odd blocks show the ambush picture. The player can fight, demand surrender,
 * greet, pass on, or surrender in block 4, and the resolved paths end in GoOn. The value read with
 * FactValue(3, 2, c.Here) feeds the battles and divides the greeting chance.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Events;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 146 — an armed band.
/// </summary>
public sealed class RobberKnightsMen : Card
{
    public const int CardNumber = 146;
    const int AmbushPicture = 145;
    const int CaughtPicture = 33;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        c.PlayMusic(6);
        c.Next = CardNumber;
        int block;
        if (c.EncounterApproach == 1)
        {
            // Example: skill 60 passes on a roll of 60 or less with approach 1, but only on 20 or
            // less otherwise.
            if (c.Skill(-1, 18) >= c.Random(100))
            {
                Show(c, AmbushPicture);
                block = 1;
            }
            else
            {
                Show(c, CaughtPicture);
                block = 2;
            }
        }
        else if (c.Skill(-1, 18) / 3 >= c.Random(100))
        {
            Show(c, AmbushPicture);
            block = 3;
        }
        else
        {
            Show(c, CaughtPicture);
            block = 4;
        }
        c.Variables.Location = c.NearestLocationOfType(
            c.State.MapPosition.X, c.State.MapPosition.Y, 2);
        c.RandomName(c.Variables.Location + 1100, 0, 0);

        CardMenu menu = Menu(c, block);
        menu.Enable(0, 1, 2, 3);
        // When caught (blocks 2 and 4), demanding surrender and passing on are hidden; only block
        // 4 enables option 4.
        if (block == 2)
        {
            menu[1] = OptionState.Hidden;
            menu[3] = OptionState.Hidden;
        }
        if (block == 4)
        {
            menu[1] = OptionState.Hidden;
            menu[3] = OptionState.Hidden;
            menu[4] = OptionState.Enabled;             // Surrender
        }
        c.SetCardSaints(Array.Empty<int>());
        c.SetCardItems(Array.Empty<int>());

        return menu.Run(
            new MenuLine(() => { c.PracticeSkill(c.Leader, 18, 1, 10, 0); Fight(c, block); },
                OptionHint.Saying("Enter Combat", -2), null),
            new MenuLine((int chance) => DemandSurrender(c, block, chance),
                () => SurrenderChance(c), null),
            new MenuLine(() => GreetThem(c, block),
                () => GreetingHint(c), null),
            new MenuLine(() => GoOn(c),
                OptionHint.Saying("Success is assured.", -2), null),
            new MenuLine(() => GiveUp(c),
                OptionHint.Saying("Success is assured.", -2), null));
    }

    static void GoOn(CardContext c)
    {
        // Clears the current location before moving to card 12.
        c.State.CurrentLocation = -1;
        c.Next = 12;
    }

    static void CountTheRaid(CardContext c)
    {
        c.Events.Update(-2, c.Here, 28, 2, 1, 3, EventUpdate.Add);
    }

    /// <summary>
    /// In the odd blocks a first battle 49 runs and its result is discarded. Then battle 48 runs in
    /// block 4, or 47 otherwise, with c.Random(5) + 3 opponents and the counter in the eighth
    /// entry. Outcomes 0 to 4 end in GoOn; others leave c.Next at this card.
    /// </summary>
    static void Fight(CardContext c, int block)
    {
        int counter = c.Events.FactValue(3, 2, c.Here);
        if (block == 1 || block == 3)
        {
            int friend = c.Random(5) + 3;
            c.RunBattle(49, -1, new[] { 7, 1, friend, 0, 2, 1, -1, counter, 0 });
        }
        int knights = c.Random(5) + 3;
        int outcome = block == 4
            ? c.RunBattle(48, -1, new[] { 7, 1, knights, 0, 2, 1, -1, counter, 0 })
            : c.RunBattle(47, -1, new[] { 7, 1, knights, 0, 2, 1, -1, counter, 0 });
        switch (outcome)
        {
            case 0:
            case 1:
                ShowPicture(c, 3);
                c.Screen.Text(6, TextFrame.OnPicture);
                // Outcomes 0 and 1 add to the count through CountTheRaid, as does a successful
                // demand for surrender.
                CountTheRaid(c);
                c.PassHours(0);
                GoOn(c);
                break;
            case 2:
                c.ReportAway();
                ShowPicture(c, 287);
                c.Screen.Text(7, TextFrame.OnPicture);
                c.PassHours(1);
                GoOn(c);
                break;
            case 3:
            case 4:
                ShowPicture(c, 177);
                c.Screen.Text(8, TextFrame.OnPicture);
                c.LoseItems(-2);
                c.PassHours(3);
                GoOn(c);
                break;
        }
    }

    /// <summary>
    /// Sums BestWeaponSkill over members whose status is Able and quarters it, clamped to 0..99:
    /// two able members with 120 and 80 give 50.
    /// </summary>
    static OptionHint SurrenderChance(CardContext c)
    {
        int total = 0;
        for (int s = 0; s < c.PartySize; s++)
            if (c.Status(s) == CharacterStatus.Able)
                total += c.BestWeaponSkill(s);
        return OptionHint.ChanceOf(Math.Clamp(total / 4, 0, 99), -2);
    }

    static void DemandSurrender(CardContext c, int block, int chance)
    {
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, 286);
            c.Screen.Text(9, TextFrame.OnPicture);
            c.PassHours(3);
            CountTheRaid(c);
            GoOn(c);
        }
        else
        {
            ShowPicture(c, CaughtPicture);
            c.Screen.Text(10, TextFrame.OnPicture);
            Fight(c, block);
        }
    }

    /// <summary>
    /// The shown chance uses double the leader's attribute 5, clamped to 1..69, while GreetThem
    /// rolls with triple, clamped to 1..99; attribute 20 and counter 1 show 20 but roll against 30.
    /// </summary>
    static OptionHint GreetingHint(CardContext c)
    {
        int counter = c.Events.FactValue(3, 2, c.Here);
        return OptionHint.ChanceOf(
            Math.Clamp((c.Attribute(c.Leader, 5) << 1) / (counter + 1), 1, 69), -2);
    }

    static void GreetThem(CardContext c, int block)
    {
        int counter = c.Events.FactValue(3, 2, c.Here);
        int chance = Math.Clamp(c.Attribute(c.Leader, 5) * 3 / (counter + 1), 1, 99);
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, 287);
            c.Screen.Text(11, TextFrame.OnPicture);
            c.PassHours(1);
            GoOn(c);
        }
        else
        {
            ShowPicture(c, CaughtPicture);
            c.Screen.Text(10, TextFrame.OnPicture);
            Fight(c, block);
        }
    }

    static void GiveUp(CardContext c)
    {
        // Takes half the purse, rounded down, and splits it into units of 240, 12 and 1 pfennigs:
        // 500 of 1000 gives 2, 1 and 8.
        long half = c.State.Party.Purse.TotalPfennigs / 2;
        c.State.Party.Purse = c.State.Party.Purse.Subtract((int)(half / 240), (int)(half % 240 / 12), (int)(half % 12));
        c.Variables.Money[0] = c.State.Party.Purse;
        c.KeepItems(-2, 80);
        ShowPicture(c, 177);
        c.Screen.Text(5, TextFrame.OnPicture);
        c.PassHours(3);
        GoOn(c);
    }
}
