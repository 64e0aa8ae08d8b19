using System;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts {
    /// <summary>
    /// (ID 298) - The Templar Fortress Gate.
    /// The party may enter and fight, turn away, or call on a saint.
    /// </summary>
    public sealed class TemplarFortressGate : Card {
        private const int CardPicture = 179; // the gate

        /// <summary>This card's number in the table.</summary>
        public override int Number => 298;

        /// <summary>Runs the gate menu.</summary>
        /// <param name="c">The context to run in.</param>
        /// <returns>The next card number.</returns>
        public override int Run(CardContext c) {
            Show(c, CardPicture);
            c.Next = Number;
            CardMenu menu = Menu(c, 0, true);
            menu.Set(OptionState.Enabled, 0, 1, 2);

            c.SetCardSaints(53, 68, 15, 111);
            menu[2] = c.SaintsUsable();
            menu.Popup = () => c.SaintPopupChanceHint();

            return menu.Run(
                new MenuLine(_ => EnterTheGraveyard(c), Unknown),
                new MenuLine(_ => { c.Next = 12; }, Unknown),
                new MenuLine(_ => CallOnASaint(c, menu),
                    () => OptionHint.Say("Select a person and a saint.")),
                new MenuLine(_ => CloseTheCard(c), Unknown),
                new MenuLine(_ => CloseTheCard(c), Unknown),
                new MenuLine(_ => CloseTheCard(c), Unknown),
                new MenuLine(_ => CloseTheCard(c), Unknown),
                new MenuLine(_ => CloseTheCard(c), Unknown),
                new MenuLine(_ => CloseTheCard(c), Unknown),
                new MenuLine(_ => CloseTheCard(c), Unknown));
        }

        private void CallOnASaint(CardContext c, CardMenu menu) {
            int saint = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
            if (saint == -1) {
                return;
            }

            menu[2] = OptionState.Shown;
            // A result of 0 briefly shows the graveyard picture with text 6, then restores the
            // gate picture.
            if (saint == 0) {
                ShowPicture(c, 182);
                c.Screen.Text(6, TextFrame.OnPicture);
                Show(c, CardPicture);
                return;
            }

            // The slot is the saint's position in SetCardSaints. Only the fourth saint creates an
            // event and shows picture 181 before the gate picture returns.
            switch (c.MenuSlot) {
                case 0:
                    c.Screen.Text(1, TextFrame.OnPicture);
                    break;
                case 1:
                    c.Screen.Text(3, TextFrame.OnPicture);
                    break;
                case 2:
                    c.Screen.Text(4, TextFrame.OnPicture);
                    break;
                case 3:
                    c.Events.Create(-2, c.Here, 0, 28, 18, 0, 0, 9999, 0, 1);
                    ShowPicture(c, 181);
                    c.Screen.Text(5, TextFrame.OnPicture);
                    Show(c, CardPicture);
                    break;
            }
        }

        /// <summary>The card's shared Unknown popup.</summary>
        /// <returns>The popup hint for that option.</returns>
        private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown");

        /// <summary>Starts the graveyard battle.</summary>
        /// <param name="c">The context of the run.</param>
        private static void EnterTheGraveyard(CardContext c) {
            c.EventHere(100, 1);
            c.CardBattle.Enemy = 94;
            c.CardBattle.Mode = 0;
            c.CardBattle.Parameters[0] = 0;
            c.CardBattle.Parameters[1] = 0;
            // Parameter 2 is 1 only when quest 1 fact 18 is known, the same fact that opens the
            // door line in the graveyard.
            c.CardBattle.Parameters[2] = c.Events.FactAnywhere(1, 18) ? 1 : 0;
            c.CardBattle.Seed = c.Random(1000);
            // Next is set to -2 only after every CardBattle field has been filled, the same order
            // StartBattle in the graveyard uses.
            c.Next = -2;
        }

        /// <summary>Ends the card.</summary>
        /// <param name="c">The context of the run.</param>
        private static void CloseTheCard(CardContext c) {
            c.Screen.Text(0, TextFrame.OnPicture);
            c.PassHours(0);
            c.Next = 98;
        }

    }
}
