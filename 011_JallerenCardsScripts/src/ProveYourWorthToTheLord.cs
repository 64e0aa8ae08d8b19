/*
 * Runs the lord's audience card, where the party can prove itself with a potion, a saint,
 * scholarship, weapon skill or tales, or else give up. Every success funnels into GiveTheTask,
 * which prices a reward, picks the nearest type-2 location, starts a quest, records where to
 * return and sends the party to card 144. Each chance function both builds the shown odds and
 * writes the chosen member into c.Variables.Chosen for the texts. A failed test records a
 * FailedDemonstration event with subtype 1, 2 or 3, so that line is set Shown at once and on later
 * runs while the event exists here.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 132 - "Prove Your Worth to the Lord!"
/// </summary>
public sealed class ProveYourWorthToTheLord : Card
{
    public const int CardNumber = 132;

    private const int Picture = 356;
    private const int CourtPicture = 16;
    private const int UnimpressedPicture = 236;
    private const int RobberKnight = 144;
    private const int FailedDemonstration = 39;

    /// <summary>
    /// CallOnASaint indexes this same array by menu slot to name the saint, so its four entries
    /// match the slot range checked there.
    /// </summary>
    private static readonly int[] Saints = [5, 46, 64, 78];

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = CardNumber;

        var menu = this.Menu(c, 0, true);

        menu.Enable(5);

        // Each subtype is tested separately, so a recorded failure of one kind affects only its
        // own line.
        menu[2] = c.EventTypeAtHere(FailedDemonstration, 1) ? OptionState.Shown : OptionState.Enabled;
        menu[3] = c.EventTypeAtHere(FailedDemonstration, 2) ? OptionState.Shown : OptionState.Enabled;
        menu[4] = c.EventTypeAtHere(FailedDemonstration, 3) ? OptionState.Shown : OptionState.Enabled;

        c.SetCardItems(110);
        c.SetCardSaints(Saints);

        menu[0] = c.ItemsUsable();
        menu[1] = c.SaintsUsable();

        return menu.Run(
            new MenuLine(
                () => TurnLeadIntoGold(c),
                OptionHint.Saying("Select a person and a potion."),
                () => c.MemberPopupHint("Of course the potion will work!")
            ),
            new MenuLine(
                () => CallOnASaint(c),
                OptionHint.Saying("Select a person and a saint."),
                c.SaintPopupHint
            ),
            new MenuLine(
                () =>
                {
                    if (!ShowScholarship(c, ScholarshipChance(c).Chance))
                        menu[2] = OptionState.Shown;
                },
                () => ScholarshipChance(c),
                null
            ),
            new MenuLine(
                () =>
                {
                    if (!ShowWeaponSkill(c, WeaponChance(c).Chance))
                        menu[3] = OptionState.Shown;
                },
                () => WeaponChance(c),
                null
            ),
            new MenuLine(
                () =>
                {
                    if (!TellOfAdventures(c, TalesChance(c).Chance))
                        menu[4] = OptionState.Shown;
                },
                () => TalesChance(c),
                null
            ),
            new MenuLine(
                () => AdmitOrdinariness(c),
                OptionHint.Saying("Success is assured."),
                null
            )
        );
    }

    /// <summary>
    /// Picks the return card at the moment it is called: 18 in daylight, 25 otherwise.
    /// </summary>
    private static int AfterTheAudience(CardContext c)
        => c.IsDaylight ? 18 : 25;

    /// <summary>Setup shared by the "lead into gold" and saint-success paths.</summary>
    private static void GiveTheTask(CardContext c, int questType, Func<int> returnCard)
    {
        // The reward is location query 2 times 7, so 12 gives 84. It is stored in Money[0] for the
        // texts before the quest starts.
        c.Variables.Money[0] = Jalleren.Core.Economy.Money.From(c.LocationQuery(c.Here, 2) * 7);
        c.RandomName(c.City.Ordinal + 12);
        var here = c.State.Locations[c.Here];
        c.Variables.Location = c.NearestLocationOfType(here.X, here.Y, 2);
        c.StartQuest3(10, c.Variables.Location, questType, 15, 2);
        c.PassHours(1);
        // returnCard is called after PassHours(1), so AfterTheAudience sees the daylight state of
        // the later hour. SavedCard and SavedCard2 are both written before control moves to card
        // 144.
        c.State.SavedCard = returnCard();
        c.State.SavedCard2 = c.Variables.Location;
        c.Next = RobberKnight;
    }

    private static void TurnLeadIntoGold(CardContext c)
    {
        // The potion is taken from the chosen member before the text is shown. This path always
        // returns to card 12 instead of using AfterTheAudience.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        c.Screen.Text(0x01, TextFrame.OnPicture);
        c.PassHours(0);
        GiveTheTask(c, c.City.Ordinal + 1, () => 12);
    }

    // --- Line 1: Call on a Saint --------------------------------------------

    private void CallOnASaint(CardContext c)
    {
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // With -1, c.Next is still this card as set in Run, so the menu runs again.
        if (result == -1) return; // back to menu

        if (result != 0)
        {
            // The saint's name goes into text slot 1 only for menu slots 0 to 3, which are the
            // valid indexes of Saints.
            if (c.MenuSlot is >= 0 and < 4)
                c.NameToSlot(0x01, Saints[c.MenuSlot], 0);
            ShowPicture(c, 289);
            c.Screen.Text(0x03, TextFrame.OnPicture);
            c.PassHours(1);
            GiveTheTask(c, c.City.Ordinal + 1, () => AfterTheAudience(c));
            return;
        }

        // Failure
        ShowPicture(c, CourtPicture);
        // Failure records no event, so the saint line stays available for another try.
        c.Screen.Text(0x02, TextFrame.OnPicture);
        Show(c, Picture);
        c.PassHours(1);
        c.Next = CardNumber;
    }

    // --- Line 2: Scholarship --------------------------------------------------

    private static OptionHint ScholarshipChance(CardContext c)
    {
        var best = 0;
        for (var i = 0; i < c.PartySize; i++)
        {
            if (c.Status(i) != Jalleren.Core.Characters.CharacterStatus.Able) continue;
            // Example member: skills 8 and 7 of 70 and 60 give 10, skill 11 of 60 gives 20,
            // attribute 4 of 50 gives 30, and skill 12 of 80 gives 10, for a total of 70. Each
            // term is clamped to 1–99, so every Able member scores at least 4.
            var latinTerm = Math.Clamp(c.Skill(i, 11) - 40, 1, 99);
            var litTerm = Math.Clamp(c.Attribute(i, 4) - 20, 1, 99);
            var artTerm = Math.Clamp(c.Skill(i, 12) - 70, 1, 99);
            var total = Math.Clamp(c.Skill(i, 8) + c.Skill(i, 7) - 120, 1, 99) + latinTerm + artTerm + litTerm;
            // The strict comparison keeps the first member on ties. If no member is Able, best
            // stays 0, the chance becomes 1 and Chosen[0] keeps its earlier value.
            if (total > best) { best = total; c.Variables.Chosen[0] = i; }
        }
        return OptionHint.ChanceOf(Math.Clamp(best, 1, 99), c.Variables.Chosen[0]);
    }

    private bool ShowScholarship(CardContext c, int chance)
    {
        // Success when Random(100) is at most the chance taken from ScholarshipChance when the
        // line was chosen.
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(0x04, TextFrame.OnPicture);
            c.PassHours(2);
            GiveTheTask(c, c.City.Ordinal + 1, () => AfterTheAudience(c));
            return true;
        }

        ShowPicture(c, CourtPicture);
        c.Screen.Text(0x05, TextFrame.OnPicture);
        Show(c, Picture);
        c.PassHours(2);
        // Subtype 1 marks scholarship as failed at this location.
        c.Events.Create(-2, c.Here, 0, FailedDemonstration, 1, 99, 0, 8, 0, 0);
        c.Next = CardNumber;
        return false;
    }

    // --- Line 3: Weapon Skill --------------------------------------------------

    private static OptionHint WeaponChance(CardContext c)
    {
        // Each BestMember read directly follows its own party query, so the hand and missile
        // members are captured separately. Ties go to the hand weapon, and only the winning branch
        // writes its Chosen slot.
        var handArm = c.PartyBestHandWeaponSkill();
        var bestHand = (byte)c.BestMember;
        var missile = c.PartyBestMissileSkill();
        var bestMissile = (byte)c.BestMember;

        if (handArm >= missile)
        {
            c.Variables.Chosen[0] = bestHand;
            return OptionHint.ChanceOf(handArm, bestHand);
        }
        c.Variables.Chosen[1] = bestMissile;
        return OptionHint.ChanceOf(missile, bestMissile);
    }

    private static bool ShowWeaponSkill(CardContext c, int chance)
    {
        // Recomputes both best members rather than relying on the hint. It names their slot-0
        // equipped items, falling back to item 28 for missile and 7 for hand when the lookup gives
        // -1.
        c.PartyBestHandWeaponSkill();
        var bestHand = (byte)c.BestMember;
        c.PartyBestMissileSkill();
        var bestMissile = (byte)c.BestMember;
        c.Variables.Chosen[1] = bestMissile;

        var missileEq = c.EquippedItem(bestMissile, 0);
        c.NameToSlot(0, missileEq != -1 ? missileEq : 28, 1);

        c.Variables.Chosen[0] = bestHand;
        var handEq = c.EquippedItem(bestHand, 0);
        c.NameToSlot(0, handEq != -1 ? handEq : 7, 0);

        if (c.Random(100) <= chance)
        {
            ShowPicture(c, 96);
            c.Screen.Text(0x06, TextFrame.OnPicture);
            c.PassHours(1);
            // Weapon success starts the quest with type City.Ordinal + 98, while the other
            // successes use City.Ordinal + 1.
            GiveTheTask(c, c.City.Ordinal + 98, () => AfterTheAudience(c));
            return true;
        }

        c.Screen.Text(0x07, TextFrame.OnPicture);
        c.PassHours(1);
        c.Events.Create(-2, c.Here, 0, FailedDemonstration, 2, 99, 0, 8, 0, 0);
        c.Next = CardNumber;
        return false;
    }

    // --- Line 4: Tell Of Adventures -------------------------------------------

    private static OptionHint TalesChance(CardContext c)
    {
        var lore = c.Skill(c.Leader, 10);
        c.Variables.Chosen[0] = c.Leader;
        // Example: fame 3000 and lore 40 give (30 + 40) / 2 = 35. Unlike scholarship, this chance
        // is not clamped.
        return OptionHint.ChanceOf((c.State.Party.Fame / 100 + lore) / 2, c.Leader);
    }

    private static bool TellOfAdventures(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, CourtPicture);
            c.Screen.Text(0x08, TextFrame.OnPicture);
            c.PassHours(1);
            GiveTheTask(c, c.City.Ordinal + 1, () => AfterTheAudience(c));
            return true;
        }

        ShowPicture(c, UnimpressedPicture);
        c.Screen.Text(0x09, TextFrame.OnPicture);
        c.PassHours(1);
        c.Events.Create(-2, c.Here, 0, FailedDemonstration, 3, 99, 0, 8, 0, 0);
        c.Next = CardNumber;
        return false;
    }

    // --- Line 5: Admit Ordinariness ------------------------------------------

    private static void AdmitOrdinariness(CardContext c)
    {
        ShowPicture(c, UnimpressedPicture);
        c.Screen.Text(0x0A, TextFrame.OnPicture);
        c.PassHours(0);
        // Returns to whichever card was recorded as previous, with no time passing.
        c.Next = c.State.PreviousCard;
    }
}
