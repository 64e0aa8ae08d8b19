/*
 * Runs the blacksmith's guild scene at night as a menu. Option states depend on stored fact bits
 * and on whether the politics quest is active here. Run draws the picture, makes this card the
 * default next card and sets each option to enabled, shown or hidden. It then gives menu.Run one
 * MenuLine per slot, each pairing an action with a hint that supplies its chance. The actions are
 * a persuasion roll that may open the shop, an audience that branches on the quest's suitor fact,
 * a party roll that can yield evidence items or else waits out the hours, and a skill-15 attempt
 * leading to card 95 or 108.
 */
using System;
using Jalleren.Core.Characters;
using Jalleren.Core.Events;
using Jalleren.Core.Time;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 76 — blacksmith's guild at night.</summary>
public sealed class BlacksmithsGuildAtNight : Card
{
    const int Guild = 2, PoliticsQuest = 2, FactKind = 28;
    const int Picture = 273, CityStreets = 23, GuildByDay = 75;

    public override int Number => 76;

    /// <summary>
    /// Reads the fact for guild 2 here and keeps only its low byte as a signed value, so a stored
    /// 255 reads as -1; callers test bit 2 of the result.
    /// </summary>
    static int Fact(CardContext c, int type) => unchecked((sbyte)c.Events.FactValue(Guild, type, c.Here));
    /// <summary>
    /// Leader attribute 5 plus half of skill 10 (integer division) plus standing, clamped to 0..90;
    /// e.g. 40 + 25/2 + 3 = 55, and a very negative standing gives 0.
    /// </summary>
    static int Persuasion(CardContext c, int standing)
        => Math.Clamp(c.Attribute(c.Leader, 5) + c.Skill(c.Leader, 10) / 2 + standing, 0, 90);

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 9);
        // These run after Enable, and the quest check below runs last, so Hidden overrides Shown.
        if ((Fact(c, 3) & 2) != 0) { menu[0] = menu[1] = OptionState.Shown; }
        if ((Fact(c, 5) & 2) != 0) { menu[3] = OptionState.Shown; }
        if (!c.Events.QuestAt(PoliticsQuest, c.Here)) { menu[1] = menu[2] = menu[3] = OptionState.Hidden; }
        else if (c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == 2 && c.Events.FactValue(PoliticsQuest, 0, c.Here) != 1)
            menu[2] = menu[3] = OptionState.Hidden;
        int standing = c.HereQuery(0);
        return menu.Run(
            new MenuLine(chance =>
            {
                // PassHours runs before IsDaylight is read, so the hour spent decides between the
                // day card and this card.
                if (c.Succeeds(chance)) { c.Screen.Text(1, TextFrame.OnPicture); c.OpenShop(0, null, 255, 1024); Card.ShowPicture(c, Picture); c.PassHours(1); c.Next = c.IsDaylight ? GuildByDay : 76; }
                else { c.PassHours(1); c.Screen.Text(2, TextFrame.BlankPage); }
                // Both outcomes record fact 3 and cost one point of standing, written back as
                // location value 0, lowering the chance of later tries.
                c.Events.Update(-2, c.Here, FactKind, 3, 2, 2, EventUpdate.Set); standing--;
                c.LocationSet(c.Here, 0, standing);
            }, () => new OptionHint(Persuasion(c, standing), "", c.Leader)),
            new MenuLine(chance =>
            {
                // The chance here is zero once fact 3 has bit 2 set, otherwise Persuasion; a
                // suitor fact of -1 or 0 leaves before any roll, and only -1 records no fact.
                int suitor = c.Events.FactValue(PoliticsQuest, 0, c.Here);
                if (suitor == -1) { c.SavedCard = CityStreets; c.GuildCode = 0; c.Next = 121; return; }
                if (suitor == 0)
                {
                    c.Events.Update(-2, c.Here, FactKind, 3, 2, 2, EventUpdate.Set);
                    c.GuildCode = 0;
                    c.SavedCard = CityStreets;
                    c.Next = 116;
                    return;
                }
                c.Events.Update(-2, c.Here, FactKind, 3, 2, 2, EventUpdate.Set);
                // Reputation drops before the roll, so it is lost on failure too.
                c.AdjustReputation(c.Here, -1, -3);
                if (c.Succeeds(chance)) { c.Screen.Text(1, TextFrame.OnPicture); c.PassHours(1); c.Next = 106; return; }
                c.PassHours(1); c.Screen.Text(2, TextFrame.BlankPage);
            }, () => c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == 2 && c.Events.FactValue(PoliticsQuest, 0, c.Here) != 1
                ? OptionHint.Say("Success is assured.", -2)
                : new OptionHint((Fact(c, 3) & 2) != 0 ? 0 : Persuasion(c, standing), "", c.Leader)),
            new MenuLine(_ =>
            {
                // Compares one roll with the sum of the party averages in skills 16 and 15; on
                // failure the party waits instead.
                if (c.Random(100) <= c.PartyAverageSkill(16) + c.PartyAverageSkill(15))
                {
                    // Picks which find this visit offers: e.g. location value 33 of 12 gives 14 %
                    // 7 = 0. A result of 6, or a negative one, matches no case and falls through
                    // to text 3.
                    int matches = (c.LocationQuery(c.Here, 33) + 2) % 7;
                    void NoteWitnessed() => c.Events.Update(-2, c.Here, FactKind, 9, 2, 2, EventUpdate.And);
                    void Witness(int reputation, int evidence, int text)
                    {
                        c.AdjustReputation(c.Here, reputation, reputation);
                        c.AddItem(-1, evidence);
                        NoteWitnessed();
                        c.Screen.Text(text, TextFrame.OnPicture); c.Next = 20;
                    }
                    // Each case also needs a second roll on Random(1000): odd for case 0, a
                    // multiple of 5 for cases 1, 4 and 5, of 10 for case 2, of 4 for case 3.
                    if (matches == 0 && c.Random(1000) % 2 != 0) { Witness(4, 120, 8); return; }
                    if (matches == 1 && c.Random(1000) % 5 == 0) { Witness(8, 121, 9); return; }
                    if (matches == 2 && c.Random(1000) % 10 == 0)
                    {
                        // Case 2 gives no item, passes matches (2) as both values and as the
                        // update mode, and shows two texts.
                        c.AdjustReputation(c.Here, 1, matches);
                        c.Events.Update(-2, c.Here, FactKind, 9, matches, matches, (EventUpdate)matches);
                        c.Screen.Text(10, TextFrame.OnPicture); c.Screen.Text(11, TextFrame.BlankPage); c.Next = 20; return;
                    }
                    if (matches == 3 && c.Random(1000) % 4 == 0)
                    {
                        c.AdjustReputation(c.Here, 4, 4); c.AddItem(-1, 124); NoteWitnessed();
                        c.Screen.Text(10, TextFrame.OnPicture); c.Screen.Text(12, TextFrame.BlankPage); c.Next = 20; return;
                    }
                    if (matches == 4 && c.Random(1000) % 5 == 0)
                    {
                        c.AdjustReputation(c.Here, 8, 8); NoteWitnessed();
                        c.Screen.Text(13, TextFrame.OnPicture); c.Next = c.PreviousCard; return;
                    }
                    if (matches == 5 && c.Random(1000) % 5 == 0) { Witness(4, 127, 14); return; }
                    c.Screen.Text(3, TextFrame.BlankPage); c.Next = c.PreviousCard; return;
                }
                // The lesser of 1 + Random(4) and the hours until hour 5, raised to 2 if below.
                int hours = Math.Clamp(Math.Min(1 + c.Random(4), TimeOfDay.HoursUntil(c.State.Date.Hour, 5)), 2, 12);
                c.Variables.Numbers[0] = hours;
                c.PassHours(hours);
                c.Screen.Text(7, TextFrame.BlankPage);
                c.Next = c.IsDaylight ? 9 : 10;
            }, OptionHint.Saying("You can always encounter the unknown", -2)),
            new MenuLine(chance =>
            {
                // Chance is the party average in skill 15, capped by the best skill 14 divided by
                // 4 when no one carries item 64; e.g. average 40, best 60, no item 64 gives 15.
                int roll = c.Random(100);
                // Fact 5 is recorded and option 3 set to Shown before the roll, so both outcomes
                // count.
                c.Events.Update(-2, c.Here, FactKind, 5, 2, 2, EventUpdate.Set); menu[3] = OptionState.Shown;
                if (roll <= chance)
                {
                    c.PracticeSkill(-2, 15, 7, 10, 0); c.PassHours(1);
                    c.SavedCard = c.IsDaylight ? GuildByDay : 76;
                    c.Screen.Text(6, TextFrame.BlankPage);
                    // SavedCard ends as CityStreets either way; street fact 2 leads to card 95
                    // with GuildCode 2, anything else to 108.
                    if (c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == 2)
                    { c.SavedCard = CityStreets; c.GuildCode = 2; c.Next = 95; }
                    else { c.SavedCard = CityStreets; c.Next = 108; }
                    return;
                }
                int average = c.PartyAverageSkill(15);
                if (c.PartyMaxSkill(14) < average)
                {
                    c.Variables.Chosen[0] = c.BestMember; c.PracticeSkill(c.BestMember, 14, 0, 10, 0);
                    c.Screen.Text(5, TextFrame.OnPicture);
                }
                else
                {
                    c.PartyMinSkill(15); c.Variables.Chosen[0] = c.BestMember; c.PracticeSkill(c.BestMember, 15, 0, 10, 0);
                    c.Screen.Text(4, TextFrame.BlankPage);
                }
                c.PassHours(2); c.Next = 20;
            }, () => new OptionHint(Math.Min(c.PartyAverageSkill(15), c.PartyMaxSkill(14) / (c.CountItems(-2, 64) == 0 ? 4 : 1)), "", -2)),
            new MenuLine(_ => { }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.", -2)),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.", -2)),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.", -2)),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.", -2)),
            new MenuLine(_ => { c.Next = CityStreets; }, OptionHint.Saying("Success is assured.", -2)));
    }
}
