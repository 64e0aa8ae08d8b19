using Jalleren.Core.Events;

namespace Jalleren.Cards.Scripts {
    /// <summary>
    /// (ID 303) - Captured After Defeat.
    /// One picture and one text, then the party goes to the dungeon (cell 305).
    /// </summary>
    public sealed class CapturedAfterDefeat : Card {
        private const int Picture = 177; // thief
        private const int DungeonCell = 305;

        /// <summary>This card's number in the table.</summary>
        public override int Number => 303;

        /// <summary>Shows the capture picture and hands off to the dungeon.</summary>
        /// <param name="c">The context to run in.</param>
        /// <returns>The next card number.</returns>
        public override int Run(CardContext c) {
            Show(c, Picture);
            c.Screen.Text(0, TextFrame.OnPicture);
            // The dungeon card is returned directly, and Next is not set.
            return DungeonCell;
        }

        /// <summary>The dormant menu, a single Unknown popup line.</summary>
        /// <param name="c">The context of the run.</param>
        /// <returns>The card's menu lines.</returns>
        internal static MenuLine[] DormantOptions(CardContext c) {
            // The popup string matches the Unknown hint the other cards use.
            return CardMenu.FirstTextAndEndTable(c, "You can always encounter the unknown", true);
        }

    }
}
