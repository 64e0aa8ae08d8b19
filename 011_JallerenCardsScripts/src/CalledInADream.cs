using System.Collections.Generic;

namespace Jalleren.Cards.Scripts {
    /// <summary>
    /// (ID 294) - Called in a Dream.
    /// Unless quest 1 fact 1 is already known, the party dreams a sequence of
    /// pictures and texts and then rests until the fifth hour.
    /// </summary>
    public sealed class CalledInADream : Card {

        /// <summary>This card's number in the table.</summary>
        public override int Number => 294;

        /// <summary>Runs the dream.</summary>
        /// <param name="c">The context to run in.</param>
        /// <returns>The next card number.</returns>
        public override int Run(CardContext c) {
            // Once quest 1 fact 1 is known, the card returns 12 at once. No music, hours, map exit
            // or event removal happen.
            if (c.Events.FactAnywhere(1, 1)) {
                return 12; // the dream is only revealed once
            }

            c.PlayMusic(38); // dreaming
            Show(c, 0);
            c.Next = Number;
            if (!c.Events.FactAnywhere(1, 1)) {
                Show(c, 289);
                c.Screen.Text(0, TextFrame.OnPicture);
                c.Screen.Text(1, TextFrame.OnPicture);
                c.PlayMusic(39);
                Show(c, 90);
                c.Screen.Text(2, TextFrame.OnPicture);
                Show(c, 88);
                c.Screen.Text(3, TextFrame.OnPicture);
                // HoursUntil gives the count, so the rest always ends on the fifth hour, whatever
                // hour the dream started.
                c.PassHours(c.HoursUntil(5));
            }

            c.LeaveForTheMap();
            // This is reached only on the dream path, because the known-fact case has already
            // returned.
            c.Events.Remove(28, 2, -1, -1, 1);
            return c.Next;
        }

    }
}
