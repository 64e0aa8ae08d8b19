/*
 * Seven story cards, each a sealed Card subclass whose Run shows a picture, sets c.Next to its own
 * number, and loads the card's saints, items and names into the shared CardContext. Most cards
 * then build a menu of MenuLine entries, each holding an action, a hint and an optional popup
 * hint; the entries follow option order. The chosen action decides where play goes by writing
 * c.Next, and 12 is the usual exit. Cards that leave at once or redirect without a menu return
 * c.Next or a literal card number. The same CardContext carries facts, Variables slots and
 * location records, so a value one card writes can steer another card's scene.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Events;
using System;
using System.Linq;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 149 -- the robber knights at the tower.
/// </summary>
public sealed class RobberKnightsAudience : Card
{
    /// <summary>
    /// Doubles as the "stay here" value: Run and the held-back paths write it to c.Next, so the
    /// card shows again until an option sends the party elsewhere.
    /// </summary>
    public const int CardNumber = 149;

    private const int Picture = 56;
    /// <summary>
    /// Card number that a successful leave or an undecided battle (result 1 or 2 with the target
    /// alive) sends the party to.
    /// </summary>
    private const int TheTower = 147;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        // Set before the menu so that any path which leaves c.Next alone, such as an unlisted
        // battle result, redisplays this card.
        c.Next = CardNumber;
        c.RandomName(c.Here + 1100, 0, 0);
        c.SetCardItems();
        c.SetCardSaints(41, 46, 64);

        var menu = Menu(c, 0, true);
        // Options 0, 1, 3 and 4 are always enabled. Option 2, the saint call, takes whatever state
        // SaintsUsable reports.
        menu.Enable(0, 1, 3, 4);
        menu[2] = c.SaintsUsable();
        // The five entries map to options 0–4: the daring move, a night approach, a saint, combat
        // and leaving. The daring entry's action takes a chance value. The leave entry recomputes
        // LeaveChance itself. When AskLeave returns false, option 4 is set back to Shown so the
        // party can try again.
        return menu.Run(
            new MenuLine((int chance) => DaringMove(c, chance), () => DaringChance(c), null),
            new MenuLine(() =>
            {
                Card.ShowPicture(c, 29);
                c.Screen.Text(4, TextFrame.OnPicture);
                // In daylight, time is advanced until hour 0 before the party moves on to card
                // 148. At night it moves on at once.
                if (c.IsDaylight) c.WaitUntilHour(0);
                c.Next = 148;
            }, OptionHint.Saying("Success is assured.", -2), null),
            new MenuLine(() => CallASaint(c), OptionHint.Saying("Select a person and a saint.", -2), c.SaintPopupHint),
            new MenuLine(() => Fight(c, 7), OptionHint.Saying("Enter Combat", -2), null),
            new MenuLine(() => { if (!AskLeave(c, LeaveChance(c).Chance)) menu[4] = OptionState.Shown; },
                () => LeaveChance(c), null));
    }

    /// <summary>The tower falls into the party's hands.</summary>
    private static void TheTowerFalls(CardContext c)
    {
        // Records an event at this location. DaringMove makes the same call just before its
        // battle.
        c.Events.Create(-2, c.Here, 91, 28, 1, 0, 0, 2400, 0, 3);
        // Rewrites the stored location record, so later visits get a different icon, arrival card
        // and encounter card. The OR keeps every flag bit already set.
        var loc = c.State.Locations[c.Here];
        loc.Icon = 26;
        loc.Flags |= 4;
        loc.ArrivalCard = 343;
        loc.EncounterCard = 98;
        loc.NoticeRange = 1;
    }

    /// <summary>The battle at the tower; <c>kind</c> is the battle kind.</summary>
    private static void Fight(CardContext c, int kind)
    {
        int h = c.Here;
        // Both counts are random and are passed to RunBattle as two enemy group sizes.
        int knights = 2 + c.Random(2), thieves = 1 + c.Random(3);
        // The other arguments depend on the location index. For example, with h = 10, h % 4 is 2,
        // so 35 is passed (38 only when h is a multiple of 4). h % 3 + 2 gives 3 and h % 3 + 1
        // gives 2. Results 0 to 4 are handled below. Any other result leaves c.Next unchanged.
        switch (c.RunBattle(kind, -2,
            (h % 4 != 0 ? 35 : 38), 3, 1, 18, h % 3 + 2, thieves,
            3, h % 3 + 1, knights))
        {
            case 0: // the Tower falls into your hands
                Card.ShowPicture(c, 25);
                c.Screen.Text(9, TextFrame.OnPicture);
                // Only an outright win resolves quest 3. The partial win below also takes the
                // tower but does not call ResolveQuest.
                c.ResolveQuest(3, c.Here);
                TheTowerFalls(c);
                c.PassHours(1);
                c.Next = 12;
                break;
            case 1:
            case 2: // your friends who ran away come back
                c.RejoinAway();
                // After a draw-like result (1 or 2), whether the battle target died decides
                // between taking the tower and falling back to card 147.
                if (c.BattleTargetSlain)
                {
                    Card.ShowPicture(c, 25);
                    c.Screen.Text(9, TextFrame.OnPicture);
                    c.PassHours(1);
                    TheTowerFalls(c);
                    c.Next = 12;
                }
                else
                {
                    Card.ShowPicture(c, 286);
                    c.Screen.Text(10, TextFrame.OnPicture);
                    c.PassHours(2);
                    c.Next = TheTower;
                }
                break;
            case 3:
            case 4:
                Card.ShowPicture(c, 57);
                c.Screen.Text(11, TextFrame.OnPicture);
                // The defeat path: a full day passes, and the party is injured and loses items. An
                // event is updated with EventUpdate.Set before the party exits to card 12.
                c.PassHours(24);
                c.Injure(-2, 0, 1, 20);
                c.LoseItems(-2);
                c.Events.Update(-2, c.Here, 28, 2, -1, 3, EventUpdate.Set);
                c.Next = 12;
                break;
        }
    }

    /// <summary>Odds of the first option, from the leader's attribute and skill.</summary>
    private static OptionHint DaringChance(CardContext c)
    {
        // Integer division truncates each term. For example, attribute 5 at 60 and skill 10 at 42
        // give 12 + 4 = 16.
        int chance = c.Attribute(c.Leader, 5) / 5
                   + c.Skill(c.Leader, 10) / 10;
        // When fact 7 of set 3 holds at this location, 40 is added, so the example above rises to
        // 56. Nothing clamps the sum.
        if (c.Events.Fact(3, 7, c.Here))
        {
            chance += 40;
        }
        return OptionHint.ChanceOf(chance, c.Leader);
    }

    /// <summary>The daring approach; on failure the band fights.</summary>
    private static void DaringMove(CardContext c, int chance)
    {
        // A roll at or below the chance counts as success. Both branches still end in Fight:
        // success uses battle kind 3 and failure kind 7. Each branch spends one hour first.
        if (c.Random(100) <= chance)
        {
            Card.ShowPicture(c, 39);
            c.Screen.Text(7, TextFrame.OnPicture);
            c.PassHours(1);
            c.Events.Create(-2, c.Here, 91, 28, 1, 0, 0, 2400, 0, 3);
            Fight(c, 3);
        }
        else
        {
            Card.ShowPicture(c, 26);
            c.Screen.Text(8, TextFrame.OnPicture);
            c.PassHours(1);
            Fight(c, 7);
        }
    }

    /// <summary>Calls on a saint for help.</summary>
    private static void CallASaint(CardContext c)
    {
        int r = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 returns without touching c.Next or the screen.
        if (r == -1) return;
        if (r == 0)
        {
            Card.ShowPicture(c, 77);
            c.Screen.Text(5, TextFrame.OnPicture);
            c.PassHours(0);
        }
        else
        {
            Card.ShowPicture(c, 26);
            c.Screen.Text(6, TextFrame.OnPicture);
            Card.ShowPicture(c, Picture);
            c.PassHours(1);
            // On the helped path an event is created at this location. It differs from the
            // tower-fall event in two of its values.
            c.Events.Create(-2, c.Here, 91, 28, 7, 0, 0, 24, 0, 3);
        }
        // Either outcome returns to this card, so the menu is offered again.
        c.Next = CardNumber;
    }

    /// <summary>Odds of leaving, from the party's fame.</summary>
    private static OptionHint LeaveChance(CardContext c)
    {
        int fame = c.State.Party.Fame;
        // Above 100 fame, the chance falls by a third of fame from 100. At or below 100 it is a
        // quarter of fame. Examples: 80 gives 20; 100 gives 25; 101 gives -33 + 100 = 67; 150
        // gives 50; 300 gives 0.
        int chance = fame > 100 ? fame / -3 + 100 : fame / 4;
        // The clamp keeps the chance within 1 to 80, so 0 from fame 300 becomes 1 and a high
        // middle value is capped at 80.
        return OptionHint.ChanceOf(Math.Clamp(chance, 1, 80), -2);
    }

    /// <summary>Tries to leave. Returns false when the party is held back
    /// and the option stays on the menu.</summary>
    private static bool AskLeave(CardContext c, int chance)
    {
        // A roll at or below the chance lets the party leave to card 147 after one hour.
        if (c.Random(100) <= chance)
        {
            Card.ShowPicture(c, 24);
            c.Screen.Text(1, TextFrame.OnPicture);
            c.PassHours(1);
            c.Next = TheTower;
            return true;
        }
        // Above 300 fame a failed leave turns into battle kind 2. That still counts as handled, so
        // the option is not restored.
        if (c.State.Party.Fame > 300)
        {
            Card.ShowPicture(c, 26);
            c.Screen.Text(2, TextFrame.OnPicture);
            Fight(c, 2);
            return true;
        }
        Card.ShowPicture(c, 24);
        c.Screen.Text(3, TextFrame.OnPicture);
        Card.ShowPicture(c, Picture);
        // Held back: the card picture is redrawn and play stays on this card. The false result
        // tells the menu entry to keep option 4 shown.
        c.Next = CardNumber;
        return false;
    }
}

/// <summary>Card 152 -- a burned land; the party moves on.</summary>
public sealed class BlastedLand : Card
{
    public const int CardNumber = 152;

    public override int Number => CardNumber;

    /// <summary>
    /// No menu is offered. The location is cleared, and Run returns 12 directly, whatever c.Next
    /// was set to.
    /// </summary>
    public override int Run(CardContext c)
    {
        Show(c, 116);
        c.Next = CardNumber;
        c.SetCardSaints();
        c.SetCardItems();
        c.Screen.Text(0, TextFrame.OnPicture);
        c.State.CurrentLocation = -1;
        return 12;
    }
}

/// <summary>Card 153 -- the dragon in its lair.</summary>
public sealed class DragonsLair : Card
{
    public const int CardNumber = 153;

    private const string MsgName = "$Drago03";
    private const int BeatenPicture = 110;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        // Unlike the other cards, which call Show, this one passes a fixed message name and
        // picture 109 straight to the screen.
        c.Screen.Show(MsgName, PictureNames.Of(109));
        c.Next = CardNumber;
        // The same dragon detail is written into name slots 0 and 1.
        c.NameToSlot(6, c.DragonDetail(), 0);
        c.NameToSlot(6, c.DragonDetail(), 1);
        c.SetCardSaints();
        c.SetCardItems();

        var menu = Menu(c, 0, true);
        // Options 0–2 are combat, reasoning with the dragon, and fleeing. Fleeing injures the
        // leader and exits to card 12.
        menu.Enable(0, 1, 2);
        return menu.Run(
            new MenuLine(() => Fight(c), OptionHint.Saying("Enter Combat", -2), null),
            new MenuLine(() => Reason(c),
                () => OptionHint.Say("Only high Virtue can subdue the dragon", (sbyte)c.Leader), null),
            new MenuLine(() =>
            {
                c.Injure((sbyte)c.Leader, 10, 15, 1);
                Card.ShowPicture(c, 332);
                c.Screen.Text(6, TextFrame.OnPicture);
                c.Next = 12;
            }, OptionHint.Saying("Nothing is safe", -2), null));
    }

    private static void Fight(CardContext c)
    {
        // Called for its effect before the battle; its return value is ignored here, while Reason
        // uses it.
        c.DragonSort();
        switch (c.RunBattle(96, -1, 63, 5, 1, -1, 0, 0, -1, 0, 0))
        {
            case 0:
                // The reward is drawn before the random scene text and held in Money slot 0. It is
                // added to the purse only after the text has been shown.
                c.Variables.Money[0] = Money.From(c.Random(10) + 50, 0, 0);
                switch (c.Random(4))
                {
                    case 0:
                        Card.ShowPicture(c, 306);
                        c.Screen.Text(7, TextFrame.OnPicture);
                        break;
                    case 1:
                        Card.ShowPicture(c, 307);
                        c.Screen.Text(8, TextFrame.OnPicture);
                        break;
                    case 2:
                        Card.ShowPicture(c, 323);
                        c.Screen.Text(9, TextFrame.OnPicture);
                        break;
                    default:
                        Card.ShowPicture(c, 189);
                        c.Screen.Text(10, TextFrame.OnPicture);
                        break;
                }
                c.State.Party.Purse = c.State.Party.Purse.Add(c.Variables.Money[0]);
                int doorway = c.DragonLair();
                // DragonLair's result is used as a location index only when it is within the list.
                // A negative or out-of-range value leaves all locations unchanged.
                if (doorway >= 0 && doorway < c.State.Locations.Count)
                {
                    c.State.Locations[doorway].ArrivalCard = 98;
                }
                c.ResolveQuest(4, c.Here);
                // The city nearest the party's map position gets a reputation adjustment, then
                // four hours pass.
                c.AdjustReputation(c.NearestCity(c.State.MapPosition.X, c.State.MapPosition.Y), 40, 50);
                c.PassHours(4);
                c.Next = 12;
                break;
            case 1:
            case 2:
                c.DropAway();
                Card.ShowPicture(c, BeatenPicture);
                c.Screen.Text(11, TextFrame.OnPicture);
                c.Next = 12;
                break;
            case 3:
            case 4:
                // On defeat (result 3 or 4) the dragon carries off a member before the party
                // exits.
                TheDragonTakesOne(c);
                c.Next = 12;
                break;
        }
    }

    /// <summary>The dragon takes one member: the best-skilled woman if there is
    /// one, otherwise a random member still present.</summary>
    private static void TheDragonTakesOne(CardContext c)
    {
        int victim, text;
        // With at least one able woman, the best in skill 9 is chosen. Otherwise a random start
        // slot is walked forward over the five slots until an occupied one is found.
        if (c.AbleWomen() != 0)
        {
            c.PartyMaxSkillOfWomen(9);
            victim = (byte)c.BestMember;
            text = 12;
        }
        else
        {
            victim = c.Random(c.PartySize);
            while (c.Status(victim) == CharacterStatus.Empty) victim = (victim + 1) % 5;
            text = 13;
        }
        // Stored in Chosen slot 0 before the text is shown.
        c.Variables.Chosen[0] = (sbyte)victim;
        // The status is cleared only for a slot below PartySize. DeleteMember is called in either
        // case.
        if (victim < c.PartySize) { c.SetStatus(victim, CharacterStatus.Empty); }
        Card.ShowPicture(c, BeatenPicture);
        c.Screen.Text(text, TextFrame.OnPicture);
        c.DeleteMember(victim);
    }

    /// <summary>Tries to subdue the dragon by skill; on failure the leader is
    /// hurt and the fight follows.</summary>
    private static void Reason(CardContext c)
    {
        sbyte leader = (sbyte)c.Leader;
        c.Variables.Chosen[0] = leader;
        // Success needs Random(300) to come in at or below the skill value, so skill 60 succeeds
        // on roughly one roll in five.
        int skill = c.Skill(-1, 9);
        if (c.Random(300) <= skill)
        {
            Card.ShowPicture(c, 331);
            // The dragon's sort picks the text: 0 shows 2, 1 shows 4, 2 shows 1 and 3 shows 3. Any
            // other value shows no text but still calls DragonSlain.
            switch (c.DragonSort())
            {
                case 0: c.Screen.Text(2, TextFrame.OnPicture); break;
                case 1: c.Screen.Text(4, TextFrame.OnPicture); break;
                case 2: c.Screen.Text(1, TextFrame.OnPicture); break;
                case 3: c.Screen.Text(3, TextFrame.OnPicture); break;
            }
            c.DragonSlain();
            c.Next = 12;
            return;
        }
        // Failure injures the leader with the same values as the flee option, then runs the full
        // dragon battle.
        c.Injure(leader, 10, 15, 1);
        Card.ShowPicture(c, BeatenPicture);
        c.Screen.Text(5, TextFrame.OnPicture);
        Fight(c);
    }
}

/// <summary>Card 155 -- a rival dragon slayer; the value of <c>FACT[4,3]</c>
/// decides the scene.</summary>
public sealed class RivalDragonSlayer : Card
{
    public const int CardNumber = 155;

    private const int DragonQuest = 4; // findAndSlayTheDragon

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        // The fact value chooses the picture. Values 0, 2 and 4 share 117, 1 uses 287, 3 uses 118,
        // 5 uses 286, and anything else uses 119.
        int fact = c.Events.FactValueAnywhere(4, 3);
        int picture = fact switch
        {
            1 => 287, 0 or 2 or 4 => 117, 3 => 118, 5 => 286, _ => 119,
        };
        Show(c, picture);
        c.Next = CardNumber;
        // Unlike the other cards, the menu is built with null as its second argument.
        var menu = Menu(c, null, true);
        menu.Enable(0, 1, 2, 3);
        c.RandomName(c.DragonDetail() + 37, 0, 0);
        c.NameToSlot(6, c.DragonDetail(), 1);
        c.RandomName(c.DragonDetail() + 38, 0, 2);
        int block = 0;
        // The value is read again after naming and drives the scene. Values 1 and 5 show a text
        // and leave. Other values outside 0 to 5 redirect to card 151. Values 0, 2, 3 and 4 stay
        // and hide options according to their block.
        fact = c.Events.FactValueAnywhere(4, 3);
        switch (fact)
        {
            case 0: menu[1] = OptionState.Hidden; block = 0; break;
            case 1:
                c.Screen.Text(1, TextFrame.OnPicture); c.State.CurrentLocation = -1;
                c.Next = 12; break;
            case 2: menu[1] = OptionState.Hidden; menu[2] = OptionState.Hidden; block = 2; break;
            case 3: menu[1] = OptionState.Hidden; block = 3; break;
            case 4:
                // Under fact value 4, a party of four or more never sees the join option.
                if (c.PartySize >= 4) menu[1] = OptionState.Hidden;
                block = 4; break;
            case 5: c.Screen.Text(5, TextFrame.OnPicture); c.State.CurrentLocation = -1;
                c.Next = 12; break;
            default: c.Next = 151; break;
        }
        c.SetCardSaints();
        c.SetCardItems();
        // The menu runs only when the fact switch left c.Next at this card. Its return value is
        // discarded.
        if (c.Next == CardNumber)
        {
            menu.Block = block;
            menu.Run(
                new MenuLine(() => LaughAtHim(c, picture), OptionHint.Saying("Success is assured.", -2), null),
                new MenuLine(() => TakeHimAlong(c), OptionHint.Saying("He'll be glad to join you", -2), null),
                new MenuLine(() => Attack(c), OptionHint.Saying("Enter Combat", -2), null),
                new MenuLine(() => { c.PassHours(1); c.State.CurrentLocation = -1;
                                     c.Next = 12; },
                    OptionHint.Saying("Success is assured.", -2), null));
        }
        // These two updates run on every path, whether the menu ran or not. Run then returns
        // c.Next.
        int flip = c.Random(2);
        c.Events.Update(-1, -1, 28, 1, flip, 4, EventUpdate.Set);
        c.Events.Update(-1, -1, 28, 3, 1, 4, EventUpdate.Set);
        return c.Next;
    }

    /// <summary>Laughs the rival off; the outcome depends on <c>FACT[4,3]</c>.</summary>
    private static void LaughAtHim(CardContext c, int picture)
    {
        // The outcome reads the fact again. Values 0 to 3 send the party away to card 12. Any
        // other value shows the laugh texts, restores the card picture and stays on this card.
        switch (c.Events.FactValueAnywhere(4, 3))
        {
            case 0: Card.ShowPicture(c, 119); c.Screen.Text(6, TextFrame.OnPicture); break;
            case 1:
            case 2:
                Card.ShowPicture(c, 120); c.Screen.Text(7, TextFrame.OnPicture); c.Screen.Text(8, TextFrame.OnPicture);
                break;
            case 3:
                Card.ShowPicture(c, 120); c.Screen.Text(9, TextFrame.OnPicture);
                break;
            default:
                Card.ShowPicture(c, 120); c.Screen.Text(7, TextFrame.OnPicture); c.Screen.Text(8, TextFrame.OnPicture);
                Card.ShowPicture(c, picture); c.Next = CardNumber;
                return;
        }
        c.State.CurrentLocation = -1;
        c.Next = 12;
    }

    /// <summary>A knight joins the party.</summary>
    private static void TakeHimAlong(CardContext c)
    {
        // A random seed produces a name in the first Named slot, which AddMember then uses for the
        // new knight.
        c.RandomName(c.Random(1000), 0, 0);
        c.AddMember(c.Variables.Named[0], "Knight", "F01", 9999, 7);
        c.State.CurrentLocation = -1;
        c.Next = 12;
    }

    /// <summary>Attacks the rival; when <c>FACT[4,3]</c> is 3 the party is
    /// stripped of an item each instead.</summary>
    private static void Attack(CardContext c)
    {
        // With fact value 3 there is no battle. Each occupied slot of the five loses the item
        // returned by EquippedItem for index 0, or failing that index 4.
        if (c.Events.FactValueAnywhere(4, 3) == 3)
        {
            Card.ShowPicture(c, 189);
            c.Screen.Text(14, TextFrame.OnPicture);
            for (int i = 0; i < 5; i++)
            {
                if (c.Status(i) != CharacterStatus.Empty)
                {
                    int slot = c.EquippedItem(i, 0);
                    if (slot == -1) slot = c.EquippedItem(i, 4);
                    if (slot == -1) slot = c.EquippedItem(i, 4);
                    c.TakeItemAt(i, slot);
                }
            }
            c.PassHours(1);
            c.Next = 12;
            return;
        }
        int firstRoll = c.Random(3) + 1;
        // thirdRoll grows with lore. For example, PartyLoreLevel 10 adds 10 / 4 = 2 on top of
        // Random(3) + 1.
        int secondRoll = c.Random(5) + 4, thirdRoll = c.Random(3) + c.PartyLoreLevel() / 4 + 1;
        switch (c.RunBattle(64, -1, 3, thirdRoll, secondRoll, 0, firstRoll, 1, -1, 0, 0))
        {
            case 0:
                Card.ShowPicture(c, 118);
                c.Screen.Text(10, TextFrame.OnPicture);
                c.PassHours(0);
                c.State.CurrentLocation = -1;
                c.Next = 12;
                break;
            case 1:
                c.RejoinAway();
                Card.ShowPicture(c, 287);
                c.Screen.Text(11, TextFrame.OnPicture);
                c.State.CurrentLocation = -1;
                c.Next = 12;
                break;
            case 2:
                c.DropAway();
                Card.ShowPicture(c, 287);
                c.Screen.Text(12, TextFrame.OnPicture);
                c.PassHours(1);
                c.State.CurrentLocation = -1;
                c.Next = 12;
                break;
            case 3:
            case 4:
                Card.ShowPicture(c, 13);
                c.Screen.Text(13, TextFrame.OnPicture);
                // c.Here is read before CurrentLocation is reassigned. Without a current location,
                // fixed coordinates stand in for the location's position.
                int there = c.Here < 0
                    ? -173
                    : c.State.Locations[c.Here].Position.X;
                c.State.CurrentLocation = c.NearestCity(there, c.Here >= 0
                    ? c.State.Locations[c.Here].Position.Y : -4096);
                // Defeat ends with the party moved to the nearest city, loaded there, 36 hours
                // passed and play sent to card 13.
                c.LoadCity(c.Here);
                c.PassHours(36);
                c.Next = 13;
                break;
        }
    }
}

/// <summary>Card 154 -- witches summoning the dragon.</summary>
public sealed class WitchesSummoningTheDragon : Card
{
    public const int CardNumber = 154;

    private const int ThwartedPicture = 110;
    private const int DefeatPicture = 237;
    private const int TheLair = 153;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, 323);
        c.Next = CardNumber;
        // Finds the member best in skill 15 and keeps them in Chosen slot 0. DisguiseChance reads
        // that slot later, so this must run before the menu.
        c.PartyMaxSkill(15);
        c.Variables.Chosen[0] = (byte)c.BestMember;
        c.SetCardItems();
        c.SetCardSaints(15, 43, 111);

        var menu = Menu(c, 0, true);
        // Options 0, 1 and 3 are combat, the disguise and leaving. Option 2, the saint call,
        // depends on SaintsUsable.
        menu.Enable(0, 1, 3);
        menu[2] = c.SaintsUsable();
        return menu.Run(
            new MenuLine(() => Fight(c), OptionHint.Saying("You can always encounter the unknown", -2), null),
            new MenuLine((int chance) => JoinTheDance(c, chance), () => DisguiseChance(c), null),
            new MenuLine(() => CallASaint(c), OptionHint.Saying("Select a person and a saint.", -2), c.SaintPopupHint),
            new MenuLine(() => { c.State.CurrentLocation = -1; c.Next = 12; },
                OptionHint.Saying("Success is assured.", -2), null));
    }

    /// <summary>The battle with the witches; victory leads to the lair.</summary>
    private static void Fight(CardContext c)
    {
        // Two random group sizes for RunBattle. Victory records an event and leads to card 153,
        // the lair.
        int firstRoll = c.Random(4) + 3, secondRoll = c.Random(5) + 3;
        switch (c.RunBattle(101, -1, 41, 3, secondRoll, 39, 4, firstRoll, -1, 0, 0))
        {
            case 0:
                Card.ShowPicture(c, ThwartedPicture);
                c.Screen.Text(1, TextFrame.OnPicture);
                c.Events.Create(-2, c.Here, 95, 2, 0, 99, 0, 336, 0, 4);
                c.Next = TheLair;
                break;
            case 1:
            case 2:
                c.DropAway();
                Card.ShowPicture(c, DefeatPicture);
                c.Screen.Text(2, TextFrame.OnPicture);
                c.State.CurrentLocation = -1;
                c.Next = 12;
                break;
            // Result 3 adds item loss and an hour but does not clear CurrentLocation. Result 4
            // also sets attribute 6 to 0 and clears the location.
            case 3:
                c.DropAway();
                c.LoseItems(-2);
                Card.ShowPicture(c, DefeatPicture);
                c.Screen.Text(3, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = 12;
                break;
            case 4:
                c.DropAway();
                c.SetAttribute(-2, 6, 0);
                c.LoseItems(-2);
                Card.ShowPicture(c, DefeatPicture);
                c.Screen.Text(4, TextFrame.OnPicture);
                c.PassHours(1);
                c.State.CurrentLocation = -1;
                c.Next = 12;
                break;
        }
    }

    /// <summary>Odds of the disguise: the chosen member's skill.</summary>
    private static OptionHint DisguiseChance(CardContext c)
    {
        int best = c.Variables.Chosen[0];
        // The hint's chance is the chosen member's skill 15 value itself, with no scaling or
        // clamp.
        return OptionHint.ChanceOf(c.Skill(best, 15), best);
    }

    /// <summary>Joins the witches in disguise; if found out, the fight follows.</summary>
    private static void JoinTheDance(CardContext c, int chance)
    {
        // A roll at or below the chance lets the party reach the lair unfought. Failure goes to
        // the same battle as option 0.
        if (c.Random(100) <= chance)
        {
            Card.ShowPicture(c, 306);
            c.Screen.Text(5, TextFrame.OnPicture);
            Card.ShowPicture(c, ThwartedPicture);
            c.Screen.Text(1, TextFrame.OnPicture);
            c.Next = TheLair;
        }
        else
        {
            Card.ShowPicture(c, 307);
            c.Screen.Text(6, TextFrame.OnPicture);
            Fight(c);
        }
    }

    /// <summary>Calls on a saint; without help the fight follows.</summary>
    private static void CallASaint(CardContext c)
    {
        int r = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 leaves this card's state as it was.
        if (r == -1)
        {
            return;
        }
        if (r == 0)
        {
            Card.ShowPicture(c, DefeatPicture);
            c.Screen.Text(9, TextFrame.OnPicture);
            Fight(c);
        }
        else
        {
            Card.ShowPicture(c, ThwartedPicture);
            // The success text depends on which menu slot was used: slot 1 shows text 7 and any
            // other shows 8.
            c.Screen.Text(c.MenuSlot == 1 ? 7 : 8, TextFrame.OnPicture);
            c.Next = TheLair;
        }
    }
}

/// <summary>Card 157 -- the contest of maidens chosen for the dragon.</summary>
public sealed class DragonsMaidenContest : Card
{
    public const int CardNumber = 157;

    private const int Picture = 237;
    private const int StakePicture = 53;
    private const int DragonQuest = 4;
    private const int TheSacrifice = 162;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = CardNumber;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2);

        // A random value is written to a fact before anything else.
        int flip = c.Random(2);
        c.Events.Update(-1, -1, 28, 1, flip, 4, EventUpdate.Set);
        // If fact 5 of set 4 already holds anywhere, play is redirected to card 161 and the menu
        // below is skipped. Otherwise the event is created, so only the first visit offers the
        // contest.
        if (c.Events.FactAnywhere(4, 5))
        {
            c.Next = 161;
        }
        else
        {
            c.Events.Create(-2, c.Here, 0, 28, 5, 0, 0, 26280, 0, 4);
        }

        // With at most one able woman, option 1 is hidden. Otherwise the woman highest in
        // attribute 5 is stored in Chosen slot 0 for ChooseOurOwn.
        if (c.AbleWomen() <= 1)
        {
            menu[1] = OptionState.Hidden;
        }
        else
        {
            c.PartyMaxAttributeOfWomen(5);
            c.Variables.Chosen[0] = (byte)c.BestMember;
        }
        c.NameToSlot(6, c.DragonDetail(), 0);
        c.NameToSlot(6, c.DragonDetail(), 1);
        c.SetCardItems();
        c.SetCardSaints(37, 66);
        menu[3] = c.SaintsUsable();
        // Returns before showing the menu when the fact check above redirected play.
        if (c.Next != CardNumber)
        {
            return c.Next;
        }
        // Four entries: accept the sacrifice (card 162 after three hours), put forward the party's
        // own candidate, lose items and leave, or pray. Option 3's visibility comes from
        // SaintsUsable.
        return menu.Run(
            new MenuLine(() =>
            {
                Card.ShowPicture(c, StakePicture);
                c.Screen.Text(1, TextFrame.OnPicture);
                c.PassHours(3);
                c.Next = TheSacrifice;
            }, OptionHint.Saying("Success is assured.", -2), null),
            new MenuLine(() => ChooseOurOwn(c), OptionHint.Saying("You can always encounter the unknown", -2), null),
            new MenuLine(() =>
            {
                c.LoseItems(-2);
                Card.ShowPicture(c, 177);
                c.Screen.Text(8, TextFrame.OnPicture);
                Card.ShowPicture(c, Picture);
                c.Screen.Text(9, TextFrame.OnPicture);
                c.PassHours(2);
                c.Next = 12;
            }, OptionHint.Saying("You can always encounter the unknown", -2), null),
            new MenuLine(() => PrayForHelp(c), OptionHint.Saying("Select a person and a saint.", -2), c.SaintPopupHint));
    }

    /// <summary>Puts forward the party's own candidate; a battle follows.</summary>
    private static void ChooseOurOwn(CardContext c)
    {
        // Reads the candidate that Run stored. This is reached only when option 1 was shown, which
        // requires at least two able women.
        int young = c.Variables.Chosen[0];
        Card.ShowPicture(c, StakePicture);
        c.Screen.Text(2, TextFrame.OnPicture);
        c.SetAttribute((sbyte)young, 0, 1);
        Card.ShowPicture(c, Picture);
        c.Screen.Text(3, TextFrame.OnPicture);
        int firstRoll = c.Random(4) + 3, secondRoll = c.Random(5) + 3;
        switch (c.RunBattle(99, -1, 11, 2, secondRoll, 4, 2, firstRoll, -1, 0, 0))
        {
            case 0:
                // On victory Chosen slot 0 is replaced by the member best in attribute 4, then a
                // fact is set to 1 with EventUpdate.Set.
                c.PartyMaxAttribute(4);
                c.Variables.Chosen[0] = (byte)c.BestMember;
                c.PassHours(1);
                Card.ShowPicture(c, 21);
                c.Screen.Text(4, TextFrame.OnPicture);
                c.Events.Update(-1, -1, 28, 6, 1, 4, EventUpdate.Set);
                c.Next = 12;
                break;
            case 1:
            case 2:
                Card.ShowPicture(c, 224);
                c.Screen.Text(5, TextFrame.OnPicture);
                Card.ShowPicture(c, 121);
                c.Screen.Text(6, TextFrame.OnPicture);
                // On a partial loss the candidate in Chosen slot 0 is deleted and one of the
                // members who fled leaves as well.
                c.DeleteMember(c.Variables.Chosen[0]);
                c.OneOfTheAwayLeaves();
                c.PassHours(2);
                c.Next = 12;
                break;
            case 3:
            case 4:
                Card.ShowPicture(c, 224);
                c.Screen.Text(7, TextFrame.OnPicture);
                Card.ShowPicture(c, 177);
                c.Screen.Text(6, TextFrame.OnPicture);
                c.PassHours(2);
                // On a full defeat the candidate is deleted and the party also loses its items.
                c.DeleteMember(c.Variables.Chosen[0]);
                c.PassHours(0);
                c.LoseItems(-2);
                c.Next = 12;
                break;
        }
    }

    /// <summary>Prays to a saint for help.</summary>
    private static void PrayForHelp(CardContext c)
    {
        int r = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (r == -1)
        {
            return;
        }
        // Menu slot 0 names saint 37 and slot 1 names saint 66, the same pair given to
        // SetCardSaints, into name slot 2 for the text.
        switch (c.MenuSlot)
        {
            case 0: c.NameToSlot(1, 37, 2); break;
            case 1: c.NameToSlot(1, 66, 2); break;
        }
        // Any nonzero result moves on to the sacrifice card 162. A result of 0 shows a text and
        // stays on this card.
        if (r != 0)
        {
            Card.ShowPicture(c, StakePicture);
            c.Screen.Text(10, TextFrame.OnPicture);
            c.Next = TheSacrifice;
        }
        else
        {
            c.Screen.Text(11, TextFrame.OnPicture);
            c.PassHours(0);
            c.Next = CardNumber;
        }
    }
}

/// <summary>Card 159 -- the dwarf at the dragon's door.</summary>
public sealed class DwarfAtTheDragonsDoor : Card
{
    public const int CardNumber = 159;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, 237);
        c.Next = CardNumber;
        c.NameToSlot(6, c.DragonDetail(), 1);
        c.Screen.Text(0, TextFrame.OnPicture);
        // The same fact value decides the dwarf's answer. At 3 or more the party is sent on to
        // card 153. Below 3 the location is cleared and play exits to card 12.
        if (c.Events.FactValueAnywhere(4, 6) >= 3)
        {
            c.Screen.Text(2, TextFrame.OnPicture);
            c.Next = 153;
        }
        else
        {
            c.Screen.Text(1, TextFrame.OnPicture);
            c.State.CurrentLocation = -1;
            c.Next = 12;
        }
        return c.Next;
    }
}
