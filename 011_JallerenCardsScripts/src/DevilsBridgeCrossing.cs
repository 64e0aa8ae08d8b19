using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card <c>0xB1</c> — the crossing of the <i>Devil's Bridge</i>.
///
/// <para><b>Cross the bridge</b> gives up one party member, picked at
/// random, as the fee. <b>Argue the contract</b> rests on the party's
/// best legal skill and ends in conflict 55 either way; <b>call on a
/// saint</b> takes everyone across if the saint answers.</para>
///
/// <para>Every way over leads into the village, card
/// <c>0x85</c>.</para>
/// </summary>
public sealed class DevilsBridgeCrossing : Card
{
    public const int CardNumber = 0xB1;

    /// <summary>
    /// Picture 112 also stands in the Saints list and is the name given for menu slot 1 in
    /// CallASaint.
    /// </summary>
    private const int Picture = 112;
    private const int FightPicture = 113;
    private const int VictoryPicture = 114;
    private const int NoSaintPicture = 115;
    private const int VillageSquare = 0x85;

    private static readonly int[] Saints = { 36, Picture, 125 };

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        // Set before the menu so that any choice which leaves Next alone keeps this card up.
        c.Next = CardNumber;
        c.SetCardItems();
        c.SetCardSaints(Saints);

        CardMenu menu = Menu(c, 0);
        menu.Enable(0, 1);
        // The saint line is only offered while SaintsUsable allows it.
        menu[2] = c.SaintsUsable();
        return menu.Run(
            new MenuLine(() => OfferOneOfThePartyAsTheFee(c),
                OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(chance => ArgueTheContract(c, chance),
                () => LawChance(c)),
            new MenuLine(() => CallASaint(c), OptionHint.Saying("Select a person and a saint.", -2),
                                                                () => c.SaintPopupHint()));
    }

    /// <summary>
    /// The party slot the random pick arrived at — stepping past any
    /// unused slot.
    /// </summary>
    private static int OccupiedSlotFrom(CardContext c, int start)
    {
        int slot = start;
        while (c.Status(slot) == CharacterStatus.Empty)
            slot = (slot + 1) % 5;
        return slot;
    }

    /// <summary>Over the bridge and into the village.</summary>
    private static void CrossIntoTheVillage(CardContext c)
    {
        c.State.Locations[c.Here].ArrivalCard = VillageSquare;
        c.LocationSet(c.Here, 32, 16);
        c.Next = VillageSquare;
    }

    private static void OfferOneOfThePartyAsTheFee(CardContext c)
    {
        // Status becomes Unused before DeleteMember. Chosen[0] keeps the slot for the scene's
        // text.
        int member = OccupiedSlotFrom(c, c.Random(c.PartySize));
        c.Variables.Chosen[0] = member;
        c.SetStatus(member, CharacterStatus.Empty);   // the fee does not return
        c.DeleteMember(member);

        ShowPicture(c, FightPicture);
        c.Screen.Text(1);
        CrossIntoTheVillage(c);
    }

    private static OptionHint LawChance(CardContext c)
    {
        // PartyMaxSkill also sets BestMember, who is recorded as the speaker and named in the
        // hint.
        int chance = c.PartyMaxSkill(11);
        c.Variables.Chosen[0] = (byte)c.BestMember;
        return OptionHint.ChanceOf(chance, c.BestMember);
    }

    /// <summary>
    /// Argue the contract — at <paramref name="chance"/> nobody is
    /// given up. Otherwise a random member is offered, and the contract
    /// is fought over in conflict 55 either way.
    /// </summary>
    private static void ArgueTheContract(CardContext c, int chance)
    {
        int roll = c.Random(100);
        ShowPicture(c, FightPicture);

        // A roll at or below the chance wins the argument; nobody is given up then.
        bool wonTheArgument = roll <= chance;
        if (wonTheArgument)
        {
            c.Screen.Text(2);
        }
        else
        {
            int victim = OccupiedSlotFrom(c, c.Random(c.PartySize));
            c.Variables.Chosen[1] = victim;
            // The victim is only set Unused here, not deleted; winning the fight below makes them
            // Able again.
            c.SetStatus(victim, CharacterStatus.Empty); // the fee does not return
            c.Screen.Text(3);
            c.Screen.Text(4);
        }

        // Example: a roll of 2 gives 6.
        int groundInADifferenceUsed = c.Random(5) + 4;
        // Lore is divided as an integer. Lore 10 adds 2, so a roll of 1 gives 4.
        int skillAdvancesUsed = c.Random(3) + c.PartyLoreLevel() / 4 + 1;
        switch (c.RunBattle(55, c.Here, 53, skillAdvancesUsed, groundInADifferenceUsed, -1,
                            0, 0, -1, 0, 0))
        {
            case 0:
                ShowPicture(c, VictoryPicture);
                if (wonTheArgument)
                    c.Screen.Text(5);
                else
                {
                    c.SetStatus(c.Variables.Chosen[1], CharacterStatus.Able);
                    c.Screen.Text(6);
                }
                break;

            // Results 1 and 2 clear the current location and leave for the road (card 12) without
            // crossing.
            case 1:
                c.DropAway();
                if (wonTheArgument) c.SetStatusAbleStale(c.Variables.Chosen[1]);
                c.Screen.Text(7);
                c.State.CurrentLocation = -1;
                c.Next = 12;
                return;

            case 2:
                c.DropAway();
                if (wonTheArgument) c.SetStatusAbleStale(c.Variables.Chosen[1]);
                c.Screen.Text(8);
                c.State.CurrentLocation = -1;
                c.Next = 12;
                return;

            // Results 3 and 4 give up one more random member for good, but the party still
            // crosses.
            case 3:
            case 4:
                if (wonTheArgument)
                {
                    c.Variables.Chosen[0] = OccupiedSlotFrom(c, c.Random(c.PartySize));
                    c.SetStatus(c.Variables.Chosen[0], CharacterStatus.Empty);
                    c.DeleteMember(c.Variables.Chosen[0]);
                    ShowPicture(c, VictoryPicture);
                    c.Screen.Text(9);
                }
                else
                {
                    c.Variables.Chosen[1] = OccupiedSlotFrom(c, c.Random(c.PartySize));
                    c.SetStatus(c.Variables.Chosen[1], CharacterStatus.Empty);
                    c.DeleteMember(c.Variables.Chosen[1]);
                    ShowPicture(c, Picture);
                    c.Screen.Text(10);
                }
                break;

            // Any other result returns with Next still on this card.
            default:
                return;
        }

        CrossIntoTheVillage(c);
    }

    private static void CallASaint(CardContext c)
    {
        int act = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // -1 means the invocation did not go ahead; nothing changes.
        if (act == -1) return;
        if (act != 0)
        {
            switch (c.MenuSlot)
            {
                // These names match the Saints list, in the same order.
                case 0:
                    c.NameToSlot(1, 36, 0);
                    break;
                case 1:
                    c.NameToSlot(1, Picture, 0);
                    break;
                case 2:
                    c.NameToSlot(1, 125, 0);
                    break;
            }

            ShowPicture(c, Picture);
            c.Screen.Text(11);
            c.Screen.Text(12);
            CrossIntoTheVillage(c);
        }
        else
        {
            ShowPicture(c, NoSaintPicture);
            c.Screen.Text(13);
            // An unanswered saint keeps the bridge card, so the menu can be tried again.
            c.Next = CardNumber;
        }
    }
}
