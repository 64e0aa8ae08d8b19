/*
 * Runs the guardpost card, whose behaviour turns on whether KnownFact exists anywhere, as checked
 * by GuardsKnowUs. Run opens menu view 1 instead of 0 when the fact exists, and the three chance
 * formulas switch to their known branch. BecomeKnown records the fact after a blessed prayer, a
 * successful efficiency check or a successful trick, so later options in the same visit already
 * use the known formulas. Many outcomes leave through Leave, while throwing a potion starts battle
 * mode 3 against enemy 4 instead.
 */
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts
{
    // card 302, the road into the fortress.
    public sealed class FortressGuardpost : Card
    {
        public override int Number => 302;

        const int Picture = 168;
        const int GuardsPicture = 167;
        const int DeskPicture = 166;
        const int PotionPicture = 185;
        const int KnownFact = 20;
        const int UnusedLineCard = 98;

        public override int Run(CardContext c)
        {
            Show(c, Picture);
            c.Next = Number;
            var menu = Menu(c, GuardsKnowUs(c) ? 1 : 0, true);
            menu.Enable(0, 1, 2, 3);

            c.SetCardItems(96, 101, 104);
            c.SetCardSaints(2, 6, 18);
            // Option 3, throwing, follows item usability and option 2, praying, follows saint
            // usability, overriding the Enable call.
            menu[3] = c.ItemsUsable();
            menu[2] = c.SaintsUsable();

            var unknown = OptionHint.Saying("You can always encounter the unknown", -2);
            // Option 0 moves to view 6 with options 4 to 6 before drawing the guards, so the three
            // leader-skill attempts only open after it.
            return menu.Run(
                new MenuLine(_ => { menu.Offer(6, 4, 5, 6); ShowPicture(c, GuardsPicture); }, unknown),
                new MenuLine(_ => { c.CombatFlags |= 8; Leave(c, -3); }, unknown),
                new MenuLine(_ => Pray(c, menu), OptionHint.Saying("Select a person and a saint.", -2), c.SaintPopupChanceHint),
                new MenuLine(_ => ThrowPotion(c), OptionHint.Saying("Select a person and a potion.", -2), () => c.MemberPopupHint("You can always encounter the unknown")),
                new MenuLine(chance => CheckTheirEfficiency(c, chance), () => EfficiencyChance(c)),
                new MenuLine(chance => TrickThem(c, menu, chance), () => TrickChance(c)),
                new MenuLine(chance => RelieveThem(c, chance), () => RelieveChance(c)),
                new MenuLine(_ => RepeatOpening(c), unknown),
                new MenuLine(_ => RepeatOpening(c), unknown),
                new MenuLine(_ => RepeatOpening(c), unknown));
        }

        private static bool GuardsKnowUs(CardContext c) => c.Events.FactAnywhere(1, KnownFact);

        private static void BecomeKnown(CardContext c) =>
            c.Events.Create(-2, c.Here, 0, 28, KnownFact, 0, 0, 9999, 0, 1);

        private static void Leave(CardContext c, int next)
        {
            c.BattleMode = 1;
            c.Next = next;
        }

        private static void Pray(CardContext c, CardMenu menu)
        {
            int blessed = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
            if (blessed == -1) return;
            if (blessed != 0)                    // they know us now
            {
                ShowPicture(c, Picture);
                c.Screen.Text(4);
                BecomeKnown(c);
                ShowPicture(c, GuardsPicture);
                // A blessing leaves Next on this card, with Block set to 1, rather than exiting.
                menu.Block = 1;
            }
            else
            {
                ShowPicture(c, GuardsPicture);
                c.Screen.Text(5);
                // This is the same exit as option 1: combat flag 8 is ORed in, but Next becomes -4
                // rather than -3.
                c.CombatFlags |= 8;
                Leave(c, -4);
            }
        }

        private static void ThrowPotion(CardContext c)
        {
            // The chosen member gives up the potion at MenuSlot, and all three card potions lead
            // to the same battle.
            c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
            ShowPicture(c, PotionPicture);
            c.Screen.Text(3);
            c.BattleMode = 3;
            c.BattleEnemy = 4;
            c.Next = -2;
        }

        /// <summary>
        /// Both helpers read member -1, so unlike the dungeon card's party-wide best skill, these
        /// chances rest on one member's values.
        /// </summary>
        private static int LeaderSkill(CardContext c, Skill skill) => c.Skill(-1, (int)skill);
        private static int LeaderAttribute(CardContext c, Attribute attribute) => c.Attribute(-1, (int)attribute);

        /// <summary>
        /// Integer division applies. For example, with Stealth 30, Strength 30, Charisma 30,
        /// Perception 20 and Speak Common 25, the known chance is 30 + 20 + 25 = 75 and the unknown
        /// chance is 12 + 30 + 20 = 62.
        /// </summary>
        private static OptionHint EfficiencyChance(CardContext c) => OptionHint.ChanceOf(GuardsKnowUs(c)
            ? (LeaderSkill(c, Skill.Stealth) + LeaderAttribute(c, Attribute.Strength) + LeaderAttribute(c, Attribute.Charisma)) / 3 + LeaderAttribute(c, Attribute.Perception) + LeaderSkill(c, Skill.SpeakCommon)
            : LeaderSkill(c, Skill.SpeakCommon) / 2 + LeaderSkill(c, Skill.Stealth) + LeaderAttribute(c, Attribute.Perception), c.Leader);

        private static void CheckTheirEfficiency(CardContext c, int chance)
        {
            // Success and failure show the same picture and text 7, and the only difference is
            // that success records KnownFact; both end with Leave to -2.
            if (c.Random(100) <= chance)
            {
                ShowPicture(c, Picture);
                c.Screen.Text(7);
                BecomeKnown(c);
            }
            else
            {
                ShowPicture(c, Picture);
                c.Screen.Text(7);
            }
            Leave(c, -2);
        }

        /// <summary>
        /// Speak Common is multiplied before it is divided: 42 * 3 / 4 gives 31, where 42 / 4 * 3
        /// would give 30.
        /// </summary>
        private static OptionHint TrickChance(CardContext c) => OptionHint.ChanceOf(GuardsKnowUs(c)
            ? (LeaderSkill(c, Skill.Stealth) + LeaderAttribute(c, Attribute.Charisma)) / 3 + LeaderSkill(c, Skill.SpeakCommon) * 3 / 4 + LeaderAttribute(c, Attribute.Perception)
            : LeaderSkill(c, Skill.Stealth) / 2 + LeaderAttribute(c, Attribute.Perception) / 2 + LeaderSkill(c, Skill.SpeakCommon) / 2, c.Leader);

        /// <summary>
        /// Success records KnownFact and returns to view 1 with options 0 to 3, the view Run opens
        /// once the fact exists. Failure raises the guards with flag 8 and leaves to -2.
        /// </summary>
        private static void TrickThem(CardContext c, CardMenu menu, int chance)
        {
            // The chance comes from TrickChance: with Stealth 30, Charisma 30, Perception 40 and
            // Speak Common 20, it is 20 + 15 + 40 = 75 when known and 15 + 20 + 10 = 45 when not.
            if (c.Random(100) <= chance)
            {
                ShowPicture(c, Picture);
                c.Screen.Text(9);
                BecomeKnown(c);
                ShowPicture(c, GuardsPicture);
                menu.Offer(1, 0, 1, 2, 3);
            }
            else
            {
                ShowPicture(c, Picture);
                c.Screen.Text(7);
                c.CombatFlags |= 8;
                Leave(c, -2);
            }
        }

        /// <summary>
        /// With Stealth 30, Perception 40 and Speak Common 20, the known chance is 10 + 30 + 10 =
        /// 50 and the unknown chance is 7 + 10 + 5 = 22.
        /// </summary>
        private static OptionHint RelieveChance(CardContext c) => OptionHint.ChanceOf(GuardsKnowUs(c)
            ? LeaderSkill(c, Skill.Stealth) / 3 + LeaderAttribute(c, Attribute.Perception) * 3 / 4 + LeaderSkill(c, Skill.SpeakCommon) / 2
            : LeaderSkill(c, Skill.Stealth) / 4 + LeaderAttribute(c, Attribute.Perception) / 4 + LeaderSkill(c, Skill.SpeakCommon) / 4, c.Leader);

        private static void RelieveThem(CardContext c, int chance)
        {
            // Success shows two texts, 10 and then 11 over the desk picture, but changes no state;
            // either way the party leaves to -2.
            if (c.Random(100) <= chance)
            {
                ShowPicture(c, Picture);
                c.Screen.Text(10);
                ShowPicture(c, DeskPicture);
                c.Screen.Text(11);
            }
            else
            {
                ShowPicture(c, Picture);
                c.Screen.Text(7);
            }
            Leave(c, -2);
        }

        private static void RepeatOpening(CardContext c)
        {
            // Every option from 7 up ends here, with the opening text, PassHours(0) and Next set
            // to UnusedLineCard.
            c.Screen.Text(0);
            c.PassHours(0);
            c.Next = UnusedLineCard;
        }
    }
}
