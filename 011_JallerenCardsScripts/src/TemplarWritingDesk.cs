using System;
using System.Linq;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts {
    /// <summary>
    /// (ID 299) - The Templar Writing Desk.
    /// The party may take the silver, copy the symbol (the best scholar may
    /// learn formulas), destroy the desk, call on a saint, or fight.
    /// </summary>
    public sealed class TemplarWritingDesk : Card {
        /// <summary>
        /// The 66 formulas form 22 groups of three, and a formula's group is its number divided by
        /// 3.
        /// </summary>
        private const int FormulaCount = 66;

        /// <summary>This card's number in the table.</summary>
        public override int Number => 299;

        /// <summary>Runs the writing desk.</summary>
        /// <param name="c">The context to run in.</param>
        /// <returns>The next card number.</returns>
        public override int Run(CardContext c) {
            Show(c, 166);
            c.Next = Number;
            CardMenu menu = Menu(c, 0, true);
            menu.Set(OptionState.Enabled, 0, 1, 2, 3, 4);

            c.SetCardSaints(0, 89, 97, 128);
            menu[3] = c.SaintsUsable();
            menu.Popup = () => c.SaintPopupChanceHint();

            // The fight line sets Next to -2, while taking the silver or destroying the desk set
            // flag 8 and Next to -3.
            return menu.Run(
                new MenuLine(_ => TakeTheSilver(c), Unknown),
                new MenuLine(p => CopyTheSymbol(c, menu, p),
                    () => OptionHint.ChanceOf(c.PartyMaxSkillSum(12, 11), c.BestMember)),
                new MenuLine(_ => DestroyTheDesk(c), Unknown),
                new MenuLine(_ => CallOnASaint(c),
                    () => OptionHint.Say("Select a person and a saint.")),
                new MenuLine(_ => { c.CardBattle.Mode = 1; c.Next = -2; }, Unknown),
                new MenuLine(_ => CloseTheCard(c), Unknown),
                new MenuLine(_ => CloseTheCard(c), Unknown),
                new MenuLine(_ => CloseTheCard(c), Unknown),
                new MenuLine(_ => CloseTheCard(c), Unknown),
                new MenuLine(_ => CloseTheCard(c), Unknown));
        }

        /// <summary>The card's shared Unknown popup.</summary>
        /// <returns>The popup hint for that option.</returns>
        private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown");

        /// <summary>Takes the silver, adding it to the purse.</summary>
        /// <param name="c">The context of the run.</param>
        private static void TakeTheSilver(CardContext c) {
            c.Screen.Text(1, TextFrame.OnPicture);
            c.State.Party.Purse = c.State.Party.Purse.Add(1, 0, 0);
            c.CardBattle.Flags |= 8;
            c.CardBattle.Mode = 1;
            c.Next = -3;
        }

        /// <summary>Destroys the writing desk.</summary>
        /// <param name="c">The context of the run.</param>
        private static void DestroyTheDesk(CardContext c) {
            c.Screen.Text(7, TextFrame.OnPicture);
            c.CardBattle.Flags |= 8;
            c.CardBattle.Mode = 1;
            c.Next = -3;
        }

        /// <summary>
        /// Copies the symbol, giving a chance of three new formulas for the
        /// best scholar.
        /// </summary>
        /// <param name="c">The context of the run.</param>
        /// <param name="menu">The card's menu.</param>
        /// <param name="chance">The parsed chance percentage.</param>
        private static void CopyTheSymbol(CardContext c, CardMenu menu, int chance) {
            menu[1] = OptionState.Shown;
            c.PartyMaxSkillSum(12, 11);
            if (c.Random(100) <= chance) {
                c.Screen.Text(3, TextFrame.OnPicture);
                Character scholar = c.State.Party.Slot(c.BestMember);
                // Each call sees the formulas added by the calls before it. The three formulas
                // therefore come from three different groups while enough groups are still empty.
                LearnAFormula(c, scholar);
                LearnAFormula(c, scholar);
                LearnAFormula(c, scholar);
            } else {
                c.Screen.Text(4, TextFrame.OnPicture);
            }
        }

        /// <summary>
        /// Gives the scholar a formula, starting at a random one and rolling
        /// forward until its group holds none of his formulas, or until the
        /// search has come full circle.
        /// </summary>
        /// <param name="c">The context of the run.</param>
        /// <param name="scholar">The scholar whose formulas grow.</param>
        private static void LearnAFormula(CardContext c, Character scholar) {
            // For example, a start of 10 is group 3 (9 to 11). If the scholar knows 9, the search
            // moves on to 11 and then to 12 in group 4. If every group holds one of his formulas,
            // the loop comes back to the start and that formula is added anyway.
            int start = c.Random(FormulaCount);
            int chosen = start;
            while (GroupHasAFormula(scholar, chosen / 3)) {
                // Wraps from 65 back to 0, so a start late in the table can still reach the early
                // groups.
                if (++chosen >= FormulaCount) {
                    chosen = 0;
                }
                if (chosen == start) {
                    break;
                }
            }
            scholar.Formulas.Add(chosen);
        }

        /// <summary>
        /// Says whether the scholar has one of the three formulas in a group of three.
        /// </summary>
        /// <param name="scholar">The scholar to test.</param>
        /// <param name="group">The group of three formulas.</param>
        /// <returns>True if the scholar has one of the group's three formulas.</returns>
        private static bool GroupHasAFormula(Character scholar, int group) {
            return scholar.Formulas.Contains(group * 3)
                || scholar.Formulas.Contains(group * 3 + 1)
                || scholar.Formulas.Contains(group * 3 + 2);
        }

        /// <summary>Calls on a saint from the entry and shows the matching text.</summary>
        /// <param name="c">The context of the run.</param>
        private static void CallOnASaint(CardContext c) {
            int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
            if (result == -1) {
                return;
            }
            // Any nonzero result picks text 5, unlike the cards that test for exactly 1.
            c.Screen.Text(result != 0 ? 5 : 6, TextFrame.OnPicture);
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
