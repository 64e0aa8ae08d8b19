/*
 * Runs the inn menu, where the party can search for a new member, let members retire, dismiss
 * hirelings, or leave. Option 0 searches, options 1 to 4 retire slots 0 to 3, options 5 to 8
 * dismiss slots 1 to 4, and option 9 leaves to the day or night saved card. Each retire or dismiss
 * action goes through LetMemberGo. That method either removes a regular member after taking a
 * fifth of the money, or deletes a hireling and its term event, and then recomputes the menu
 * states. One menu object is shared by all actions, so their state changes carry over while the
 * menu keeps running.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

public sealed class InnRetireOrRecruit : Card
{
    /// <summary>
    /// cs room 170 - Inn retire or recruit.
    /// </summary>
    public const int CardNumber = 170;
    private const int Picture = 337;
    private const int TalkingPicture = 193;
    private const int HirelingTerm = 67;

    /// <inheritdoc />
    public override int Number => CardNumber;

    /// <inheritdoc />
    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = CardNumber;
        CardMenu menu = Menu(c, 0);
        // Only the search and leave options are enabled here. Retire and dismiss options are
        // turned on below, and only for occupied slots.
        menu.Enable(0, 9);
        // With four or more members present, the search option is set to Shown instead of Enabled.
        // FindSomebody and LetMemberGo repeat the same check.
        if (c.PresentCount() >= 4)
        {
            menu[0] = OptionState.Shown;
        }

        // Retire options are offered only when PartySize is at least 2.
        if (c.PartySize >= 2)
        {
            OfferRetirements(c, menu);
        }

        // A slot holding a hireling term event gets its dismiss option at index 4 plus the slot.
        // For example, slot 2 maps to option 6.
        for (int member = 1; member <= 4; member++)
        {
            if (c.Status(member) != CharacterStatus.Empty && c.Events.HasType(HirelingTerm, member))
            {
                menu[4 + member] = OptionState.Enabled;
            }
        }

        // When only one member is present, any enabled retire option is turned to Shown.
        if (c.PresentCount() == 1)
        {
            DimRetirements(menu);
        }

        for (int i = 0; i < 5; i++)
        {
            c.Variables.Chosen[i] = i;
        }

        if (c.Next != CardNumber)
        {
            return c.Next;
        }

        return menu.Run(
            new MenuLine(() => FindSomebody(c, menu), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => { Retire(c, menu, 0); menu[1] = OptionState.Hidden; }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => { Retire(c, menu, 1); menu[2] = OptionState.Hidden; }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => { Retire(c, menu, 2); menu[3] = OptionState.Hidden; }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => { Retire(c, menu, 3); menu[4] = OptionState.Hidden; }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => { Dismiss(c, menu, 1); menu[5] = OptionState.Hidden; }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => { Dismiss(c, menu, 2); menu[6] = OptionState.Hidden; }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => { Dismiss(c, menu, 3); menu[7] = OptionState.Hidden; }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => { Dismiss(c, menu, 4); menu[8] = OptionState.Hidden; }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => c.Next = c.IsDaylight ? c.State.SavedCard : c.State.SavedCard2, OptionHint.Saying("Success is assured.", -2)));
    }

    /// <summary>
    /// Enables retire option 1 for slot 0 whenever that slot is occupied. Options 2 to 4 are
    /// enabled for slots 1 to 3 only when the slot has no hireling term, so hirelings get a dismiss
    /// option rather than a retire one. Slot 0 is not checked for a hireling term.
    /// </summary>
    private static void OfferRetirements(CardContext c, CardMenu menu)
    {
        if (c.Status(0) != CharacterStatus.Empty)
        {
            menu[1] = OptionState.Enabled;
        }

        for (int member = 1; member <= 3; member++)
        {
            if (c.Status(member) != CharacterStatus.Empty && !c.Events.HasType(HirelingTerm, member))
            {
                menu[member + 1] = OptionState.Enabled;
            }
        }
    }

    /// <summary>
    /// Only Enabled states among options 1 to 4 change to Shown. Hidden or already Shown options
    /// are left as they are.
    /// </summary>
    private static void DimRetirements(CardMenu menu)
    {
        for (int member = 1; member <= 4; member++)
        {
            if (menu[member] == OptionState.Enabled)
            {
                menu[member] = OptionState.Shown;
            }
        }
    }

    /// <summary>
    /// The hour count is stored in Numbers[0] before text 6 is shown. The same count is passed to
    /// both PassHours and ShowPartyRoster. Afterwards the retire options and the search option are
    /// recomputed, because the party may have changed.
    /// </summary>
    private static void FindSomebody(CardContext c, CardMenu menu)
    {
        int hours = c.Random(3) + 2;
        c.Variables.Numbers[0] = hours;
        ShowPicture(c, TalkingPicture);
        c.Screen.Text(6, TextFrame.OnPicture);
        ShowPicture(c, Picture);
        c.PassHours(hours);
        c.ShowPartyRoster(hours);
        OfferRetirements(c, menu);
        menu[0] = c.PresentCount() >= 4 ? OptionState.Shown : OptionState.Enabled;
        c.Next = CardNumber;
    }

    /// <summary>
    /// Chosen[0] holds the slot only while text 7 is shown and is reset to 0 afterwards. One hour
    /// then passes before LetMemberGo releases the member, and the calling menu line hides its own
    /// option.
    /// </summary>
    private static void Retire(CardContext c, CardMenu menu, int slot)
    {
        c.Variables.Chosen[0] = slot;
        ShowPicture(c, TalkingPicture);
        c.Screen.Text(7, TextFrame.OnPicture);
        ShowPicture(c, Picture);
        c.Variables.Chosen[0] = 0;
        c.PassHours(1);
        LetMemberGo(c, menu, slot);
        c.Next = CardNumber;
    }

    /// <summary>
    /// Works the same way as Retire except that it shows text 9. The slot numbers passed in are 1
    /// to 4.
    /// </summary>
    private static void Dismiss(CardContext c, CardMenu menu, int slot)
    {
        c.Variables.Chosen[0] = slot;
        ShowPicture(c, TalkingPicture);
        c.Screen.Text(9, TextFrame.OnPicture);
        ShowPicture(c, Picture);
        c.Variables.Chosen[0] = 0;
        c.PassHours(1);
        LetMemberGo(c, menu, slot);
        c.Next = CardNumber;
    }

    /// <summary>
    /// A member without a hireling term has a fifth of both the purse and the bank notes subtracted
    /// in pfennigs, then is removed with RemoveMember. For example, a purse of 1000 pfennigs has
    /// 200 subtracted. A hireling is instead marked Empty, loses its term event and is deleted,
    /// with no change to the money.
    /// </summary>
    private static void LetMemberGo(CardContext c, CardMenu menu, int slot)
    {
        Party party = c.State.Party;
        if (!c.Events.HasType(HirelingTerm, slot))
        {
            int returnedCoins = (int)(party.Purse.TotalPfennigs / 5);
            party.Purse = party.Purse.Subtract(0, 0, returnedCoins);
            int returnedNotes = (int)(party.BankNotes.TotalPfennigs / 5);
            party.BankNotes = party.BankNotes.Subtract(0, 0, returnedNotes);
            c.RemoveMember(slot);
        }
        else
        {
            c.SetStatus(slot, CharacterStatus.Empty);
            c.Events.Remove(HirelingTerm, slot);
            c.DeleteMember(slot);
        }

        // Recomputes the search option and dims retirements after the party has shrunk, using the
        // same checks as Run.
        menu[0] = c.PresentCount() >= 4 ? OptionState.Shown : OptionState.Enabled;
        if (c.PresentCount() == 1)
        {
            DimRetirements(menu);
        }
    }
}
