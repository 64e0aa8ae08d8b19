using Jalleren.Core.World;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card <c>0xB2</c> — the shell-game swindler. Each round the party
/// pays a groschen, then picks one of three shells; once, the
/// swindler may let the party win three groschen. Paying is only
/// shown, not offered, when the purse holds twelve pfennigs or less.
/// The card's own music plays while it is up.
/// </summary>
public sealed class ShellGameSwindler : Card
{
    public const int CardNumber = 0xB2;

    private const int Picture = 238;
    private const int ShellGameMusic = 16;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        // The current music is saved here and played again once the menu returns, whatever the
        // choice.
        c.SavedMusic.Value = c.CurrentMusic;
        c.PlayMusic(ShellGameMusic);

        Show(c, Picture);
        c.Next = CardNumber;

        CardMenu menu = Menu(c, 0);
        menu.Enable(0, 1);
        OptionState pay = OptionState.Enabled;
        int block = 0;
        c.SetCardItems();
        c.SetCardSaints();

        menu.EachRound = () =>
        {
            // Each round the pay line and the text block are worked out again from the state the
            // line actions leave behind.
            menu[0] = Pay();
            menu.Block = block;
        };

        int act = menu.Run(
            new MenuLine(() =>
            {
                // A groschen is taken on paying. Paying then hides itself and Leave, and opens the
                // three shells.
                c.State.Party.Purse = c.State.Party.Purse.Subtract(0, 1, 0);
                pay = OptionState.Hidden;
                menu[1] = OptionState.Hidden;
                menu[2] = OptionState.Enabled;
                menu[3] = OptionState.Enabled;
                menu[4] = OptionState.Enabled;
                // Block 4, 5 or 6 shows where the shell game starts. The fallback 4 only applies
                // if the roll falls outside 0 to 2.
                block = c.Random(3) switch { 0 => 4, 1 => 5, 2 => 6, _ => 4 };
            }, OptionHint.Saying("It's only a groschen", -2)),

            new MenuLine(() =>
            {
                c.PassHours(0);
                c.Next = c.State.PreviousCard;
            }, OptionHint.Saying("Success is assured.", -2)),

            // The three shells.
            new MenuLine(() =>
            {
                Reset();
                // Shell 1 is won one time in 3 if the swindler has not yet given way. Otherwise
                // the block names one of the other two shells, 2 or 3, chosen by parity.
                if (!Magnanimous(3)) block = c.Random(100) % 2 != 0 ? 2 : 3;
            }, OptionHint.Saying("The hand is quicker than the eye", -2)),
            new MenuLine(() =>
            {
                Reset();
                // Shells 2 and 3 are won one time in 4.
                if (!Magnanimous(4)) block = c.Random(100) % 2 != 0 ? 1 : 3;
            }, OptionHint.Saying("The hand is quicker than the eye", -2)),
            new MenuLine(() =>
            {
                Reset();
                if (!Magnanimous(4)) block = c.Random(100) % 2 != 0 ? 1 : 2;
            }, OptionHint.Saying("The hand is quicker than the eye", -2)));

        c.PlayMusic(c.SavedMusic.Value);
        return act;

        bool Magnanimous(int oneIn)
        {
            // Only once for this card object: the field stays set for every later round and run.
            if (!_hasLetThePartyWin && c.Random(oneIn) == 1)
            {
                c.State.Party.Purse = c.State.Party.Purse.Add(0, 3, 0);
                _hasLetThePartyWin = true;
                // Block 7 is the winning text.
                block = 7;
                return true;
            }
            return false;
        }

        // With twelve pfennigs or less, paying is shown but cannot be chosen. Once the line is
        // hidden after paying, it stays hidden until a shell is picked.
        OptionState Pay() => pay == OptionState.Enabled && c.State.Party.Purse.TotalPfennigs <= 12
            ? OptionState.Shown : pay;

        void Reset()
        {
            pay = OptionState.Enabled;
            menu[1] = OptionState.Enabled;
            menu[2] = OptionState.Hidden;
            menu[3] = OptionState.Hidden;
            menu[4] = OptionState.Hidden;
        }
    }

    // Whether the swindler has already let the party win.
    private bool _hasLetThePartyWin;
}
