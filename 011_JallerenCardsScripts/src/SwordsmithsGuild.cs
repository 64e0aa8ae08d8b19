/*
 * Runs the swordsmiths' guild scene as a menu whose options open according to bits of
 * politics-quest facts stored for this place. Run sets option states from those facts, reads
 * standing and loads the card items. It then gives menu.Run one MenuLine per slot: shop, gossip,
 * audience, an accusation that spends an evidence item, and two attempts on party skills 15 and
 * 16. The quest actions record facts, pass time and set c.Next, mostly through StreetCard.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Events;
using Jalleren.Core.Time;
using System;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 79 — the swordsmiths' guild, with gossip, audience, and accusation paths.</summary>
public sealed class SwordsmithsGuild : Card
{
    const int Guild = 4, PoliticsQuest = 2, FactKind = 28;
    const int MainPicture = 78, SneakPicture = 347, CityStreets = 23;

    /// <summary>
    /// Indexed by (location value 33 + 4) % 7, guarded to 0..6 where used; 120 fills two slots, and
    /// 120, 121, 124 and 127 are also items the night blacksmith card hands out.
    /// </summary>
    static readonly int[] EvidenceForSecret = { 120, 121, 120, 124, 126, 127, 128 };

    public override int Number => 79;

    static int Fact(CardContext c, int type) => unchecked((sbyte)c.Events.FactValue(PoliticsQuest, type, c.Here));
    static void NoteFact(CardContext c, int type) => c.Events.Update(-2, c.Here, FactKind, type, 4, 2, EventUpdate.Set);
    /// <summary>
    /// Card 79 is this card, so by day the street choice returns here; at night it goes to 80.
    /// </summary>
    static int StreetCard(CardContext c) => c.IsDaylight ? 79 : 80;

    void VisitTheShop(CardContext c)
    {
        c.OpenShop(2, null, 255, 1024);
        Card.ShowPicture(c, MainPicture);
        c.PassHours(1);
        c.Next = StreetCard(c);
    }

    public override int Run(CardContext c)
    {
        Show(c, MainPicture);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 4, 5, 6);
        // Without the quest, options 1, 3, 4 and 5 are hidden and the fact checks are skipped.
        if (!c.Events.QuestAt(PoliticsQuest, c.Here)) { menu[1] = menu[3] = menu[4] = menu[5] = OptionState.Hidden; }
        else
        {
            if ((Fact(c, 3) & 4) != 0) { menu[1] = OptionState.Shown; }
            if ((Fact(c, 4) & 4) != 0) { menu[2] = OptionState.Shown; }
            if ((Fact(c, 5) & 4) != 0) { menu[4] = menu[5] = OptionState.Shown; }
            // Option 3 is not in the Enable list, so only fact 9's bit 4 makes it selectable.
            if ((Fact(c, 9) & 4) != 0) { menu[3] = OptionState.Enabled; }
            // Runs after the fact checks, so a street fact of 4 hides options 4 and 5 even when
            // fact 5 would show them.
            if (c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == 4) { menu[4] = menu[5] = OptionState.Hidden; }
        }
        c.Support[0] = c.SideOf(4);
        int standing = c.LocationQuery(c.Here, 0);
        c.SetCardItems(95, 101, 97, 102);
        if (menu[5] == OptionState.Enabled) { menu[5] = c.ItemsUsable(); }
        return menu.Run(
            new MenuLine(_ => VisitTheShop(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(chance =>
            {
                // Chance is the lesser of leader attributes 4 + 3 and skill 10 + standing, clamped
                // to 0..99.
                c.Variables.Chosen[0] = c.Leader;
                int roll = c.Random(100);
                c.Support[0] = c.SideOf(4);
                if (roll < chance)
                {
                    // roll < chance keeps the margin at least 1, so this never divides by zero;
                    // margin 50 gives 100 / 50 = 2 hours, margin 1 gives 100, capped at 4.
                    chance -= roll; c.PassHours(Math.Min(4, 100 / chance));
                    // With street fact 4, texts 22 and 2 show; otherwise fact 8's bit 4 chooses
                    // between text 1 and the day's secret, text 13 + (location value 33 + 4) % 7,
                    // which also records fact 9.
                    if (c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == 4) { c.Screen.Text(22, TextFrame.BlankPage); c.Screen.Text(2, TextFrame.OnPicture); }
                    else if ((Fact(c, 8) & 4) == 0) { c.Screen.Text(1, TextFrame.BlankPage); }
                    else { int day = (c.LocationQuery(c.Here, 33) + 4) % 7; if (day >= 0 && day <= 6) { c.Screen.Text(13 + day, TextFrame.BlankPage); } NoteFact(c, 9); c.PracticeSkill(c.Leader, 10, 7, 10, 0); }
                }
                else { c.PracticeSkill(c.Leader, 10, 0, 10, 0); c.PassHours(2); c.Screen.Text(1, TextFrame.BlankPage); }
                menu[1] = OptionState.Shown; NoteFact(c, 3);
            }, () => new OptionHint(Math.Clamp(Math.Min(c.Attribute(c.Leader, 4) + c.Attribute(c.Leader, 3), c.Skill(c.Leader, 10) + standing), 0, 99), "", c.Leader)),
            new MenuLine(chance =>
            {
                // Chance is standing + leader skill 10 + attribute 5, clamped to 1..99, unless
                // street fact 4 with suitor -1 gives a fixed hint.
                menu[2] = OptionState.Shown; NoteFact(c, 4);
                // Without street fact 4, success also needs a nonzero suitor and leads to card 106
                // with GuildCode 4; failure waits half the hours until 19, at most 3.
                if (c.Events.QuestAt(PoliticsQuest, c.Here))
                {
                    if (c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == 4)
                    {
                        int suitor = c.Events.FactValue(PoliticsQuest, 0, c.Here);
                        // With street fact 4, a suitor of 0 goes to card 116 and -1 to 121; any
                        // other value shows texts 22 and 3.
                        if (suitor == 0) { c.GuildCode = 0; c.SavedCard = CityStreets; c.Next = 116; return; }
                        if (suitor == -1) { c.GuildCode = 0; c.SavedCard = CityStreets; c.Next = 121; return; }
                        c.Screen.Text(22, TextFrame.BlankPage); c.Screen.Text(3, TextFrame.BlankPage);
                        c.PassHours(1); c.Next = StreetCard(c);
                    }
                    else if (c.Succeeds(chance) && c.Events.FactValue(PoliticsQuest, 0, c.Here) != 0)
                    { c.PracticeSkill(c.Leader, 10, 1, 6, 0); c.PassHours(2); c.GuildCode = Guild; c.SavedCard = StreetCard(c); c.Next = 106; }
                    else { c.PracticeSkill(c.Leader, 10, 0, 6, 0); c.Screen.Text(3, TextFrame.BlankPage); c.PassHours(Math.Min(TimeOfDay.HoursUntil(c.State.Date.Hour, 19) / 2, 3)); c.Next = StreetCard(c); }
                }
                else
                {
                    // % binds before + and -, and the ushort cast keeps the remainder 0..14, so
                    // money is location value 5 moved by -5..+9; e.g. 100 and 37 give 102, and -1
                    // reads as 65535, remainder 0.
                    int money = c.HereQuery(5) + ((ushort)c.HereQuery(33)) % 15 - 5;
                    // Created only when no type-40 event exists here, so repeat visits add none.
                    if (!c.EventTypeAtHere(40, 0)) { c.Events.Create(-2, c.Here, money, 40, 0, 50, 0, 168, 0, 0); }
                    c.Variables.Money[0] = Money.From(0, 0, c.Random(120));
                    c.PassHours(1); c.Screen.Text(CityStreets, TextFrame.OnPicture); c.Next = CityStreets;
                }
            }, () => c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == 4 && c.Events.FactValue(PoliticsQuest, 0, c.Here) == -1
                ? OptionHint.Say("Success is assured.", -2)
                : new OptionHint(Math.Clamp(c.HereQuery(0) + c.Skill(c.Leader, 10) + c.Attribute(c.Leader, 5), 1, 99), "", c.Leader)),
            new MenuLine(chance =>
            {
                // -5 has every bit set but the 4 bit. Chance: attribute 5 + twice skill 10 +
                // standing, and the same sum again when fact 8 has bit 4 and the party holds the
                // day's item; e.g. 20 + 30 + 5 = 55, doubled 110, clamped to 99.
                c.Events.Update(-2, c.Here, FactKind, 8, -5, 2, EventUpdate.And);
                c.Events.Update(-2, c.Here, FactKind, 9, -5, 2, EventUpdate.And);
                // The day's item is taken before the roll, so it is spent on failure too.
                int az = (c.LocationQuery(c.Here, 33) + 4) % 7; if (az >= 0 && az <= 6) { c.TakeItem(-2, EvidenceForSecret[az]); }
                if (c.Succeeds(chance))
                {
                    c.PracticeSkill(c.Leader, 10, 7, 10, 0); c.Support[0] = c.Random(3) - 1; c.SetSide(4, c.Support[0]);
                    c.Screen.Text(11, TextFrame.OnPicture); standing--; c.LocationSet(c.Here, 0, standing);
                    c.PassHours(3); c.Next = CityStreets;
                }
                else { c.PracticeSkill(c.Leader, 10, 0, 10, 0); c.Screen.Text(12, TextFrame.OnPicture); c.PassHours(3); c.Next = CityStreets; NoteFact(c, 4); }
            }, () => { c.Variables.Chosen[0] = c.Leader; return new OptionHint(Math.Clamp(c.Attribute(c.Leader, 5) + (c.Skill(c.Leader, 10) << 1) + c.HereQuery(0) + ((Fact(c, 8) & 4) == 0 ? 0 : ((((c.LocationQuery(c.Here, 33) + 4) % 7) is { } day && day >= 0 && day <= 6 && c.CountItems(-2, EvidenceForSecret[day]) != 0) ? c.Attribute(c.Leader, 5) + (c.Skill(c.Leader, 10) << 1) + c.HereQuery(0) : 0)), 0, 99), "", -2); }),
            new MenuLine(chance =>
            {
                // Chance is the lower of the party minimums in skills 15 and 16; fact 5 is
                // recorded before the roll.
                int roll = c.Random(100);
                NoteFact(c, 5);
                // The sneak picture and card 95 or 108 follow when the roll exceeds chance;
                // otherwise roll * 2 <= chance picks text 4 (chance 50, roll 20), larger rolls
                // text 20.
                if (chance < roll)
                {
                    for (int b = 0; b < c.PartySize; b++) { if (c.Status(b) == CharacterStatus.Able) { c.PracticeSkill(-2, c.Skill(b, 16) > c.Skill(b, 15) ? 16 : 15, 1, 10, 0); } }
                    Card.ShowPicture(c, SneakPicture); c.Screen.Text(5, TextFrame.OnPicture); Show(c, MainPicture); c.PassHours(1);
                    c.SavedCard = CityStreets; c.Next = c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == 4 ? 95 : 108;
                }
                else
                {
                    for (int b = 0; b < c.PartySize; b++) { if (c.Status(b) == CharacterStatus.Able) { c.PracticeSkill(-2, c.Skill(b, 16) > c.Skill(b, 15) ? 16 : 15, 0, 10, 0); } }
                    c.Screen.Text(roll * 2 <= chance ? 4 : 20, TextFrame.BlankPage); c.PassHours(2); c.Next = StreetCard(c);
                }
            }, () => new OptionHint(Math.Min(c.PartyMinSkill(15), c.PartyMinSkill(16)), "", -2)),
            new MenuLine(chance =>
            {
                // Chance adds to the party minimum over skills 15 and 16 a slot bonus of 25, 30,
                // 37 or 45, the slot clamped to 0..3, then clamps to 0..99; minimum 30 at slot 2
                // gives 67.
                int roll = c.Random(100);
                NoteFact(c, 5);
                if (chance < roll)
                {
                    for (int b = 0; b < c.PartySize; b++) { if (c.Status(b) == CharacterStatus.Able) { if (c.Random(100) <= 16) { c.AddSkill(b, c.Skill(b, 16) > c.Skill(b, 15) ? 16 : 15, c.ImproveRoll(c.Skill(b, c.Skill(b, 16) > c.Skill(b, 15) ? 16 : 15), 1, 4)); } } }
                    Card.ShowPicture(c, SneakPicture); c.Screen.Text(6, TextFrame.OnPicture); Show(c, MainPicture); c.PassHours(1);
                    c.SavedCard = CityStreets; c.Next = c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == 4 ? 95 : 108;
                }
                else
                {
                    for (int b = 0; b < c.PartySize; b++) { if (c.Status(b) == CharacterStatus.Able) { if (c.Random(100) <= 8) { c.AddSkill(b, c.Skill(b, 16) > c.Skill(b, 15) ? 16 : 15, c.ImproveRoll(c.Skill(b, c.Skill(b, 16) > c.Skill(b, 15) ? 16 : 15), 1, 2)); } } }
                    // When roll * 2 <= chance, slots 0 to 3 pair pictures 20, 189, 16 and 19 with
                    // texts 7 to 10; other slots show nothing.
                    if (roll * 2 <= chance) { int which = c.MenuSlot; if (which >= 0 && which <= 3) { var art = which == 0 ? 20 : which == 1 ? 189 : which == 2 ? 16 : 19; var text = which == 0 ? 7 : which == 1 ? 8 : which == 2 ? 9 : 10; Card.ShowPicture(c, art); c.Screen.Text(text, TextFrame.OnPicture); Show(c, MainPicture); } }
                    else { c.Screen.Text(21, TextFrame.BlankPage); }
                    c.PassHours(1); c.Next = StreetCard(c);
                }
            }, OptionHint.Saying("Select a person and a potion.", -2),
            () => { c.Variables.Chosen[0] = c.MenuMember; return new OptionHint(Math.Clamp(c.PartyMinSkill(15, 16) + new[] { 25, 30, 37, 45 }[Math.Clamp(c.MenuSlot, 0, 3)], 0, 99), "", c.MenuMember); }),
            new MenuLine(_ => { c.PassHours(0); c.Next = CityStreets; }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => { c.Screen.Text(0, TextFrame.OnPicture); c.PassHours(0); c.Next = 4; }, () => new OptionHint(100, "Success is assured.", c.Leader)),
            new MenuLine(_ => { c.PassHours(0); c.Next = 4; }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.", -2)));
    }
}
