/*
 * Sells the teaching of a saint for a fee that rises with the party's purse: Run prices the
 * lesson, picks four saints from a seed bound to this place, and sets up a two-line menu.
 * LearnTheSaint takes the stored price and teaches the chosen saint, and both lines return to the
 * card saved in the state.
 */
using System;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Randomness;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 57 — LibraryOfSaints.</summary>
public sealed class LibraryOfSaints : Card
{
    public const int CardNumber = 57;
    private const int Picture = 310;
    private const int EveningHour = 18;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.SetCardItems(Array.Empty<int>());
        c.SetCardSaints(Array.Empty<int>());

        // The fee grows with the purse, up to a cap.
        Money cost = Money.From(0, (int)Math.Clamp(c.State.Party.Purse.TotalPfennigs / 30 + 12, 0, 240) / 12, 0);
        // The fee is TotalPfennigs / 30 + 12, clamped to 240 and divided by 12 into Money's second
        // unit: 3000 pfennigs give 112 / 12 = 9, and 6840 or more reach the cap of 20.
        c.Variables.Money[0] = cost;
        OptionState option = c.State.Party.Purse < cost ? OptionState.Shown : OptionState.Enabled;

        // Four saints, fixed for this place by the party's seed.
        IRandomSource random = c.State.Random;
        // Seeding from the party seed plus the place makes the four draws repeat on each visit;
        // reseeding from ClockSeed afterwards, when set, keeps later rolls off that fixed
        // sequence.
        random.Seed((ushort)(c.State.Party.Seed + c.Here));
        int s1 = c.Random(135);
        int s2 = c.Random(135);
        int s3 = c.Random(135);
        int s4 = c.Random(135);
        c.SetCardSaints(new[] { s1, s2, s3, s4 });

        if (c.State.ClockSeed is { } clockSeed)
            random.Seed(clockSeed());

        c.PopupListsAll = true;

        var menu = Menu(c, 0);
        menu.SaintBox = () => OptionHint.Say("No risk.", -2);
        menu.Enable(0, 1);
        menu[0] = option;
        c.Next = Number;

        int result = menu.Run(
            new MenuLine(() => LearnTheSaint(c), () => OptionHint.Say("Select a person and a saint.", c.MenuMember)),
            new MenuLine(() => { c.PassHours(1); c.Next = c.State.SavedCard; }, () => OptionHint.Say("No risk.", c.Leader))
        );

        // Restores the popup setting once the menu has finished.
        c.PopupListsAll = false;
        return result;
    }

    private static void LearnTheSaint(CardContext c)
    {
        // Waits until hour 18 before the fee stored by Run is taken.
        c.WaitUntilHour(EveningHour);
        c.State.Party.Purse = c.State.Party.Purse.Subtract(c.Variables.Money[0]);
        c.LearnSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        c.Next = c.State.SavedCard;
    }
}
