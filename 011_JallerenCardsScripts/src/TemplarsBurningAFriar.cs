using System;
using System.Linq;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts {
    /// <summary>
    /// (ID 295) - The Templars Are Burning a Friar.
    /// The party may move closer, pray, throw a potion, fight the mob,
    /// or slip away, with skill and attribute consequences either way.
    /// </summary>
    public sealed class TemplarsBurningAFriar : Card {

        /// <summary>This card's number in the table.</summary>
        public override int Number => 295;

        /// <summary>Runs the lynch mob menu.</summary>
        /// <param name="c">The context to run in.</param>
        /// <returns>The next card number.</returns>
        public override int Run(CardContext c) {
            c.PlayMusic(42);
            Show(c, 0);
            c.Next = Number;
            CardMenu menu = Menu(c, 0, true);
            menu.Set(OptionState.Enabled, 0, 1, 2);

            c.PartyMaxSkill(8);
            c.Variables.Chosen[0] = c.BestMember;
            c.Variables.Location = c.NearestLocationOfType(
                c.State.MapPosition.X, c.State.MapPosition.Y, 36);
            c.Variables.Location2 = c.SabbatSite();

            // Item and saint order matters. CardItems and CardSaints are indexed by the menu entry
            // slot, so the potion hint's slot 0 to 3 switch follows 95, 96, 101, 102.
            c.SetCardItems(95, 96, 101, 102); // the card's potions and items
            c.SetCardSaints(37, 61, 67, 93);
            menu[4] = c.ItemsUsable();
            menu[1] = c.SaintsUsable();
            menu.Popup = () => c.SaintPopupChanceHint();

            // Menu lines are addressed by position in Set and Block calls, so reordering them
            // breaks MoveCloser and ThrowAPotion.
            return menu.Run(
                new MenuLine(_ => MoveCloser(c, menu), Unknown),
                new MenuLine(_ => PrayForGuidance(c),
                    () => OptionHint.Say("Select a person and a saint.")),
                new MenuLine(_ => c.LeaveForTheMap(),
                    () => OptionHint.Say("No risk.")),
                new MenuLine(_ => {
                    c.Screen.Text(4, TextFrame.OnPicture); // all attack together
                    FightTheTemplars(c);
                }, Unknown),
                new MenuLine(p => ThrowAPotion(c, menu, p),
                    () => OptionHint.Say("Select a person and a potion."),
                    () => PotionHint(c)),
                new MenuLine(_ => FightTheTemplars(c),
                    () => OptionHint.Say("Enter Combat")),
                new MenuLine(_ => LeaveTheFriar(c),
                    () => OptionHint.Say("No risk.")),
                new MenuLine(_ => {
                    c.Screen.Text(7, TextFrame.OnPicture);
                    // The slip-away chance is skill 18 plus twice the average agility, clamped to
                    // 1 to 99. For example, 40 and 25 give 90, and 40 and 35 give 110, shown as
                    // 99.
                    c.AddAttribute(-2, 6, -5);
                    c.PassHours(2);
                    c.LeaveForTheMap();
                }, () => OptionHint.ChanceOf(Math.Clamp(
                    c.PartyMaxSkill(18) + c.PartyAverageEffectiveAgility() * 2, 1, 99))),
                new MenuLine(_ => { }),
                new MenuLine(_ => { }));
        }

        /// <summary>
        /// The card's shared Unknown popup.
        /// </summary>
        /// <returns>The popup hint for that option.</returns>
        private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown");

        /// <summary>
        /// The hint shown on a throw-a-potion option.
        /// </summary>
        /// <param name="c">The context of the run.</param>
        /// <returns>The option hint for that option.</returns>
        private static OptionHint PotionHint(CardContext c) {
            int member = c.MenuMember;
            c.Variables.Chosen[0] = member;
            int quality = c.ItemQuality(member, c.CardItems[c.MenuEntrySlot]);
            // The slot picks the potion's modifier. A quality of 40 gives 42, 37, 52 and 80 for
            // slots 0 to 3.
            int chance = c.MenuSlot switch {
                0 => quality + 2,
                1 => quality - 3,
                2 => quality + 12,
                _ => quality * 2,
            };
            return OptionHint.ChanceOf(chance, member);
        }

        /// <summary>Moves the party closer to the mob.</summary>
        /// <param name="c">The context of the run.</param>
        /// <param name="menu">The card's menu.</param>
        private static void MoveCloser(CardContext c, CardMenu menu) {
            menu.Set(OptionState.Hidden, 0, 1, 2, 7, 8, 9);
            menu.Set(OptionState.Enabled, 3, 4, 5, 6);
            menu.Block = 1;
            c.Next = 295;
        }

        /// <summary>Calls on a saint for the burning person.</summary>
        /// <param name="c">The context of the run.</param>
        private static void PrayForGuidance(CardContext c) {
            c.Variables.Chosen[0] = c.MenuMember;
            int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
            // On -1 no text is shown and Next is not touched.
            if (result == -1) {
                return;
            }
            c.Screen.Text(result == 1 ? 2 : 3, TextFrame.OnPicture);
            c.Next = 295;
        }

        /// <summary>Throws a potion from the menu's entry.</summary>
        /// <param name="c">The context of the run.</param>
        /// <param name="menu">The card's menu.</param>
        /// <param name="chance">The parsed chance percentage.</param>
        private static void ThrowAPotion(CardContext c, CardMenu menu, int chance) {
            // A roll at or below the shown chance succeeds, practises skill 9 for the thrower and
            // ends the card.
            if (c.Random(100) <= chance) {
                c.Screen.Text(10, TextFrame.OnPicture);
                c.PracticeSkill(c.MenuMember, 9, 1, 10, 0);
                c.LeaveForTheMap();
                return;
            }

            menu.Set(OptionState.Enabled, 5, 7);
            menu.Set(OptionState.Hidden, 0, 1, 2, 3, 4, 6, 8, 9);
            menu.Block = 5;
            c.Next = 295;
        }

        /// <summary>
        /// Leaves the friar to his fate, at a cost to the party's skill and mind.
        /// </summary>
        /// <param name="c">The context of the run.</param>
        private static void LeaveTheFriar(CardContext c) {
            c.Screen.Text(9, TextFrame.OnPicture);
            // Leaving the friar costs the current value of attribute 6 and also lowers its
            // maximum. Victory raises both.
            c.AddSkill(-2, 9, -1);
            c.AddAttribute(-2, 6, -20);
            c.AddAttributeMaximum(-2, 6, -2); // mind
            c.LeaveForTheMap();
        }

        /// <summary>Fights the mob and grades the outcome.</summary>
        /// <param name="c">The context of the run.</param>
        private static void FightTheTemplars(CardContext c) {
            int ally = c.Random(3) + 1;
            int townsfolk = c.Random(5) + 3;
            // Results 0 to 4 are handled. Any other result matches no case and leaves Next
            // unchanged.
            switch (c.RunBattle(48, -2, 40, 2, townsfolk, 0, 3, ally, -1, 0, 0)) {
                case 0: // victory
                    c.Screen.Text(6, TextFrame.OnPicture);
                    c.PracticeSkill(-2, 9, 1, 15, 0);
                    c.AddAttribute(-2, 6, 10); // mind
                    c.AddAttributeMaximum(-2, 6, 1);
                    c.PassHours(1);
                    c.LeaveForTheMap();
                    break;
                case 1:
                case 2: // retreat or rout
                    c.Screen.Text(c.DropAway() != 0 ? 11 : 7, TextFrame.OnPicture);
                    c.AddAttribute(-2, 6, -2); // mind
                    c.PassHours(1);
                    c.LeaveForTheMap();
                    break;
                case 3:
                case 4: // defeat or death
                    c.PassHours(1);
                    c.Screen.Text(8, TextFrame.OnPicture);
                    // Defeat or death does not go to the map. It leads on to card 296, where the
                    // leader is bound at the stake.
                    c.Next = 296;
                    break;
            }
        }

    }
}
