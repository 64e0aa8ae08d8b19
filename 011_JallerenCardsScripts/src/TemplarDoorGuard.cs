/*
 * Runs the door guard card: option 0 moves to the password card 308, option 2 opens view 2 with
 * options 4 to 6, and options 1, 4, 5 and 6 leave through Leave. A failed prayer raises the alarm,
 * setting combat flag 8 and leaving to -4, while a blessed prayer shows text 4 and keeps Next on
 * this card.
 */
namespace Jalleren.Cards.Scripts
{
    // card 307, guarding the Knight Templar's rooms.
    public sealed class TemplarDoorGuard : Card
    {
        public override int Number => 307;

        const int Picture = 168;
        const int AlarmPicture = 167;
        const int Password = 308;
        const int UnusedLineCard = 98;

        public override int Run(CardContext c)
        {
            Show(c, Picture);
            c.Next = Number;
            var m = Menu(c, 0, true);
            m.Enable(0, 1, 2, 3);
            c.SetCardItems();
            c.SetCardSaints(106, 46, 53, 78);
            // Saint usability overrides the Enable call for option 3, the prayer.
            m[3] = c.SaintsUsable();

            var unknown = OptionHint.Saying("You can always encounter the unknown", -2);
            return m.Run(
                new MenuLine(_ => c.Next = Password, unknown),
                new MenuLine(_ => { c.CombatFlags |= 8; Leave(c, -3); }, unknown),
                new MenuLine(_ => m.Offer(2, 4, 5, 6), unknown),
                new MenuLine(_ => Pray(c), OptionHint.Saying("Select a person and a saint.", -2), c.SaintPopupChanceHint),
                new MenuLine(_ => Leave(c, -2), unknown),
                new MenuLine(_ => { c.Screen.Text(3); Leave(c, -2); }, unknown),
                new MenuLine(_ => { c.Screen.Text(3); Leave(c, -2); }, unknown),
                new MenuLine(_ => RepeatOpening(c), unknown),
                new MenuLine(_ => RepeatOpening(c), unknown),
                new MenuLine(_ => RepeatOpening(c), unknown));
        }

        private static void Leave(CardContext c, int next)
        {
            // Every exit here sets battle mode 1 with its Next target; only option 1 and the
            // failed prayer also add flag 8.
            c.BattleMode = 1;
            c.Next = next;
        }

        private static void Pray(CardContext c)
        {
            int blessed = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
            if (blessed == -1) return;
            if (blessed != 0) c.Screen.Text(4);
            else
            {
                ShowPicture(c, AlarmPicture);
                c.Screen.Text(5);                  // he raises the alarm
                c.CombatFlags |= 8;
                Leave(c, -4);
            }
        }

        private static void RepeatOpening(CardContext c)
        {
            // Options 7 to 9 land here and set Next to UnusedLineCard after the opening text and
            // PassHours(0).
            c.Screen.Text(0);
            c.PassHours(0);
            c.Next = UnusedLineCard;
        }
    }
}
