/*
 * Holds the scripts for a run of numbered cards; each one overrides Number and Run, takes a
 * CardContext, shows a picture and reports the next card through c.Next or its return value. Most
 * Run methods set c.Next to the card's own number first. They then build a menu whose lines are
 * lambdas that change the context: Next, battle fields, events, attributes and items.
 * DwarfMineRiddleDoor holds the riddle-door logic once, and four sealed subclasses only supply
 * data. The last-castle cards share LastCastle's helpers and the LastCastleFlags bitmask. Cards
 * 344, 346 and 365 write that bitmask, and card 344 clears its low byte on each entry.
 */
using System.Linq;
using Jalleren.Core;
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;
using Jalleren.Core.Events;
using Jalleren.Core.Time;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts
{
    /// <summary>Card 335: a suspicious stranger.</summary>
    public sealed class SuspiciousStranger : Card
    {
        /// <summary>
        /// The same picture number is used by StrangerBringsAMob.
        /// </summary>
        private const int Picture = 156;

        public override int Number => 335;

        public override int Run(CardContext c)
        {
            Show(c, Picture);
            c.Next = Number;

            var menu = Menu(c, 0, true);
            menu.Enable(0, 1, 2);

            // The event is created before the menu runs, so it exists whichever line is chosen.
            c.Events.Create(-2, c.Here, 0, 28, 17, 0, 0, 72, 0, 1);
            c.SetCardItems();
            c.SetCardSaints();

            // A single hint instance is shared by all ten lines.
            var hint = OptionHint.Saying("Success is assured.");
            // Shows block 0, calls PassHours(0) and sets Next to 98, overriding the default of
            // this card's own number.
            System.Action<int> leave = _ =>
            {
                c.Screen.Text(0, TextFrame.OnPicture);
                c.PassHours(0);
                c.Next = 98;
            };

            return menu.Run(
                new MenuLine(_ => GoOn(c, 1, 0), hint, null),
                new MenuLine(_ => GoOn(c, 2, 1), hint, null),
                new MenuLine(_ => GoOn(c, 3, -1), hint, null),
                new MenuLine(leave, hint, null), new MenuLine(leave, hint, null),
                new MenuLine(leave, hint, null), new MenuLine(leave, hint, null),
                new MenuLine(leave, hint, null), new MenuLine(leave, hint, null),
                new MenuLine(leave, hint, null));
        }

        /// <summary>
        /// Shows the given text block and, for a nonzero delta, adds it to the event through
        /// EventUpdate.Add. It then sends play back to the card saved in state.
        /// </summary>
        private static void GoOn(CardContext c, int block, int suspicion)
        {
            c.Screen.Text(block, TextFrame.OnPicture);
            // A zero delta skips the Update call entirely instead of adding 0.
            if (suspicion != 0)
                c.Events.Update(
                    -1, -1, 28, 7, suspicion,
                    1, EventUpdate.Add);
            c.Next = c.State.SavedCard;
        }
    }

    /// <summary>Card 334: waking days after the sabbat, stripped of belongings.</summary>
    public sealed class WokenAfterTheSabbat : Card
    {
        private const int Picture = 143;

        public override int Number => 334;

        public override int Run(CardContext c)
        {
            Show(c, Picture);
            c.Screen.Text(0, TextFrame.OnPicture);
            // The with-expression copies Date and changes only Day. For example, Day 12 becomes
            // 16. The short cast is needed because the sum is an int.
            c.State.Date = c.State.Date with
            {
                Day = (short)(c.State.Date.Day + 4)
            };
            c.PassHours(1);
            c.LoseItems(-2);
            // The skill and attribute penalties apply only when fact (1, 9) is absent anywhere.
            // CleanseTheArea tests the same fact but rewards when it is present.
            if (!c.Events.FactAnywhere(1, 9))
            {
                c.AddSkill(-2, 9, -2);
                c.AddAttribute(-2, 6, -20);
            }

            SabbatAftermath.MarkTheSiteAbandoned(c);
            // Returns 12 directly without running a menu; other cards in this file also use 12 as
            // their way out.
            return 12;
        }

        /// <summary>
        /// Delegates to CardMenu with the extra true argument; CollectorReceivesTheItem's version
        /// omits it.
        /// </summary>
        internal static MenuLine[] DormantOptions(CardContext c)
            => CardMenu.FirstTextAndEndTable(c, "Success is assured.", true);
    }

    /// <summary>Card 338: hand the collector the object.</summary>
    public sealed class CollectorReceivesTheItem : Card
    {
        private const int Picture = 356;

        public override int Number => 338;

        public override int Run(CardContext c)
        {
            Show(c, Picture);
            c.Next = Number;
            c.SetCardItems();
            c.SetCardSaints();

            // On this path SavedCard is used as an event index: it feeds EventDetail, EventValue
            // and Events.Free.
            int ev = c.State.SavedCard;
            c.Variables.Item = c.EventDetail(ev);
            c.TakeItem(-2, c.Variables.Item);

            // Maps the event value to a text block. Values 2 to 5 give blocks 1 to 4, and 6, 9, 10
            // and 11 share block 5. Value 7 gives block 6 and 8 gives block 7. Any other value,
            // for example 1, gives block 0.
            c.Screen.Text(c.EventValue(ev) switch
            {
                2 => 1,
                3 => 2,
                4 => 3,
                5 => 4,
                6 or 9 or 10 or 11 => 5,
                7 => 6,
                8 => 7,
                _ => 0
            }, TextFrame.OnPicture);
            // The event is freed only after its detail and value have both been read.
            c.Events.Free(ev);

            // Returns SavedCard2, so the earlier Next = Number is not the result of this card.
            return c.State.SavedCard2;
        }

        internal static MenuLine[] DormantOptions(CardContext c)
            => CardMenu.FirstTextAndEndTable(c, "Success is assured.");
    }

    /// <summary>Card 337: the strange collector announces the trade.</summary>
    public sealed class CollectorsCommission : Card
    {
        private const int Picture = 356;
        /// <summary>
        /// Indexed by owner % 4 in NameTheOwner: kind 0 passes 0, 1 passes 6, 2 passes 8 and 3
        /// passes 7 to NameToSlot.
        /// </summary>
        private static readonly int[] OwnerNames = [0, 6, 8, 7];

        public override int Number => 337;

        public override int Run(CardContext c)
        {
            Show(c, Picture);
            c.Next = Number;
            c.SetCardItems();
            c.SetCardSaints();

            int ev = c.State.SavedCard;
            c.Variables.Item = c.EventDetail(ev);
            c.Variables.Location = c.EventLocation(ev);
            // PlaceAt returns null for an index outside the list. In that case the nearest city is
            // looked up for (0, 0), and icon becomes -1, which matches no icon case below.
            var location = PlaceAt(c, c.Variables.Location);
            c.Variables.Location2 = c.NearestCity(location?.X ?? 0, location?.Y ?? 0);
            int icon = location?.Icon ?? -1;
            // A missing event entry gives owner 0.
            int owner = c.Events[ev]?.Data1 ?? 0;
            // Cases 0, 1 and 3 add different offsets (4545, 4546, 4547) to this base, so each case
            // draws its random name from a different seed.
            int seed = c.State.Party.Seed + c.Here;

            // Any event type outside 0 to 11 falls to default and shows block 0.
            switch (c.EventType(ev))
            {
                case 0:
                    c.RandomName(seed + 4545, 4, 0);
                    c.Screen.Text(1, TextFrame.OnPicture);
                    break;
                case 1:
                    c.RandomName(seed + 4546, 4, 0);
                    c.Screen.Text(2, TextFrame.OnPicture);
                    break;
                case 2:
                    c.Screen.Text(3, TextFrame.OnPicture);
                    break;
                case 3:
                    c.RandomName(seed + 4547, 4, 0);
                    // Only icons 0, 13, 18 and 19 show text. Any other icon leaves type 3 with a
                    // random name drawn but no block shown.
                    switch (icon)
                    {
                        case 0:
                            // With a negative owner, C# % gives a negative result. For example, -5
                            // % 4 is -1, which NameTheOwner's range check rejects, so no name is
                            // set.
                            NameTheOwner(c, owner % 4, 1);
                            c.Screen.Text(5, TextFrame.OnPicture);
                            break;
                        case 13:
                            c.Screen.Text(4, TextFrame.OnPicture);
                            break;
                        case 18:
                            c.Screen.Text(6, TextFrame.OnPicture);
                            break;
                        case 19:
                            c.Screen.Text(7, TextFrame.OnPicture);
                            break;
                    }
                    break;
                case 4:
                    c.Screen.Text(8, TextFrame.OnPicture);
                    break;
                case 5:
                    c.Screen.Text(9, TextFrame.OnPicture);
                    break;
                case 6:
                    NameTheOwner(c, owner % 4, 0);
                    c.Screen.Text(10, TextFrame.OnPicture);
                    break;
                case 7:
                    NameTheSite(c, icon);
                    // Shows block 11 when Random(2) returns nonzero, otherwise block 12.
                    c.Screen.Text(c.Random(2) != 0 ? 11 : 12, TextFrame.OnPicture);
                    break;
                case 8:
                    NameTheSite(c, icon);
                    c.Screen.Text(13, TextFrame.OnPicture);
                    break;
                case 9:
                    NameTheOwner(c, owner % 4, 0);
                    c.Screen.Text(14, TextFrame.OnPicture);
                    break;
                case 10:
                    // A negative owner gives -1 here and matches neither case, so no name is
                    // written before block 15.
                    switch (owner % 2)
                    {
                        case 0: c.NameToSlot(8, 6, 0); break;
                        case 1: c.NameToSlot(8, 8, 0); break;
                    }
                    c.Screen.Text(15, TextFrame.OnPicture);
                    break;
                case 11:
                    NameTheOwner(c, owner % 4, 0);
                    c.Screen.Text(16, TextFrame.OnPicture);
                    break;
                default:
                    c.Screen.Text(0, TextFrame.OnPicture);
                    break;
            }

            return c.State.SavedCard2;
        }

        /// <summary>
        /// Guards both bounds. For example, with 5 locations, index 5 or -1 yields null.
        /// </summary>
        private static Location? PlaceAt(CardContext c, int loc)
            => loc is >= 0 && loc < c.State.Locations.Count ? c.State.Locations[loc] : null;

        private static void NameTheOwner(CardContext c, int kind, int slot)
        {
            if (kind is >= 0 and < 4)
                c.NameToSlot(8, OwnerNames[kind], slot);
        }

        /// <summary>
        /// Maps a site icon to a word in Named[0]. Icons 5 and 19 both give "cave". An unmapped
        /// icon leaves Named[0] as it was.
        /// </summary>
        private static void NameTheSite(CardContext c, int kind)
        {
            if (kind switch
            {
                16 => "spring", 17 => "lake", 5 or 19 => "cave", 18 => "shrine",
                13 => "mound", 20 => "pagan altar", _ => null
            } is { } place)
                c.Variables.Named[0] = place;
        }

        internal static MenuLine[] DormantOptions(CardContext c)
        {
            MenuLine[] lines = CardMenu.FirstTextAndEndTable(c, "Success is assured.");
            lines[0] = new MenuLine(_ => c.PassHours(0), OptionHint.Saying("Success is assured."), null);
            return lines;
        }
    }

    /// <summary>Cards 339/340/341/342: the same dwarf-mine riddle door, varying only in data.</summary>
    public abstract class DwarfMineRiddleDoor : Card
    {
        private const int Picture = 215;
        private const int OpenDoorPicture = 216;

        /// <summary>Menu line that opens the door.</summary>
        protected abstract int RightAnswer { get; }
        /// <summary>Last/leave line index.</summary>
        protected abstract int LeaveLine { get; }
        /// <summary>Block shown when the correct door opens.</summary>
        protected abstract int OpenedBlock { get; }
        /// <summary>Block shown when the wrong door curses the leader.</summary>
        protected abstract int CurseBlock { get; }
        /// <summary>Curse attribute applied for the wrong answer path.</summary>
        protected abstract Attribute Cursed { get; }

        /// <summary>
        /// Lines before LeaveLine either open the door (only RightAnswer) or curse the leader.
        /// LeaveLine sets BattleMode 1 and Next -2, the same as LastCastle.TurnBack. For
        /// HocusPocusDoor, LeaveLine 7 gives eight lines: 4 opens, 0 to 3 and 5 to 6 curse, and 7
        /// leaves.
        /// </summary>
        public override int Run(CardContext c)
        {
            Show(c, Picture);
            c.Next = Number;

            var menu = Menu(c, 0, true);
            // Range(0, LeaveLine + 1) enables every built line. For example, LeaveLine 2 enables
            // 0, 1 and 2.
            menu.Enable(Enumerable.Range(0, LeaveLine + 1).ToArray());

            c.SetCardItems();
            c.SetCardSaints();
            // A Func rather than a value, so c.Leader is read each time the hint is requested.
            System.Func<OptionHint> dangerous = () => OptionHint.Say(
                "You can always encounter the unknown", c.Leader);

            var lines = new MenuLine[LeaveLine + 1];
            for (int line = 0; line < LeaveLine; line++)
            {
                // The comparison with RightAnswer happens while the array is built. The lambdas
                // therefore capture only c, not the loop variable.
                lines[line] = line == RightAnswer
                    ? new MenuLine(_ => OpenTheDoor(c), dangerous, null)
                    : new MenuLine(_ => CurseTheLeader(c), dangerous, null);
            }
            lines[LeaveLine] =
                new MenuLine(_ => { c.BattleMode = 1; c.Next = -2; },
                    OptionHint.Saying("Success is assured."), null);

            return menu.Run(lines);
        }

        private void OpenTheDoor(CardContext c)
        {
            // Shows the open-door picture and text, then restores the card's own picture before
            // choosing the mine card.
            Card.ShowPicture(c, OpenDoorPicture);
            c.Screen.Text(OpenedBlock, TextFrame.OnPicture);
            Show(c, Picture);
            // MineSort 1 leads to 231, 2 leads to 235, and any other value leads to 230.
            c.Next = c.MineSort() switch { 1 => 231, 2 => 235, _ => 230 };
        }

        /// <summary>
        /// Lowers the Cursed attribute and its maximum by 1 each, then sets Next to this card, so
        /// the riddle menu is offered again.
        /// </summary>
        private void CurseTheLeader(CardContext c)
        {
            // The leader is placed in Chosen[0] before the curse text is shown.
            c.Variables.Chosen[0] = c.Leader;
            c.Screen.Text(CurseBlock, TextFrame.OnPicture);
            c.AddAttribute(c.Leader, (int)Cursed, -1);
            c.AddAttributeMaximum(c.Leader, (int)Cursed, -1);
            c.Next = Number;
        }
    }

    /// <summary>Card 339: dwarf-and-kobold statues riddle door.</summary>
    public sealed class DwarfAndKoboldStatues : DwarfMineRiddleDoor
    {
        public override int Number => 339;
        protected override int RightAnswer => 1;
        protected override int LeaveLine => 2;
        protected override int OpenedBlock => 1;
        protected override int CurseBlock => 2;
        protected override Attribute Cursed => Attribute.Endurance;
    }

    /// <summary>Card 340: missing-patriarch riddle door.</summary>
    public sealed class MissingPatriarchDoor : DwarfMineRiddleDoor
    {
        public override int Number => 340;
        protected override int RightAnswer => 0;
        protected override int LeaveLine => 6;
        protected override int OpenedBlock => 1;
        protected override int CurseBlock => 2;
        protected override Attribute Cursed => Attribute.Strength;
    }

    /// <summary>Card 341: realm-that-belongs-not riddle door.</summary>
    public sealed class RealmThatBelongsNotDoor : DwarfMineRiddleDoor
    {
        public override int Number => 341;
        protected override int RightAnswer => 4;
        protected override int LeaveLine => 6;
        /// <summary>
        /// Unlike its siblings, this door uses block 2 for opening and block 1 for the curse.
        /// </summary>
        protected override int OpenedBlock => 2;
        protected override int CurseBlock => 1;
        protected override Attribute Cursed => Attribute.Endurance;
    }

    /// <summary>Card 342: hocus-pocus door.</summary>
    public sealed class HocusPocusDoor : DwarfMineRiddleDoor
    {
        public override int Number => 342;
        protected override int RightAnswer => 4;
        protected override int LeaveLine => 7;
        protected override int OpenedBlock => 1;
        protected override int CurseBlock => 2;
        protected override Attribute Cursed => Attribute.Strength;
    }

    /// <summary>Card 336: the stranger comes back with a mob.</summary>
    public sealed class StrangerBringsAMob : Card
    {
        private const int Picture = 156;
        /// <summary>
        /// Set to 160 in Run and passed to each wave's ointment offer. It lives on the card
        /// instance rather than in the context.
        /// </summary>
        private int _scene;

        public override int Number => 336;

        public override int Run(CardContext c)
        {
            Show(c, Picture);
            c.Next = Number;
            var menu = Menu(c, 0, true);
            menu.Enable(0, 1);
            c.SetCardItems();
            c.SetCardSaints();

            c.Screen.Text(0, TextFrame.OnPicture);
            // The waves run in the order 1, 2, 0. Each later wave and the final cleansing run only
            // while SabbatAftermath.Over reports false. The last wave shows no follow-up text
            // because its afterwards value is 0.
            _scene = 160;
            Card.ShowPicture(c, 160);
            FightAWave(c, 1);
            if (!SabbatAftermath.Over(c))
                FightAWave(c, 2);
            if (!SabbatAftermath.Over(c))
                FightAWave(c, 0);
            if (!SabbatAftermath.Over(c))
                CleanseTheArea(c);

            // After the fighting, all ten lines show the first text and end.
            return menu.Run(Enumerable.Range(0, 10)
                .Select(k => new MenuLine(_ => CardMenu.ShowFirstTextAndEnd(c, true),
                    OptionHint.Saying("Success is assured."), () => c.MemberPopupHint(
                        "Success is assured."))).ToArray());
        }

        private void FightAWave(CardContext c, int afterwards)
        {
            // The ointment offer is made only when fact (1, 13) exists somewhere.
            if (c.Events.FactAnywhere(1, 13))
                SabbatAftermath.OfferTheOintment(c, 4, 5, 0, _scene,
                    _ => OptionHint.Say("screwed up."), System.Array.Empty<int>());
            // If the offer left Next at 12, this wave's battle is skipped entirely.
            if (c.Next == 12)
                return;

            // Results 0 and 1 show the afterwards block, if there is one. Results 2 to 4 call
            // DropAway and send play to card 334, WokenAfterTheSabbat. Any other result changes
            // nothing here.
            switch (c.RunBattle(81, -1, new[] { 41, 3, 2, 13, 3, 6, 13, 2, 6 }))
            {
                case 0:
                case 1:
                    if (afterwards != 0)
                        c.Screen.Text(afterwards, TextFrame.OnPicture);
                    break;
                case 2:
                case 3:
                case 4:
                    c.DropAway();
                    c.Next = 334;
                    break;
            }
        }

        /// <summary>
        /// Always practises skills 13 and 8. With fact (1, 9) it then adds 1 to skill 9 and 10 to
        /// attribute 6; without the fact it subtracts 2 and 15. WokenAfterTheSabbat's matching
        /// penalty is -20.
        /// </summary>
        private static void CleanseTheArea(CardContext c)
        {
            Card.ShowPicture(c, 146);
            c.Screen.Text(3, TextFrame.OnPicture);
            c.PracticeSkill(-2, 13, 1, 10, 0);
            c.PracticeSkill(-2, 8, 1, 10, 0);
            if (c.Events.FactAnywhere(1, 9))
            {
                c.AddSkill(-2, 9, 1);
                c.AddAttribute(-2, 6, 10);
            }
            else
            {
                c.AddSkill(-2, 9, -2);
                c.AddAttribute(-2, 6, -15);
            }
            SabbatAftermath.LeaveTheSite(c);
        }
    }

    /// <summary>Card 343: a burnt-out keep.</summary>
    public sealed class BurntOutKeep : Card
    {
        private const int Picture = 0;

        public override int Number => 343;

        public override int Run(CardContext c)
        {
            Show(c, Picture);
            c.Next = Number;
            var menu = Menu(c, 0, true);
            // All ten lines are enabled.
            menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
            c.SetCardItems();
            c.SetCardSaints();

            var picked = OptionHint.Saying("Success is assured.");
            System.Action<int> wrong = _ =>
            {
                c.Screen.Text(0, TextFrame.OnPicture);
                c.PassHours(0);
                c.Next = 98;
            };

            return menu.Run(
                new MenuLine(_ => { c.Screen.Text(1, TextFrame.OnPicture); c.PassHours(1); },
                    picked, null),
                new MenuLine(_ => c.Next = 12, picked, null),
                new MenuLine(wrong, picked, null), new MenuLine(wrong, picked, null),
                new MenuLine(wrong, picked, null), new MenuLine(wrong, picked, null),
                new MenuLine(wrong, picked, null), new MenuLine(wrong, picked, null),
                new MenuLine(wrong, picked, null), new MenuLine(wrong, picked, null));
        }
    }

    /// <summary>Card 344: before the last castle — courtyard or turn back.</summary>
    public sealed class ApocalypseCastleGate : Card
    {
        private const int CastlePicture = 258;
        private const int CourtyardPicture = 284;
        private const int DoorsPicture = 345;

        public override int Number => 344;

        public override int Run(CardContext c)
        {
            Show(c, CastlePicture);
            c.Next = Number;
            var menu = Menu(c, 3, true);
            menu.Enable(0, 1, 2);

            // Without fact (1, 1), blocks 0 and 1 are shown and 12 is both stored in Next and
            // returned; the menu never runs.
            if (!c.Events.FactAnywhere(1, 1))
            {
                c.Screen.Text(0, TextFrame.OnPicture);
                Card.ShowPicture(c, 346);
                c.Screen.Text(1, TextFrame.OnPicture);
                return c.Next = 12;
            }

            c.Screen.Text(0, TextFrame.OnPicture);
            Card.ShowPicture(c, CourtyardPicture);
            c.Screen.Text(2, TextFrame.OnPicture);
            Card.ShowPicture(c, DoorsPicture);
            // Fact (1, 26) is created only once; later visits reuse it.
            if (!c.Events.FactAnywhere(1, 26))
                c.Events.Create(
                    -2, c.Here, 0, 28, 26, 0, 0, 2160, 0, 1);
            // Reloads the flags from the fact's value with the low eight bits cleared. For
            // example, a value of 0x3A5 gives 0x300. The per-door bits set by cards 365 and 346
            // therefore reset on each entry here.
            c.LastCastleFlags = c.Events.FactValueAnywhere(1, 26) & ~255;
            c.SetCardItems();
            c.SetCardSaints(16, 66, 67);

            // The prayer line's state follows whether any of the listed saints can be used.
            menu[1] = c.SaintsUsable();

            return menu.Run(
                new MenuLine(_ => EnterTheCourtyard(c), OptionHint.Saying("Success is assured."), null),
                new MenuLine(_ => PrayForGuidance(c), OptionHint.Saying(
                    "Select a person and a saint."), () => LastCastle.SaintHintForChosen(c)),
                new MenuLine(_ => c.Next = 12, OptionHint.Saying("No risk."), null));
        }

        /// <summary>
        /// Records event (100, 1) here, then hands off to the courtyard battle.
        /// </summary>
        private static void EnterTheCourtyard(CardContext c)
        {
            c.EventHere(100, 1);
            LastCastle.Fight(c, LastCastle.CourtyardEnemy);
        }

        /// <summary>
        /// An InvokeSaint result of -1 returns with nothing shown. A nonzero result names the saint
        /// and shows picture 344 with block 4, while 0 shows picture 311 with block 5. Both
        /// outcomes end on the doors picture with Next still at this card.
        /// </summary>
        private static void PrayForGuidance(CardContext c)
        {
            int saint = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
            if (saint == -1)
                return;
            if (saint != 0)
            {
                c.NameToSlot(1, c.CardSaints[c.MenuEntrySlot], 0);
                Card.ShowPicture(c, 344);
                c.Screen.Text(4, TextFrame.OnPicture);
            }
            else
            {
                Card.ShowPicture(c, 311);
                c.Screen.Text(5, TextFrame.OnPicture);
            }
            Card.ShowPicture(c, DoorsPicture);
        }
    }

    /// <summary>Card 365: back to the Apocalypse courtyard after leaving one of its doors.</summary>
    public sealed class BackToTheApocalypseCourtyard : Card
    {
        public override int Number => 365;

        public override int Run(CardContext c)
        {
            Show(c, 0);
            // Sets one bit for the door card just left. For example, coming from 350 sets bit 2,
            // adding 4. An unlisted previous card adds 0. Bits accumulate until card 344 clears
            // the low byte.
            c.LastCastleFlags |= c.State.PreviousCard switch
            {
                345 => 1 << 0,
                347 => 1 << 3,
                348 => 1 << 1,
                350 => 1 << 2,
                354 => 1 << 4,
                357 => 1 << 5,
                358 => 1 << 6,
                _ => 0
            };
            // Always goes straight into the courtyard fight; Fight sets Next to -2, which is then
            // returned.
            LastCastle.Fight(c, LastCastle.CourtyardEnemy);
            return c.Next;
        }

        /// <summary>
        /// Ten identical lines, with false passed to ShowFirstTextAndEnd.
        /// </summary>
        internal static MenuLine[] DormantOptions(CardContext c)
            => Enumerable.Range(0, 10)
                .Select(_ => new MenuLine(_ => CardMenu.ShowFirstTextAndEnd(c, false),
                    OptionHint.Saying("Success is assured."), () => c.MemberPopupHint(
                        "Success is assured."))).ToArray();
    }

    /// <summary>Card 346: the burnt ship of Lydwina and the globe with the sign of the trout.</summary>
    public sealed class BurntShipOfLydwina : Card
    {
        private const int GlobeWithTheTrout = 140;

        public override int Number => 346;

        public override int Run(CardContext c)
        {
            Show(c, 283);
            c.Next = Number;
            // The name is stored before any text block is shown.
            c.Variables.Named[0] = "Lydwina";

            // On the first visit, when fact 23 is absent, the globe is given and facts 23 and 22
            // are created. Fact 22 is what GateOfDarkness checks before offering its menu.
            if (!c.Events.FactAnywhere(1, 23))
            {
                c.Screen.Text(0, TextFrame.OnPicture);
                c.Screen.Text(1, TextFrame.OnPicture);
                c.Screen.Text(2, TextFrame.OnPicture);
                c.AddItem(-1, GlobeWithTheTrout);
                Card.ShowPicture(c, 322);
                c.Screen.Text(3, TextFrame.OnPicture);
                c.Events.Create(
                    -2, c.Here, 0, 28, 23, 0, 0,
                    9999, 0, 1);
                c.Events.Create(
                    -2, c.Here, 0, 28, 22, 0, 0,
                    9999, 0, 1);
            }
            else if (c.CountItems(-2, GlobeWithTheTrout) == 0)
            {
                Card.ShowPicture(c, 303);
                c.Screen.Text(4, TextFrame.OnPicture);
                c.AddItem(-1, GlobeWithTheTrout);
            }
            else
            {
                Card.ShowPicture(c, 304);
                c.Screen.Text(5, TextFrame.OnPicture);
            }

            // Bits 1 and 9 are set on every branch. Bit 1 is the same bit card 365 sets after card
            // 348.
            c.LastCastleFlags |= (1 << 1) | (1 << 9);
            LastCastle.Fight(c, LastCastle.CourtyardEnemy);
            return c.Next;
        }
    }

    /// <summary>Card 345: cavern of fire and hail.</summary>
    public sealed class CavernOfFireAndHail : Card
    {
        private const int FirewallPotion = 116;
        private const int CavernEnemy = 88;
        private const int CavernPicture = 308;
        /// <summary>
        /// Plain int indices passed to the attribute calls below.
        /// </summary>
        private static readonly int Endurance = 0;
        private static readonly int Strength = 1;
        private static readonly int Agility = 2;

        public override int Number => 345;

        public override int Run(CardContext c)
        {
            Show(c, CavernPicture);
            c.Next = Number;
            var menu = Menu(c, 0, true);
            menu.Enable(0, 1, 2, 3, 4);
            c.SetCardItems(FirewallPotion);
            c.SetCardSaints(15, 43, 111);
            menu[3] = c.ItemsUsable();
            menu[2] = c.SaintsUsable();

            return menu.Run(
                new MenuLine(chance => RunAcross(c, chance), () => OptionHint.ChanceOf(
                    c.PartyMinEffectiveAgility(), -2), null),
                new MenuLine(_ => CreepAcrossUnderArmour(c), OptionHint.Saying(
                    "You can always encounter the unknown"), null),
                new MenuLine(_ => PrayForShelter(c, menu), OptionHint.Saying(
                    "Select a person and a saint."), () => LastCastle.SaintHintForChosen(c)),
                new MenuLine(_ => ShareTheFirewallPotion(c), OptionHint.Saying(
                    "Select a person and a potion."), () => c.MemberPopupHint("Success is assured.")),
                new MenuLine(_ => LastCastle.TurnBack(c), OptionHint.Saying("Success is assured."), null));
        }

        /// <summary>
        /// The roll decides the severity: rest is 1 when chance &gt;= roll, 2 when twice the
        /// party's maximum effective agility reaches the roll, and 3 otherwise. Unlike the other
        /// crossings, this one does not create fact 24.
        /// </summary>
        private void RunAcross(CardContext c, int chance)
        {
            Show(c, 306);
            c.Screen.Text(1, TextFrame.OnPicture);
            int roll = c.Random(100);
            c.PartyMinEffectiveAgility();
            // The best member is placed in Chosen[0] before any outcome text is shown.
            c.Variables.Chosen[0] = c.BestMember;
            int rest;
            if (chance >= roll)
            {
                Show(c, 307);
                c.Screen.Text(2, TextFrame.OnPicture);
                rest = 1;
            }
            else if (c.PartyMaxEffectiveAgility() * 2 >= roll)
            {
                Show(c, 332);
                c.Screen.Text(3, TextFrame.OnPicture);
                rest = 2;
            }
            else
            {
                Show(c, CavernPicture);
                c.Screen.Text(4, TextFrame.OnPicture);
                rest = 3;
            }

            // Penalties scale with rest. For rest 2, agility drops by Random(6) * 2 for 24,
            // endurance by Random(6) * 2, and strength by Random(4) * 2.
            c.RaiseAttributeTemporarily(-2, Agility, -(c.Random(rest + 4) * rest), 24);
            c.AddAttribute(-2, Endurance, -(c.Random(rest + 4) * rest));
            c.AddAttribute(-2, Strength, -(c.Random(rest + 2) * rest));
            LastCastle.Fight(c, CavernEnemy);
        }

        private void CreepAcrossUnderArmour(CardContext c)
        {
            Show(c, CavernPicture);
            c.Screen.Text(6, TextFrame.OnPicture);
            // A fixed-floor loss: at least 8 endurance and 6 strength.
            c.AddAttribute(-2, Endurance, -(c.Random(10) + 8));
            c.AddAttribute(-2, Strength, -(c.Random(6) + 6));
            BreakTheSecondSeal(c);
            LastCastle.Fight(c, CavernEnemy);
        }

        private void PrayForShelter(CardContext c, CardMenu menu)
        {
            menu[2] = OptionState.Shown;
            int saint = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
            if (saint == -1)
                return;
            if (saint != 0)
            {
                Show(c, 307);
                c.Screen.Text(7, TextFrame.OnPicture);
                c.RaiseAttributeTemporarily(-2, Agility, -(c.Random(6) + 6), 24);
                c.AddAttribute(-2, Endurance, -(c.Random(8) + 8));
                c.AddAttribute(-2, Strength, -(c.Random(4) + 4));
                BreakTheSecondSeal(c);
                LastCastle.Fight(c, CavernEnemy);
            }
            else
            {
                Show(c, CavernPicture);
                c.Screen.Text(8, TextFrame.OnPicture);
                c.Next = 345;
            }
        }

        private void ShareTheFirewallPotion(CardContext c)
        {
            // The potion is taken before its effect is applied.
            c.TakeItem(-2, FirewallPotion);
            Show(c, 332);
            c.Screen.Text(9, TextFrame.OnPicture);
            c.RaiseAttributeTemporarily(-2, Agility, -(c.Random(6) + 6), 24);
            BreakTheSecondSeal(c);
            LastCastle.Fight(c, CavernEnemy);
        }

        /// <summary>
        /// Creates fact 24 at this place. It is called from the armour, prayer and potion paths,
        /// but not from RunAcross.
        /// </summary>
        private static void BreakTheSecondSeal(CardContext c)
        {
            c.Events.Create(
                -2, c.Here, 0, 28, 24, 0, 0,
                9999, 0, 1);
        }
    }

    /// <summary>Card 347: the gate of darkness.</summary>
    public sealed class GateOfDarkness : Card
    {
        private const int DarknessEnemy = 91;

        public override int Number => 347;

        public override int Run(CardContext c)
        {
            // Without fact 22, which card 346 creates on its first visit, block 3 is shown. The
            // card then leaves the same way as TurnBack and returns -2 without a menu.
            if (!c.Events.FactAnywhere(1, 22))
            {
                Show(c, 231);
                c.Screen.Text(3, TextFrame.OnPicture);
                c.BattleMode = 1;
                return c.Next = -2;
            }

            Show(c, 288);
            c.Next = Number;
            var menu = Menu(c, 0, true);
            menu.Enable(0, 1, 2);
            c.SetCardItems();
            c.SetCardSaints(45, 49, 87, 100);
            // The prayer line's state follows whether the saints can be used.
            menu[1] = c.SaintsUsable();

            return menu.Run(
                new MenuLine(_ => LastCastle.Fight(c, DarknessEnemy), OptionHint.Saying(
                    "You can always encounter the unknown"), null),
                new MenuLine(_ => PrayForLight(c, menu), OptionHint.Saying(
                    "Select a person and a saint."), () => LastCastle.SaintHintForChosen(c)),
                new MenuLine(_ => LastCastle.TurnBack(c), OptionHint.Saying("Success is assured."), null));
        }

        private void PrayForLight(CardContext c, CardMenu menu)
        {
            menu[1] = OptionState.Shown;
            int saint = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
            if (saint == -1)
                return;
            if (saint != 0)
            {
                c.NameToSlot(1, c.CardSaints[c.MenuEntrySlot], 0);
                Show(c, 289);
                c.Screen.Text(1, TextFrame.OnPicture);
                LastCastle.Fight(c, DarknessEnemy);
            }
            else
            {
                c.Screen.Text(2, TextFrame.OnPicture);
                c.Next = Number;
            }
        }
    }

    /// <summary>
    /// Helpers shared by the last-castle cards.
    /// </summary>
    internal static class LastCastle
    {
        public const int CourtyardEnemy = 87;

        /// <summary>
        /// Sets BattleMode 0, the enemy and a seed from Random(1000), then sets Next to -2.
        /// TurnBack differs by using mode 1 and leaving the enemy and seed as they were.
        /// </summary>
        public static void Fight(CardContext c, int enemy)
        {
            c.BattleMode = 0;
            c.BattleEnemy = enemy;
            c.BattleSeed = c.Random(1000);
            c.Next = -2;
        }

        public static void TurnBack(CardContext c)
        {
            c.BattleMode = 1;
            c.Next = -2;
        }

        /// <summary>
        /// Writes the menu member into Chosen[0] each time the hint is built, as a side effect. It
        /// then asks for the low and high saint chances and formats them with ChanceText.
        /// </summary>
        public static OptionHint SaintHintForChosen(CardContext c)
        {
            c.Variables.Chosen[0] = c.MenuMember;
            int hour = c.SaintChanceLow(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
            int full = c.SaintChanceHigh(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
            return OptionHint.Say(c.ChanceText(hour, full));
        }
    }
}
