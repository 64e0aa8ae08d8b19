/*
 * Runs the skeleton card: it shows the picture, keeps Next on this card by default, and builds a
 * menu whose ten lines follow the option numbers. Options 0 and 2 leave through Leave, option 1
 * only shows text, option 3 hands over the bone, and every higher option falls to RepeatOpening.
 */
namespace Jalleren.Cards.Scripts
{
    // card 304, the boneless skeleton.
    public sealed class BonelessSkeleton : Card
    {
        public override int Number => 304;

        const int Picture = 174;
        const int Bone = 148;
        const int UnusedLineCard = 98;

        public override int Run(CardContext c)
        {
            Show(c, Picture);
            // Setting Next to the card's own number first means an option that changes nothing
            // else, such as option 1, leaves the party on this card.
            c.Next = Number;
            var m = Menu(c, 0, true);
            m.Enable(0, 1, 2);
            // giving needs the bone
            m[3] = c.CountItems(-2, Bone) != 0 ? OptionState.Enabled : OptionState.Shown;
            c.SetCardItems();
            c.SetCardSaints();

            var unknown = OptionHint.Saying("You can always encounter the unknown", -2);
            return m.Run(
                new MenuLine(_ => { c.Screen.Text(2); Leave(c, -3); }, unknown),
                new MenuLine(_ => c.Screen.Text(3), unknown),
                new MenuLine(_ => Leave(c, -2), unknown),
                new MenuLine(_ => GiveItsBone(c), unknown),
                new MenuLine(_ => RepeatOpening(c), unknown),
                new MenuLine(_ => RepeatOpening(c), unknown),
                new MenuLine(_ => RepeatOpening(c), unknown),
                new MenuLine(_ => RepeatOpening(c), unknown),
                new MenuLine(_ => RepeatOpening(c), unknown),
                new MenuLine(_ => RepeatOpening(c), unknown));
        }

        private static void Leave(CardContext c, int next)
        {
            c.BattleMode = 1;
            c.Next = next;
        }

        private static void GiveItsBone(CardContext c)
        {
            // Takes the bone from the same holder -2 that Run counted before enabling this option,
            // then leaves the same way option 2 does.
            c.TakeItem(-2, Bone);
            c.Screen.Text(1);
            Leave(c, -2);
        }

        private static void RepeatOpening(CardContext c)
        {
            c.Screen.Text(0);
            c.PassHours(0);
            c.Next = UnusedLineCard;
        }
    }
}
