using System;

namespace Jalleren.Cards.Scripts {
    /// <summary>
    /// (ID 297) - The Templar Graveyard.
    /// Five memorial plaques test the party; the right one opens onto
    /// the fortress interior.
    /// </summary>
    public sealed class TemplarGraveyard : Card {
        // The name on the third plaque.
        private const string TheRightName = "Reinhard of OGronigen";

        /// <summary>This card's number in the table.</summary>
        public override int Number => 297;

        /// <summary>Runs the graveyard.</summary>
        /// <param name="c">The context to run in.</param>
        /// <returns>The next card number.</returns>
        public override int Run(CardContext c) {
            Show(c, 182); // the graveyard
            c.Next = Number;
            CardMenu menu = Menu(c, 0, true);
            menu.Set(OptionState.Enabled, 2, 3);

            // other names 1, 2, 4 and 5
            int seed = c.State.Party.Seed + c.Here;
            c.RandomName(seed + 788, 0, 0);
            c.RandomName(seed + 789, 0, 1);
            // the real name 3
            c.Variables.Named[2] = TheRightName;
            c.RandomName(seed + 791, 0, 3);
            c.RandomName(seed + 792, 0, 4);

            bool key = c.Events.FactAnywhere(1, 18);
            // With fact 18 known, the door line replaces the plaque-reading line.
            menu[0] = key ? OptionState.Enabled : OptionState.Hidden;
            menu[1] = key ? OptionState.Hidden : OptionState.Enabled;

            c.SetCardSaints(17, 43, 53, 111);
            menu[4] = c.SaintsUsable();
            menu.Popup = () => c.SaintPopupChanceHint();

            return menu.Run(
                new MenuLine(_ => TheDoorOpens(c), Unknown),
                new MenuLine(_ => ReadTheStones(menu), Unknown),
                new MenuLine(_ => DigUpAGrave(c), Unknown),
                new MenuLine(_ => StartBattle(c, 3, 0), Unknown),
                new MenuLine(_ => CallOnASaint(c, menu),
                    () => OptionHint.Say("Select a person and a saint.")),
                new MenuLine(_ => TheGuardiansAppear(c), Unknown),
                new MenuLine(_ => TheGuardiansAppear(c), Unknown),
                new MenuLine(_ => TheDoorOpens(c), Unknown),
                new MenuLine(_ => TheGuardiansAppear(c), Unknown),
                new MenuLine(_ => TheGuardiansAppear(c), Unknown));
        }

        /// <summary>The card's shared Unknown popup.</summary>
        /// <returns>The popup hint for that option.</returns>
        private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown");

        /// <summary>
        /// Designates the battle's mode and enemy, with a fresh seed.
        /// </summary>
        /// <param name="c">The context of the run.</param>
        /// <param name="mode">The victory mode.</param>
        /// <param name="enemy">The enemy number.</param>
        private static void StartBattle(CardContext c, int mode, int enemy) {
            c.CardBattle.Mode = mode;
            c.CardBattle.Enemy = enemy;
            c.CardBattle.Seed = c.Random(1000);
            c.Next = -2;
        }

        /// <summary>Opens the door beside the true plaque, then fights through.</summary>
        /// <param name="c">The context of the run.</param>
        private static void TheDoorOpens(CardContext c) {
            ShowPicture(c, 179); // the door
            c.Screen.Text(5, TextFrame.OnPicture);
            StartBattle(c, 3, 2);
        }

        /// <summary>A wrong guess wakes the guards.</summary>
        /// <param name="c">The context of the run.</param>
        private static void TheGuardiansAppear(CardContext c) {
            ShowPicture(c, 183);
            c.Screen.Text(3, TextFrame.OnPicture);
            // The flag is ORed in, so bits already set on CardBattle stay set.
            c.CardBattle.Flags |= 128;
            StartBattle(c, 1, 0);
        }

        /// <summary>Switches the menu to block two: the plaque readings.</summary>
        /// <param name="menu">The card's menu.</param>
        private static void ReadTheStones(CardMenu menu) {
            menu.Block = 2;
            menu.Set(OptionState.Hidden, 0, 1, 2, 3, 4);
            menu.Set(OptionState.Enabled, 5, 6, 7, 8, 9);
        }

        /// <summary>Digs up a grave, at a cost to the party's skill and attribute.</summary>
        /// <param name="c">The context of the run.</param>
        private static void DigUpAGrave(CardContext c) {
            c.Screen.Text(6, TextFrame.OnPicture);
            c.AddSkill(-2, 9, -3);
            // Digging leads to no battle and does not change Next.
            c.AddAttribute(-2, 6, -10);
        }

        /// <summary>Calls on a saint at the graveyard.</summary>
        /// <param name="c">The context of the run.</param>
        /// <param name="menu">The card's menu.</param>
        private static void CallOnASaint(CardContext c, CardMenu menu) {
            int saint = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
            if (saint == -1) {
                return;
            }

            // A result of 0 shows text 10 and leaves the menu unchanged.
            if (saint == 0) {
                c.Screen.Text(10, TextFrame.OnPicture);
                return;
            }

            switch (c.MenuSlot) {
                case 0:
                    c.Screen.Text(7, TextFrame.OnPicture);
                    break;
                case 1:
                case 3:
                    ShowPicture(c, 181);
                    c.Screen.Text(8, TextFrame.OnPicture);
                    menu.Set(OptionState.Hidden, 1, 4);
                    menu.Set(OptionState.Enabled, 0, 2, 3);
                    menu.Block = 1;
                    break;
                case 2:
                    c.Screen.Text(9, TextFrame.OnPicture);
                    break;
            }
        }

    }
}
