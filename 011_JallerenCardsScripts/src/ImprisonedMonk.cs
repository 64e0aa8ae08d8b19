/*
 * Runs the monk card as a small menu tree: view 0 with options 0 to 4, view 1 with options 5 to 7,
 * and view 7 with options 8 and 9, each reached through Offer. Several answers show a text and
 * leave to -3, while praying only shows text and keeps the party here. Option 4 shows text 5 and
 * sets itself to Shown.
 */
namespace Jalleren.Cards.Scripts
{
    // card 300, a silent monk.
    public sealed class ImprisonedMonk : Card
    {
        public override int Number => 300;

        const int Picture = 172;

        public override int Run(CardContext c)
        {
            Show(c, Picture);
            c.Next = Number;
            var m = Menu(c, 0, true);
            m.Enable(0, 1, 2, 3, 4);

            c.SetCardItems();
            c.SetCardSaints(93, 61, 106, 67);
            // Option 2, praying, follows saint usability rather than the Enable call.
            m[2] = c.SaintsUsable();

            var unknown = OptionHint.Saying("You can always encounter the unknown", -2);
            return m.Run(
                new MenuLine(_ => Leave(c, -2), unknown),
                new MenuLine(_ => m.Offer(1, 5, 6, 7), unknown),
                new MenuLine(_ => PrayOverHim(c), OptionHint.Saying("Select a person and a saint.", -2), c.SaintPopupChanceHint),
                new MenuLine(_ => { c.Screen.Text(4); Leave(c, -3); }, unknown),
                new MenuLine(_ => { m[4] = OptionState.Shown; c.Screen.Text(5); }, unknown),
                new MenuLine(_ => { c.Screen.Text(6); Leave(c, -3); }, unknown),
                new MenuLine(_ => { c.Screen.Text(6); Leave(c, -3); }, unknown),
                new MenuLine(_ => m.Offer(7, 8, 9), unknown),
                new MenuLine(chance => Confess(c, chance), () => ConfessionChance(c)),
                new MenuLine(_ => { c.Screen.Text(6); Leave(c, -3); }, unknown));
        }

        private static System.Func<OptionHint> ItemPopup(CardContext c) => () => c.MemberPopupHint("You can always encounter the unknown");

        private static void Leave(CardContext c, int next)
        {
            c.BattleMode = 1;
            c.Next = next;
        }

        private static void PrayOverHim(CardContext c)
        {
            int blessed = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
            if (blessed == -1) return;
            // Neither result leaves the card; the saint's answer only picks text 2 or 3.
            c.Screen.Text(blessed != 0 ? 2 : 3);
        }

        /// <summary>
        /// The chance is the party's best Religion, credited to c.BestMember.
        /// </summary>
        private static OptionHint ConfessionChance(CardContext c) => OptionHint.ChanceOf(c.PartyMaxSkill((int)Jalleren.Core.Characters.Skill.Religion), c.BestMember);

        private static void Confess(CardContext c, int chance)
        {
            // The roll only picks text 8 or 9; both paths leave to -3, so confession changes
            // nothing beyond the text shown.
            c.Screen.Text(c.Random(100) <= chance ? 8 : 9);
            Leave(c, -3);
        }
    }
}
