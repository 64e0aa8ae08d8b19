/*
 * Runs the fountain card, where each present party slot can drink and anyone can pray. A blessed
 * prayer records DrainedFact through Events.Create, and Drink checks that fact, so the strength
 * and endurance gift lasts only until some prayer succeeds. Drink writes the drinker into
 * Variables.Chosen[0] while it works and then puts it back to 0, the value Run sets there.
 */
using System;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts
{
    // card 301, an eerie fountain.
    public sealed class EerieFountain : Card
    {
        public override int Number => 301;

        const int Picture = 173;
        const int DrainedFact = 19;
        const int UnusedLineCard = 98;

        public override int Run(CardContext c)
        {
            Show(c, Picture);
            c.Next = Number;
            var m = Menu(c, 0, true);
            m.Enable(0, 1);

            // Options 2 to 5 map to slots 0 to 3, and a slot whose status equals the default value
            // has its drink option hidden.
            for (int i = 0; i < 4; i++)
                m[2 + i] = c.Status(i) != default(Core.Characters.CharacterStatus) ? OptionState.Enabled : OptionState.Hidden;

            c.SetCardItems();
            c.SetCardSaints(15, 111, 53, 57);
            // This overrides the Enable call above, so praying depends on whether any listed saint
            // can be used.
            m[0] = c.SaintsUsable();

            for (int i = 0; i < 4; i++) c.Variables.Chosen[i] = i;

            var unknown = OptionHint.Saying("You can always encounter the unknown", -2);
            return m.Run(
                new MenuLine(_ => PrayOverTheFountain(c), OptionHint.Saying("Select a person and a saint.", -2), c.SaintPopupChanceHint),
                new MenuLine(_ => { c.BattleMode = 1; c.Next = -2; }, unknown),
                new MenuLine(_ => Drink(c, 0), unknown),
                new MenuLine(_ => Drink(c, 1), unknown),
                new MenuLine(_ => Drink(c, 2), unknown),
                new MenuLine(_ => Drink(c, 3), unknown),
                new MenuLine(_ => RepeatOpening(c), unknown),
                new MenuLine(_ => RepeatOpening(c), unknown),
                new MenuLine(_ => RepeatOpening(c), unknown),
                new MenuLine(_ => RepeatOpening(c), unknown));
        }

        private static void PrayOverTheFountain(CardContext c)
        {
            int blessed = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
            if (blessed == -1) return;
            // A result of -1 ends with no text or effect, and 0 is an unanswered prayer that shows
            // text 3 and leaves the fountain undrained.
            if (blessed == 0)
            {
                c.Screen.Text(3);
                return;
            }
            // Any other slot value gets no text but still drains the fountain and trains Virtue.
            if (c.MenuSlot is 0 or 1)
                c.Screen.Text(1);
            else if (c.MenuSlot is 2 or 3)
                c.Screen.Text(2);
            c.Events.Create(-2, c.Here, 0, 28, DrainedFact, 0, 0, 9999, 0, 1);
            c.PracticeSkill(-2, (int)Core.Characters.Skill.Virtue, 1, 10);
        }

        private static void Drink(CardContext c, int who)
        {
            c.Variables.Chosen[0] = who;             // the drinker's slot
            if (!c.Events.FactAnywhere(1, DrainedFact))
            {
                // Until DrainedFact exists anywhere, a drinker gets +50 Strength and +50 Endurance
                // and loses c.Random(4) + 1 Virtue; after that, only text 5 appears.
                c.AddAttribute(who, (int)Core.Characters.Attribute.Strength, 50);
                c.AddAttribute(who, (int)Core.Characters.Attribute.Endurance, 50);
                c.AddSkill(who, (int)Core.Characters.Skill.Virtue, -(c.Random(4) + 1));
                c.Screen.Text(4);
            }
            else
            {
                c.Screen.Text(5);
            }
            c.Variables.Chosen[0] = 0;
        }

        private static void RepeatOpening(CardContext c)
        {
            c.Screen.Text(0);
            c.PassHours(0);
            c.Next = UnusedLineCard;
        }
    }
}
