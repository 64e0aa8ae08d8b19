/*
 * Three location cards: a grove with a night form and a day form, and a slum district. Each Run
 * plays music where it has any, shows its picture, builds a ten-line menu and enables only some
 * lines. It then sets c.Next to its own number, so any option that leaves c.Next alone shows the
 * same card again. The two grove cards hand off to each other after time passes, choosing by
 * c.IsDaylight, so the party lands on the form that fits the new hour. The slum card offers
 * waiting, rumours, sneaking and cheap lodging, and sends the party to encounter or ambush cards
 * on failed rolls or location events.
 */
using Jalleren.Core.Time;
using Jalleren.Core.Events;
using Jalleren.Core.Economy;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

public sealed class GroveAtNight_CityG06 : Card
{
    public const int CardNumber = 34;
    private const int Picture = 48;
    private const int Music = 29;
    private const int GroveByDay = 33;
    private const int MainStreet = 6;
    private const int MainStreetAtNight = 8;
    private const int SideStreet = 9;
    private const int SideStreetAtNight = 10;
    private const int Dawn = 5;
    public override int Number => CardNumber;
    public override int Run(CardContext c) { c.PlayMusic(Music); Show(c, Picture); var menu = Menu(c, 0); menu.Enable(0, 1, 2, 8, 9); c.Next = Number; return menu.Run(
        new MenuLine(() => { c.Screen.Text(1); c.PassHours(1); c.Next = ThisGrove(c); }, () => OptionHint.ChanceOf(100, c.Leader)),
        new MenuLine(() => { c.Screen.Text(2); c.PassHours(3); c.Next = ThisGrove(c); }, () => OptionHint.Say("Success is assured.", c.Leader)),
        new MenuLine(() => { c.Screen.Text(3); c.Variables.Numbers[0] = TimeOfDay.HoursUntil(c.State.Date.Hour, Dawn); c.PassHours(c.Variables.Numbers[0]); c.AdjustReputation(c.Here, -1, -1); Card.ShowPicture(c, Picture); c.Screen.Text(5); c.Next = GroveByDay; }, () => OptionHint.ChanceOf(100, c.Leader)),
        new MenuLine(() => { c.PassHours(0); }),
        new MenuLine(() => { c.PassHours(0); }, () => OptionHint.Say("Success is assured.", c.Leader)),
        new MenuLine(() => { c.PassHours(0); }),
        new MenuLine(() => { c.PassHours(0); }, () => OptionHint.ChanceOf(100, c.Leader)),
        new MenuLine(() => { c.PassHours(0); }, () => OptionHint.ChanceOf(100, c.Leader)),
        new MenuLine(() => { c.PassHours(1); c.Next = c.IsDaylight ? MainStreet : MainStreetAtNight; }, () => OptionHint.ChanceOf(100, c.Leader)),
        new MenuLine(() => { c.PassHours(1); c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight; }, () => OptionHint.ChanceOf(100, c.Leader)));
    }
    /// <summary>
    /// Called after hours pass: a daylight hour moves the party to the day grove, otherwise this
    /// card shows again.
    /// </summary>
    private static int ThisGrove(CardContext c) => c.IsDaylight ? GroveByDay : CardNumber;
}

public sealed class GroveByDay_CityG05 : Card
{
    public const int CardNumber = 33;
    private const int Picture = 47;
    private const int Music = 23;
    private const int GroveAtNight = 34;
    private const int MainStreet = 6;
    private const int MainStreetAtNight = 8;
    private const int SideStreet = 9;
    private const int SideStreetAtNight = 10;
    private const int CannotEnter = 98;
    private const int Nightfall = 18;
    public override int Number => CardNumber;
    public override int Run(CardContext c) { c.PlayMusic(Music); Show(c, Picture); var menu = Menu(c, 0); menu.Enable(0, 1, 2, 8, 9); c.Next = Number; return menu.Run(
        new MenuLine(() => { c.Screen.Text(1); c.PassHours(1); c.Next = ThisGrove(c); }),
        new MenuLine(() => { c.Screen.Text(2); c.PassHours(3); c.Next = ThisGrove(c); }),
        new MenuLine(() => { var skip = HoursUntilNightfall(c) + 1; c.Screen.Text(3); c.PassHours(skip); if (skip >= 8) { c.Variables.Numbers[0] = skip; c.Screen.Text(4); } c.Next = ThisGrove(c); }),
        new MenuLine(() => { c.PassHours(0); }),
        new MenuLine(() => { c.PassHours(0); }, () => OptionHint.Say("Success is assured.", c.Leader)),
        new MenuLine(() => { c.PassHours(0); c.Next = CannotEnter; }),
        new MenuLine(() => { c.PassHours(0); c.Next = CannotEnter; }, () => OptionHint.ChanceOf(100, c.Leader)),
        new MenuLine(() => { c.PassHours(0); c.Next = CannotEnter; }, () => OptionHint.ChanceOf(100, c.Leader)),
        new MenuLine(() => { c.PassHours(1); c.Next = c.IsDaylight ? MainStreet : MainStreetAtNight; }),
        new MenuLine(() => { c.PassHours(1); c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight; }));
    }
    private static int ThisGrove(CardContext c) => c.IsDaylight ? CardNumber : GroveAtNight;
    private static int HoursUntilNightfall(CardContext c) => TimeOfDay.HoursUntil(c.State.Date.Hour, Nightfall);
}

