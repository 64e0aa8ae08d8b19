using System;
using System.Linq;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

public sealed class BeforeTheMagistrate : Card
{
    public new const int CardNumber = 140;

    public override int Number => CardNumber;

    /// <summary>The guard square before the magistrate.</summary>
    private const int Picture = 246;

    /// <summary>The party, under question or being whipped.</summary>
    private const int TorturePicture = 247;

    /// <summary>Back in the guarded square.</summary>
    private const int SquarePicture = 107;

    /// <summary>Held for a sentence, or bound under the bailiff's watch.</summary>
    private const int SentencePicture = 293;

    /// <summary>Card 141 — hanging in the square at nightfall.</summary>
    private const int Execution = 141;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = CardNumber;
        // Read once on entry. Every plea and confession on this visit divides this same value by
        // 40.
        var standing = c.LocationQuery(c.Here, 0);
        var tortured = 0;
        var picture  = Picture;

        c.SetCardItems(Array.Empty<int>());
        c.SetCardSaints([34, 84]);
        var menu = Menu(c, 0, true);

        menu.Enable(0, 1, 3);
        menu[2] = c.SaintsUsable();
        // Runs before each round. From the first questioning on, Block is 1.
        menu.EachRound = () => { menu.Block = tortured > 0 ? 1 : 0; };

