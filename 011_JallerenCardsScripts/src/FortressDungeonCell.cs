/*
 * Runs the dungeon cell card, where the party must get out. It removes items by two flag masks and
 * passes two hours on every run before it builds the menu. Every way out except praying to the
 * saint in slot 1 goes through Escape, which starts battle mode 3 against enemy 8; that prayer
 * sends the party to the countryside card instead. The menu switches between view 0, which holds
 * the five starting options, and view 1, which offers options 5 to 7, through Offer calls in the
 * menu lines and BackToTheCell.
 */
namespace Jalleren.Cards.Scripts
{
    // card 305, the cell under the fortress.
    public sealed class FortressDungeonCell : Card
    {
        public override int Number => 305;

        const int Picture = 164;
        const int CountrysidePicture = 88;
        const int SecretCatchPicture = 186;
        const int BurstDoorPicture = 187;
        const int Jailers = 306;
        const int Countryside = 12;
        const int Lockpicks = 64;
        const int UnusedLineCard = 98;

        public override int Run(CardContext c)
        {
            // Both removals run on every call of Run, before any option is chosen or any usability
            // check below is made.
            c.RemoveItemsWithFlags(-2, 0x04000040u);
            c.RemoveItemsWithFlags(-2, 63u);
            Show(c, Picture);
            c.Next = Number;
            var m = Menu(c, 0, true);
            m.Enable(0, 1, 2, 3, 4);
            c.PassHours(2);

            c.SetCardItems(102, 99);
            c.SetCardSaints(35, 48, 63, 114);
            // These overwrite the enabled state set above: option 4 needs a usable potion and
            // option 3 a usable saint.
            m[4] = c.ItemsUsable();
            m[3] = c.SaintsUsable();

            var unknown = OptionHint.Saying("You can always encounter the unknown", -2);
            return m.Run(
                new MenuLine(_ => m.Offer(1, 5, 6, 7), unknown),
                new MenuLine(_ => c.Next = Jailers, unknown),
                new MenuLine(chance => PickTheLock(c, chance), () => LockChance(c)),
                new MenuLine(_ => Pray(c), OptionHint.Saying("Select a person and a saint.", -2), c.SaintPopupChanceHint),
                new MenuLine(_ => UsePotion(c), OptionHint.Saying("Select a person and a potion.", -2), () => c.MemberPopupHint("You can always encounter the unknown")),
                new MenuLine(chance => ReadThePlaque(c, m, chance), () => PlaqueChance(c)),
                new MenuLine(_ => BackToTheCell(m), unknown),
                new MenuLine(_ => c.Next = Jailers, unknown),
                new MenuLine(_ => RepeatOpening(c), unknown),
                new MenuLine(_ => RepeatOpening(c), unknown));
        }

        private static void Escape(CardContext c)
        {
            c.BattleMode = 3;
            c.BattleEnemy = 8;
            c.Next = -2;
        }

        private static void BackToTheCell(CardMenu m) =>
            m.Offer(0, 0, 1, 2, 3, 4);

        /// <summary>
        /// Uses the party's best Artifice, doubled when holder -2 carries lockpicks: with Artifice
        /// 35 the chance is 35 without picks and 70 with them.
        /// </summary>
        private static OptionHint LockChance(CardContext c) =>
            OptionHint.ChanceOf(c.CountItems(-2, Lockpicks) == 0 ? c.PartyMaxSkill((int)Jalleren.Core.Characters.Skill.Artifice) : c.PartyMaxSkill((int)Jalleren.Core.Characters.Skill.Artifice) * 2, c.BestMember);

        private static void PickTheLock(CardContext c, int chance)
        {
            // A roll equal to the chance still succeeds here, unlike ReadThePlaque, which needs
            // the roll to be below it.
            if (c.Random(100) <= chance)
            {
                c.Screen.Text(4);
                Escape(c);
            }
            else c.Screen.Text(5);
        }

        private static void Pray(CardContext c)
        {
            int blessed = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
            if (blessed == -1) return;
            if (blessed == 0)
            {
                c.Screen.Text(10);
                return;
            }
            // Each saint slot has its own way out; slot 1 sets Next to the countryside card
            // without setting a battle mode, and slot 2 costs holder -2 two Endurance.
            switch (c.MenuSlot)
            {
                case 0:
                    c.Screen.Text(6);
                    Escape(c);
                    break;
                case 1:                              // the countryside card
                    ShowPicture(c, CountrysidePicture);
                    c.Screen.Text(7);
                    c.Next = Countryside;
                    break;
                case 2:
                    c.AddAttribute(-2, (int)Jalleren.Core.Characters.Attribute.Endurance, -2);
                    ShowPicture(c, BurstDoorPicture);
                    c.Screen.Text(8);
                    Escape(c);
                    break;
                case 3:
                    ShowPicture(c, SecretCatchPicture);
                    c.Screen.Text(9);
                    Escape(c);
                    break;
            }
        }

        private static void UsePotion(CardContext c)
        {
            // The chosen member gives up the potion at MenuSlot. Slot 0 bursts the door at the
            // same Endurance cost as saint slot 2, any other slot opens the secret catch, and both
            // end in Escape.
            c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
            if (c.MenuSlot == 0)
            {
                c.AddAttribute(-2, (int)Jalleren.Core.Characters.Attribute.Endurance, -2);
                ShowPicture(c, BurstDoorPicture);
                c.Screen.Text(11);
            }
            else
            {
                ShowPicture(c, SecretCatchPicture);
                c.Screen.Text(12);
            }
            Escape(c);
        }

        private static OptionHint PlaqueChance(CardContext c) =>
            OptionHint.ChanceOf(c.PartyMaxSkill((int)Jalleren.Core.Characters.Skill.ReadWrite), c.BestMember);

        private static void ReadThePlaque(CardContext c, CardMenu m, int chance)
        {
            // A failed reading only shows text 3 and restores view 0, so the party can try the
            // other options.
            if (c.Random(100) < chance)
            {
                c.Screen.Text(2);
                Escape(c);
            }
            else
            {
                c.Screen.Text(3);
                BackToTheCell(m);
            }
        }

        private static void RepeatOpening(CardContext c)
        {
            c.Screen.Text(0);
            c.PassHours(0);
            c.Next = UnusedLineCard;
        }
    }
}