public sealed class SlumDistrict_SlumD00 : Card
{
    public const int CardNumber = 35;
    private const int Picture = 273;
    private const int CityOutskirts = 4;
    private const int SideStreet = 9;
    private const int SideStreetAtNight = 10;
    private const int NightEncounter = 36;
    private const int Rumours = 102;
    private const int Ambush = 181;
    private const int Disturbance = 82;
    private const int Mishap = 81;
    private const int Dawn = 5;
    private const int Stealth = 15;
    private const int Streetwise = 16;
    public override int Number => CardNumber;
    public override int Run(CardContext c) { Show(c, Picture); c.Variables.Money[0] = Money.From(0, 0, c.HereQuery(2) <= 5 ? 1 : 2); var menu = Menu(c, 0); menu.Enable(0, 1, 8, 9); c.Next = Number; return menu.Run(
        new MenuLine(() => { c.Screen.Text(5, TextFrame.BlankPage); c.PassHours(1); c.Next = CardNumber; }),
        new MenuLine(() => { c.PassHours(c.HereQuery(2) / 2); c.State.SavedCard = CardNumber; c.Next = Rumours; }),
        new MenuLine(() => LeaveForOutskirts(c)),
        new MenuLine(() => LeaveForOutskirts(c)),
        new MenuLine(() => LeaveForOutskirts(c)),
        new MenuLine(() => LeaveForOutskirts(c)),
        new MenuLine(() => LeaveForOutskirts(c)),
        new MenuLine(chance => SneakThroughTheSlum(c, chance), () => SneakChance(c)),
        new MenuLine(() => LiveCheaply(c), OptionHint.Saying("You can always encounter the unknown", -2)),
        new MenuLine(() => { c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight; }));
    }
    private static void LeaveForOutskirts(CardContext c) { c.Screen.Text(0); c.PassHours(0); c.Next = CityOutskirts; }
    /// <summary>
    /// Caps the wait at 8 when dawn is more than 11 hours off: 14 gives 8, while 6 stays 6.
    /// </summary>
    private static int HoursUntilDawn(CardContext c) { var hours = TimeOfDay.HoursUntil(c.State.Date.Hour, Dawn); return hours > 11 ? 8 : hours; }
    /// <summary>
    /// Half the party's best combined Stealth and Streetwise, so 70 gives 35.
    /// </summary>
    private static OptionHint SneakChance(CardContext c) => OptionHint.ChanceOf(c.PartyMaxSkillSum(Stealth, Streetwise) / 2, -2);
    /// <summary>
    /// A roll at or under chance waits until dawn unseen. On a failed roll the encounter threshold
    /// is 100 minus the best Streetwise, with Streetwise halved first in daylight: Streetwise 40
    /// gives 60 at night and 80 by day. A roll at or under that threshold sends the party to
    /// NightEncounter after Random(3) hours. Otherwise reputation drops and the party waits until
    /// dawn with text 6. Both paths that avoid the encounter return to this card.
    /// </summary>
    private static void SneakThroughTheSlum(CardContext c, int chance) { int divisor = 1; if (c.Random(100) <= chance) { var until = HoursUntilDawn(c); c.Screen.Text(1, TextFrame.BlankPage); c.PassHours(until); c.PracticeSkill(-2, Streetwise, 7, SideStreetAtNight); } else { if (c.IsDaylight) divisor = 2; if (-(c.PartyMaxSkill(Streetwise) / divisor - 100) >= c.Random(100)) { c.PassHours(c.Random(3)); c.State.SavedCard = CardNumber; c.PracticeSkill(-2, Streetwise, 0, SideStreetAtNight, -1); c.Next = NightEncounter; return; } c.AdjustReputation(c.Here, -1, -2); var until = HoursUntilDawn(c); c.Screen.Text(6, TextFrame.BlankPage); c.PassHours(until); c.PracticeSkill(-2, Streetwise, 0, SideStreetAtNight); } c.Next = CardNumber; }
    /// <summary>
    /// Spends a third of location value 2 in hours, picks text 2 or 3 by the parity of location
    /// value 33, then camps. A Disturbance event here diverts to NightEncounter after Random(2)+2
    /// hours. Otherwise a Mishap event leads to Ambush, and with neither event the party stays
    /// here.
    /// </summary>
    private static void LiveCheaply(CardContext c) { c.PassHours(c.HereQuery(2) / 3); c.Screen.Text(c.HereQuery(33) % 2 != 0 ? 2 : 3); c.PracticeSkill(-2, Streetwise, 7, SideStreetAtNight); c.Camp(3); if (c.EventAtHere(Disturbance)) { c.PassHours(c.Random(2) + 2); c.Screen.Text(7); c.State.SavedCard = CardNumber; c.Next = NightEncounter; return; } c.Next = c.EventAtHere(Mishap) ? Ambush : CardNumber; }
}