        return menu.Run([
            new MenuLine(choose: () =>
            {
                // Picks 1 to 3 each cost 6 hours of whipping and stay on this card. The fourth
                // pick (tortured == 3) releases the party to the square.
                if (tortured < 3)
                {
                    picture = TorturePicture;
                    ShowPicture(c, picture);
                    c.PassHours(6);
                    TheBailiffsWhip(c);
                    c.PassHours(0);
                    // Runs after the whip, so the whip alone never leaves the leader's attribute 0
                    // below 1.
                    KeepTheLeaderAlive(c);
                    c.Next = CardNumber;
                    tortured++;
                }
                else
                {
                    ShowPicture(c, SquarePicture);
                    c.Screen.Text(4, TextFrame.OnPicture);
                    c.PassHours(1);
                    c.Next = TownSquare(c);
                    tortured++;
                }
            }, hint: OptionHint.Saying("You can always encounter the unknown")),
            new MenuLine(choose: () => PleadInnocence(c, standing),
                hint: OptionHint.Saying("You can always encounter the unknown")),
            new MenuLine(choose: () => InvokeASaint(c, picture),
                hint: OptionHint.Saying("Select a person and a saint."),
                popup: c.SaintPopupHint),
            new MenuLine(choose: () => ConfessGuilt(c, standing),
                hint: OptionHint.Saying("Success is assured.")),
        ]);
    }

    /// <summary>Released to the town square: card 18 by day, card 25 by night.</summary>
    private static int TownSquare(CardContext c) => c.IsDaylight ? 18 : 25;

    /// <summary>The magistrate's reading of the party's influence; it currently counts for nothing.</summary>
    private static int Influence() => 0;

    /// <summary>The bailiff's whip, taking a random toll of two attributes from the whole party.</summary>
    private static void TheBailiffsWhip(CardContext c)
    {
        // Random values are negated, so these only ever lower the attributes.
        c.AddAttribute(-2, 0, -c.Random(18));
        c.AddAttribute(-2, 1, -c.Random(12));
    }

    /// <summary>To not lose out on the reward, the leader must be kept alive.</summary>
    private static void KeepTheLeaderAlive(CardContext c)
    {
        // Only values below 1 are raised, and only to 1; higher values are left as they are.
        if (c.Attribute(-1, 0) < 1)
        {
            c.SetAttribute(-1, 0, 1);
        }
    }

    /// <summary>Plead innocence before the magistrate.</summary>
    private static void PleadInnocence(CardContext c, int standing)
    {
        // Standing 80 and a roll of 2 give 2 + 2 - 3 = 1, a fine. Standing 0 and a roll of 0 give
        // -3, the executioner.
        var menace = c.Random(5) + standing / 40 - 3;
        menace += Influence() / 2;
        // Pleading and confessing both clear event 17 here before any outcome is known.
        c.Events.Remove(17, -1, c.Here, -1, -1);

        // Menace below -6 ends like menace of 2 or more: released to the square. Only -6 to -1
        // leads to the executioner.
        if (menace >= -6)
        {
            if (menace > -1)
            {
                switch (menace)
                {
                    case 0: // the whip, and back to the guarded square
                        c.PassHours(3);
                        ShowPicture(c, SquarePicture);
                        c.Screen.Text(6, TextFrame.OnPicture);
                        TheBailiffsWhip(c);
                        c.Next = TownSquare(c);
                        break;
                    case 1: // the magistrate settles the account in money
                        Fine(c);
                        c.Next = TownSquare(c);
                        break;
                    default: // let go to the square
                        c.PassHours(1);
                        ShowPicture(c, SquarePicture);
                        c.Screen.Text(9, TextFrame.OnPicture);
                        c.Next = TownSquare(c);
                        break;
                }
            }
            else
            {
                // the executioner
                c.PassHours(3);
                ShowPicture(c, SentencePicture);
                c.Screen.Text(5, TextFrame.OnPicture);
                c.Next = Execution;
            }
        }
        else
        {
            c.PassHours(1);
            ShowPicture(c, SquarePicture);
            c.Screen.Text(9, TextFrame.OnPicture);
            c.Next = TownSquare(c);
        }
    }

    /// <summary>The magistrate's fine in florins; paid if the purse allows, otherwise the whip.</summary>
    private static void Fine(CardContext c)
    {
        // A roll of 1 with a location value of 30 gives 1 + 10 = 11 florins. The result is never
        // less than 1.
        var amount = c.Random(3);
        amount += c.LocationQuery(c.Here, 2) / 3 - Influence();
        if (amount < 1) amount = 1;

        // Set before the purse check, so it holds the amount in both branches.
        c.Variables.Money[0] = Money.From(amount);
        // Only the purse's florins are compared with the amount.
        if (amount <= c.State.Party.Purse.Florins)
        {
            c.State.Party.Purse = c.State.Party.Purse.Subtract(c.Variables.Money[0]);
            c.PassHours(24);
            c.Screen.Text(7, TextFrame.OnPicture);
        }
        else
        {
            c.PassHours(3);
            ShowPicture(c, SquarePicture);
            c.Screen.Text(8, TextFrame.OnPicture);
            TheBailiffsWhip(c);
        }
    }

    /// <summary>Invoking a saint's aid, with the saint and the member already chosen in the menu.</summary>
    private static void InvokeASaint(CardContext c, int picture)
    {
        var target = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);

        // -1 leaves everything unchanged, and Next still points at this card.
        if (target == -1)
        {
            return;
        }

        if (target != 0)
        {
            c.NameToSlot(1, c.CardSaints[c.MenuEntrySlot], 0);
            ShowPicture(c, SentencePicture);
            c.Screen.Text(2, TextFrame.OnPicture);
            // This toll comes before the leader is kept alive, so it too cannot leave attribute 0
            // below 1.
            c.AddAttribute(-2, 0, -c.Random(20));
            KeepTheLeaderAlive(c);
            c.PassHours(12);
            ShowPicture(c, SquarePicture);
            c.Screen.Text(4, TextFrame.OnPicture);
            c.Next = TownSquare(c);
        }
        else
        {
            ShowPicture(c, SentencePicture);
            c.Screen.Text(3, TextFrame.OnPicture);
            // picture is read when the option runs, so after any questioning the torture picture
            // comes back.
            ShowPicture(c, picture);
            c.PassHours(0);
            c.Next = CardNumber;
        }
    }

    /// <summary>Confess guilt before the magistrate; the fine answers to the severity of the crime.</summary>
    private static void ConfessGuilt(CardContext c, int standing)
    {
        // Standing 120 and a roll of 0 give 0 + 3 - 2 = 1, a fine.
        var influence = c.Random(3) + standing / 40 - 2;
        influence += Influence() / 2;
        c.Events.Remove(17, -1, c.Here, -1, -1);

        // Below -5 or above 5 nothing happens apart from the event removal. The party stays on
        // this card.
        if (influence < -5)
        {
            return;
        }

        if (influence <= 5)
        {
            switch (influence)
            {
                case 0: // lashed; then the guarded square
                    c.PassHours(3);
                    ShowPicture(c, SquarePicture);
                    c.Screen.Text(6, TextFrame.OnPicture);
                    TheBailiffsWhip(c);
                    c.Next = TownSquare(c);
                    break;
                case > 0: // fined, and the guarded square
                    Fine(c);
                    c.Next = TownSquare(c);
                    break;
                default: // the executioner
                    c.PassHours(3);
                    ShowPicture(c, SentencePicture);
                    c.Screen.Text(5, TextFrame.OnPicture);
                    c.Next = Execution;
                    break;
            }
        }
    }
}
