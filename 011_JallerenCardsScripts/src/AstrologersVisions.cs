namespace Jalleren.Cards.Scripts {
    /// <summary>
    /// (ID 293) - Astrologer's Visions.
    /// The party visits an astrologer, the quest 1 facts decide which reading
    /// text appears, and some readings come with a potion.
    /// </summary>
    public sealed class AstrologersVisions : Card {

        // The potion the astrologer hands to the leader.
        private const int TransformationPotion = 110;

        /// <summary>This card's number in the table.</summary>
        public override int Number => 293;

        /// <summary>Runs the astrologer's reading.</summary>
        /// <param name="c">The context to run in.</param>
        /// <returns>The next card number.</returns>
        public override int Run(CardContext c) {
            Show(c, 142); // magician
            c.Variables.Chosen[0] = c.Leader;
            c.Next = 12;
            c.PassHours(1);

            // Bit 1 of this value gates the fact-3 reading and bit 2 the fact-1 reading. The
            // reading for both facts is skipped if either bit is set.
            int met = c.EventValueHere(92);
            // Without quest 1, or with party lore below 3, only text 0 appears and no potion is
            // given.
            if (c.Events.QuestExists(1) && c.PartyLoreLevel() >= 3) {
                bool fact3 = c.Events.FactAnywhere(1, 3);
                bool fact1 = c.Events.FactAnywhere(1, 1);
                if (fact3 && fact1) {
                    // both facts known
                    if ((met & 3) != 0) {
                        c.Screen.Text(9, TextFrame.OnPicture);
                    } else {
                        c.Screen.Text(3, TextFrame.OnPicture);
                        // The potion's lore limit depends on the branch: below 8 here, below 7 for
                        // fact 1 alone, below 6 with no facts. So a party with lore 7 gets the
                        // potion only on this branch.
                        if (c.PartyLoreLevel() < 8) {
                            c.AddItem(c.Leader, TransformationPotion);
                            c.Screen.Text(7, TextFrame.OnPicture);
                        }
                    }
                } else if (fact3) {
                    // fact 3 only
                    if ((met & 1) != 0) {
                        c.Screen.Text(9, TextFrame.OnPicture);
                    } else {
                        c.Screen.Text(2, TextFrame.OnPicture);
                        c.Screen.Text(5, TextFrame.OnPicture);
                    }
                } else if (fact1) {
                    // fact 1 only
                    if ((met & 2) != 0) {
                        c.Screen.Text(8, TextFrame.OnPicture);
                    } else {
                        c.Screen.Text(10, TextFrame.OnPicture);
                        if (c.PartyLoreLevel() < 7) {
                            c.AddItem(c.Leader, TransformationPotion);
                            c.Screen.Text(6, TextFrame.OnPicture);
                        } else {
                            c.Screen.Text(5, TextFrame.OnPicture);
                        }
                    }
                } else if (c.EventAtHere(92)) {
                    // no astrology facts, no potions either
                    c.Screen.Text(8, TextFrame.OnPicture);
                } else {
                    c.Screen.Text(1, TextFrame.OnPicture);
                    if (c.PartyLoreLevel() < 6) {
                        c.AddItem(c.Leader, TransformationPotion);
                        c.Screen.Text(6, TextFrame.OnPicture);
                    } else {
                        c.Screen.Text(5, TextFrame.OnPicture);
                    }
                }
            } else {
                c.Screen.Text(0, TextFrame.OnPicture);
            }

            return 12;
        }

    }
}
