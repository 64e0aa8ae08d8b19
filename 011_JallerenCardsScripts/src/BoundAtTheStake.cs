using System;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts {
    /// <summary>
    /// (ID 296) - Bound at the Stake.
    /// The leader is tied to the stake and the party must work out how he
    /// is to be got loose.
    /// </summary>
    public sealed class BoundAtTheStake : Card {

        /// <summary>This card's number in the table.</summary>
        public override int Number => 296;

        /// <summary>Runs the bound-at-the-stake menu.</summary>
        /// <param name="c">The context to run in.</param>
        /// <returns>The next card number.</returns>
        public override int Run(CardContext c) {
            Show(c, 0);
            c.Next = Number;
            CardMenu menu = Menu(c, 0, true);
            menu.Set(OptionState.Enabled, 0, 1, 2, 3, 4);

            // parameter 1 is the leader tied to the stake
            c.Variables.Chosen[0] = c.Leader;
            c.Variables.Location = c.NearestLocationOfType(
                c.State.MapPosition.X, c.State.MapPosition.Y, 36);
            c.Variables.Location2 = c.SabbatSite();

            c.SetCardItems(99, 103, 116);
            c.SetCardSaints(20, 90, 103, 110);
            menu[3] = c.ItemsUsable();
            menu[4] = c.SaintsUsable();
            menu.Popup = () => c.SaintPopupChanceHint();

            return menu.Run(
                new MenuLine(_ => {
                    c.Screen.Text(1, TextFrame.OnPicture);
                    c.Next = -99;
                }, () => OptionHint.Say("Success is assured.")),
                new MenuLine(_ => BuyThemOff(c, menu),
                    () => OptionHint.Say("You can always encounter the unknown")),
                new MenuLine(p => BreakTheRopes(c, menu, p), () => StrengthHint(c)),
                new MenuLine(p => SlipLooseAPotion(c, p),
                    () => OptionHint.Say("Select a person and a potion."),
                    () => PotionHint(c)),
                new MenuLine(_ => CallOnASaint(c),
                    () => OptionHint.Say("Select a person and a saint.")),
                new MenuLine(_ => { }), new MenuLine(_ => { }), new MenuLine(_ => { }),
                new MenuLine(_ => { }), new MenuLine(_ => { }));
        }

        /// <summary>
        /// The hint shown on the throw-a-potion option.
        /// </summary>
        /// <param name="c">The context of the run.</param>
        /// <returns>The option hint for that option.</returns>
        private static OptionHint PotionHint(CardContext c) {
            int thrower = c.MenuMember;
            c.Variables.Chosen[0] = thrower;
            // The chance is skill 14 of the thrower plus 30 for slot 1, or plus 50 for the other
            // slots. A skill of 20 gives 50 or 70.
            return OptionHint.ChanceOf(c.Skill(thrower, 14) + (c.MenuSlot == 1 ? 30 : 50), thrower);
        }

        /// <summary>
        /// The hint shown on the break-the-ropes option.
        /// </summary>
        /// <param name="c">The context of the run.</param>
        /// <returns>The option hint for that option.</returns>
        private static OptionHint StrengthHint(CardContext c) {
            // The strongest value of attribute 1 minus 35, times 5. For example, 45 gives 50 and
            // 55 gives 100. At 35 or below the chance is zero or negative.
            return OptionHint.ChanceOf((c.PartyMaxAttribute(1) - 35) * 5, c.BestMember);
        }

        /// <summary>Buys the captors off with the whole purse once it holds a thousand pfennigs.</summary>
        /// <param name="c">The context of the run.</param>
        /// <param name="menu">The card's menu.</param>
        private static void BuyThemOff(CardContext c, CardMenu menu) {
            // The test is 1000 pfennigs, but the whole purse is taken. A purse of 5000 is emptied
            // just the same.
            if (c.State.Party.Purse.TotalPfennigs >= 1000) {
                c.State.Party.Purse = Money.Zero;
                c.Screen.Text(2, TextFrame.OnPicture);
                c.LeaveForTheMap();
                return;
            }
            menu[1] = OptionState.Shown;
            c.Screen.Text(13, TextFrame.OnPicture); // you can't afford it
            c.Next = 296;
        }

        /// <summary>Strains against the ropes, with the strongest party member's strength.</summary>
        /// <param name="c">The context of the run.</param>
        /// <param name="menu">The card's menu.</param>
        /// <param name="chance">The parsed chance percentage.</param>
        private static void BreakTheRopes(CardContext c, CardMenu menu, int chance) {
            if (c.Random(100) <= chance) {
                c.Screen.Text(3, TextFrame.OnPicture);
                c.LeaveForTheMap();
                return;
            }
            menu[2] = OptionState.Shown;
            c.Screen.Text(4, TextFrame.OnPicture);
            c.Next = 296;
        }

        /// <summary>
        /// Uses one of the card's potions, with the card's own branching
        /// outcomes rather than the generic giving.
        /// </summary>
        /// <param name="c">The context of the run.</param>
        /// <param name="chance">The parsed chance percentage.</param>
        private static void SlipLooseAPotion(CardContext c, int chance) {
            int thrower = c.MenuMember;
            c.Variables.Chosen[0] = thrower;
            if (c.Random(100) <= chance) {
                // Slots 0 and 1 share an outcome. Slot 2 also practises skill 9. A success with
                // any other slot shows nothing and leaves Next at this card.
                switch (c.MenuSlot) {
                    case 0:
                    case 1:
                        c.Screen.Text(5, TextFrame.OnPicture);
                        c.PracticeSkill(thrower, 14, 1, 10, 0);
                        c.LeaveForTheMap();
                        break;
                    case 2:
                        c.Screen.Text(7, TextFrame.OnPicture);
                        c.Screen.Text(8, TextFrame.OnPicture);
                        c.PracticeSkill(-2, 9, 7, 10, 0);
                        c.PracticeSkill(thrower, 14, 1, 10, 0);
                        c.LeaveForTheMap();
                        break;
                }
            } else {
                c.Screen.Text(6, TextFrame.OnPicture); // not strong enough
                c.Next = 296;
            }
        }

        /// <summary>
        /// Calls on a saint, naming him to the entry so the text can use it.
        /// </summary>
        /// <param name="c">The context of the run.</param>
        private static void CallOnASaint(CardContext c) {
            int saint = c.CardSaints[c.MenuEntrySlot];
            int thrower = c.MenuMember;
            c.Variables.Chosen[0] = thrower;
            // The saint is named into slot 1 before the invocation, so texts 9 and 10 can use the
            // name.
            c.NameToSlot(1, saint, 0);
            int result = c.InvokeSaint(c.MenuMember, saint);
            if (result == -1) {
                return;
            }
            // Either answer frees the leader. The result only picks text 10 over text 9.
            c.Screen.Text(result == 1 ? 10 : 9, TextFrame.OnPicture);
            c.Screen.Text(8, TextFrame.OnPicture);
            c.PracticeSkill(-2, 9, 7, 10, 0);
            c.LeaveForTheMap();
        }

    }
}
