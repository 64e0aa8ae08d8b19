/*
 * Card 242 picks menu block 0 or 10 by whether the lord is cruel, then enables the gate, farmers,
 * saint, night and last lines. Events 90 and 91, recorded after asking at the gate or talking to
 * the farmers, show those lines as Shown on later visits. A successful gate request moves to card
 * 243, waiting for night to card 244, and the last line to card 12. Other paths return to 242.
 */
using System;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

/// <summary>The castle on the knoll and its lord.</summary>
public sealed class CastleOnTheKnoll : Card
{
    public override int Number { get { return 242; } }

    /// <summary>
    /// Parity of Seed plus Here. The sbyte cast keeps the low bit, so the answer matches the check
    /// in card 243. Seed 4 with Here 7 gives 11, odd, so the lord is cruel.
    /// </summary>
    bool LordIsCruel(CardContext c) => ((c.State.Party.Seed + (sbyte)c.Here) & 1) != 0;

    public override int Run(CardContext c)
    {
        const int castlePicture = 67;
        const int guardPicture = 287;
        const int farmersPicture = 160;

        Show(c, castlePicture);
        c.Next = Number;

        CardMenu menu = Menu(c, LordIsCruel(c) ? 0 : 10);
        menu.Set(OptionState.Enabled, 0, 1, 2, 3, 9);
        if (c.EventAtHere(90)) menu[0] = OptionState.Shown;
        if (c.EventAtHere(91)) menu[1] = OptionState.Shown;
        c.SetCardSaints(53, 68, 71);
        menu[2] = c.SaintsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();

        OptionHint GateHint()
        {
            // Skill 30, attribute 40 and PartyGet(4) of 800 give (30 + 40 + 20) / 3 = 30. A cruel
            // lord cuts this to 30 * 7 / 10 = 21.
            int chance = (c.Skill(-1, 10) + c.Attribute(-1, 5) + c.PartyGet(4) / 40) / 3;
            if (LordIsCruel(c)) chance = chance * 7 / 10;
            return OptionHint.ChanceOf(chance, c.Leader);
        }
        OptionHint FarmersHint()
        {
            // Skill 18 of 40, attribute 30 and skill 10 of 50 give (20 + 30 + 50) * 6 / 10 = 60.
            int chance = Math.Clamp((c.Skill(-1, 18) / 2 + c.Attribute(-1, 5) + c.Skill(-1, 10)) * 6 / 10, 0, 99);
            return OptionHint.ChanceOf(chance, c.Leader);
        }
        static OptionHint Assured() => OptionHint.Say("Success is assured.", -2);

        void AskAtTheGate(int chance)
        {
            c.Variables.Chosen[0] = c.Leader;
            menu[0] = OptionState.Shown;
            // Success passes an hour and moves to card 243; failure shows the guard and records
            // event 90.
            if (c.Random(100) <= chance)
            {
                c.PassHours(1);
                c.Next = 243;
                return;
            }
            ShowPicture(c, guardPicture);
            c.Screen.Text(1);
            ShowPicture(c, castlePicture);
            c.EventHere(90, 168);
            c.Next = 242;
        }

        void TalkToTheFarmers(int chance)
        {
            c.Variables.Chosen[0] = c.Leader;
            // Event 91 is recorded before the roll, so it is set whatever the outcome. Two hours
            // pass on either branch.
            c.EventHere(91, 168);
            if (c.Random(100) <= chance)
            {
                c.PassHours(2);
                ShowPicture(c, farmersPicture);
                c.Screen.Text(LordIsCruel(c) ? 11 : 3);
            }
            else
            {
                c.PassHours(2);
                ShowPicture(c, farmersPicture);
                c.Screen.Text(2);
            }
            ShowPicture(c, castlePicture);
            c.Next = 242;
        }

        void PrayForGuidance()
        {
            c.Variables.Chosen[0] = c.MenuMember;
            int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
            // Only a result of 1 counts as guidance; any other value except -1 shows text 9, and
            // -1 returns leaving c.Next at 242.
            if (result == -1) return;
            if (result == 1)
            {
                c.PassHours(2);
                c.Screen.Text(LordIsCruel(c) ? 12 : 6);
            }
            else c.Screen.Text(9);
            c.Next = 242;
        }

        int choice = menu.Run(
            new MenuLine(p => AskAtTheGate(p), GateHint),
            new MenuLine(p => TalkToTheFarmers(p), FarmersHint),
            new MenuLine(_ => PrayForGuidance(), () => OptionHint.Say("Select a person and a saint.", -2)),
            new MenuLine(_ =>
            {
                // Passes the hours until 18, then six more, before card 244.
                c.PassHours(c.HoursUntil(18) + 6);
                c.Next = 244;
            }, Assured),
            new MenuLine(_ => c.PassHours(0), Assured),
            new MenuLine(_ => c.PassHours(0), Assured),
            new MenuLine(_ => c.PassHours(0), Assured),
            new MenuLine(_ => c.PassHours(0), Assured),
            new MenuLine(_ => c.PassHours(0), Assured),
            new MenuLine(_ =>
            {
                c.PassHours(0);
                c.Next = 12;
            }, Assured));
        return choice;
    }
}
