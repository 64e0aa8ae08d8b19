/*
 * Runs the university by day and night. It derives a stone level from HereQuery(33) and a price
 * from the location rating HereQuery(2), then offers five scholarly searches along with waiting
 * and street exits. Each failed search costs hours and reputation, closes its option for the
 * visit, and records a UniversityTried event for that option. On later visits EventTypeAtHere
 * reads that event to show the option as Shown. At night every search is only Shown and the menu
 * starts at entry 1. Chances come from SaintsChance or ScholarChance, which are evaluated both for
 * the hint and again inside the action.
 */
using System;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

public sealed class University_Unive00 : Card
{
    public const int CardNumber = 49;

    // Picture IDs: 290 = exterior; 190 = library; 197 = alchemists' room; 353 = frustrated search; 244 = possible merchant.
    private const int Picture = 290;
    private const int LibraryPicture = 190;
    private const int AlchemistsPicture = 197;
    private const int FrustratedSearchPicture = 353;
    private const int MerchantPicture = 244;
    private const int UniversityTried = 78;

    private const int SaintsLine = 0;
    private const int FormulasLine = 1;
    private const int StoneLine = 2;
    private const int MaterialsLine = 3;
    private const int TeacherLine = 4;
    private const int Learn = 57;
    private const int AlchemistShop = 83;
    private const int MainStreet = 6;
    private const int MainStreetAtNight = 8;
    private const int SideStreet = 9;
    private const int SideStreetAtNight = 10;
    private const int TeacherOffer = 40;

    private CardMenu _menu;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        c.PlayMusic(15);
        Show(c, Picture);

        c.Variables.Chosen[0] = c.Leader;

        // Addition binds tighter than &, so this computes ((q + 7) & 15) + 14, which always lies
        // in 14–29. For example, q = 10 gives 17 & 15 = 1, so the level is 15.
        var level = (c.HereQuery(33) + 7 & 0x0f) + 14;
        c.Variables.Numbers[0] = level;
        // The stone's price is rating × level × 4, cast to short. Rating 5 at level 15 costs 300.
        c.Variables.Money[0] = Money.From(0, (short)(c.HereQuery(2) * level * 4));

        var state = new OptionState[TeacherLine + 1];
        Array.Fill(state, OptionState.Enabled);

        // If the purse cannot cover the price, the stone option is only Shown.
        if (c.State.Party.Purse < c.Variables.Money[0])
            state[StoneLine] = OptionState.Shown;

        // A search that failed earlier and still has its UniversityTried event here is Shown
        // instead of Enabled.
        for (var line = SaintsLine; line <= TeacherLine; line++)
            if (c.EventTypeAtHere(UniversityTried, line))
                state[line] = OptionState.Shown;

        var start = 0;

        // At night, every search becomes Shown whatever the checks above found.
        if (!c.IsDaylight)
        {
            start = 1;
            Array.Fill(state, OptionState.Shown);
        }

        _menu = Menu(c, start);
        _menu.Enable([0, 1, 2, 3, 4, 8, 9]);
        _menu[0] = state[SaintsLine];
        _menu[1] = state[FormulasLine];
        _menu[2] = state[StoneLine];
        _menu[3] = state[MaterialsLine];
        _menu[4] = state[TeacherLine];

        c.Next = Number;

        return _menu.Run(
        [
            Round(c, () => AskAboutSaints(c, SaintsChance(c).Chance), () => SaintsChance(c)),
            Round(c, () => AskAboutFormulas(c, ScholarChance(c).Chance), () => ScholarChance(c)),
            Round(c, () => ImproveTheStone(c, ScholarChance(c).Chance), () => ScholarChance(c)),
            Round(c, () => FindMaterials(c, ScholarChance(c).Chance), () => ScholarChance(c)),
            Round(c, () => FindTeachers(c, ScholarChance(c).Chance), () => ScholarChance(c)),
            Round(c, () => c.PassHours(0), OptionHint.Saying("Success is assured.", -2)),
            Round(c, () => c.Next = c.IsDaylight ? MainStreet : MainStreetAtNight,
                OptionHint.Saying("Success is assured.", -2)),
            Round(c, () => c.PassHours(0), () => OptionHint.ChanceOf(100, c.Leader)),
            Round(c, () => c.Next = c.IsDaylight ? MainStreet : MainStreetAtNight,
                OptionHint.Saying("Success is assured.", -2)),
            Round(c, () => c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight,
                OptionHint.Saying("Success is assured.", -2)),
        ]);
    }

    /// <summary>
    /// Chosen[0] is set to the leader before every action, so each text names the leader.
    /// </summary>
    private static MenuLine Round(CardContext c, Action action, Func<OptionHint> hint) =>
        new(() =>
        {
            c.Variables.Chosen[0] = c.Leader;
            action();
        }, hint);

    private void CloseLine(int line) => _menu[line] = OptionState.Shown;

    /// <summary>
    /// A failed search costs two hours, records the tried event for the option with 168 as its
    /// duration argument, and lowers reputation here by 1.
    /// </summary>
    private void SearchFailed(CardContext c, int line)
    {
        c.PassHours(2);
        c.EventHere(UniversityTried, line, 168);
        c.AdjustReputation(c.Here, -1);
    }

    private static OptionHint SaintsChance(CardContext c)
    {
        var mythicHistory = c.PartyMaxSkill(8);
        var charisma = c.PartyMaxAttribute(4);
        var intelligence = c.PartyMaxAttribute(3);
        var reputation = c.PartyGet(4) / 10;
        var scholarship = c.PartyMaxSkill(11);
        // Party bests plus reputation/10, plus 20, divided by 4 and clamped to 0–99. Values of 30,
        // 40, 50, 5 and 35 give 180 / 4 = 45.
        var chance = Math.Clamp((mythicHistory + charisma + intelligence + reputation + scholarship + 20) / 4, 0, 99);

        return OptionHint.ChanceOf(chance, c.Leader);
    }

    private void AskAboutSaints(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.PassHours(1);
            ShowPicture(c, LibraryPicture);
            c.Screen.Text(3, TextFrame.OnPicture);
            ShowPicture(c, Picture);
            c.PassHours(0);
            // SavedCard lets the Learn card return here afterwards.
            c.State.SavedCard = CardNumber;
            c.Next = Learn;
            return;
        }

        SearchFailed(c, SaintsLine);
        ShowPicture(c, LibraryPicture);
        c.Screen.Text(2, TextFrame.OnPicture);
        ShowPicture(c, Picture);
        CloseLine(SaintsLine);
        c.Next = CardNumber;
    }

    // Formulas, the Philosophers' Stone, chemicals and masters all use the same average.
    private static OptionHint ScholarChance(CardContext c)
    {
        var intelligence = c.Attribute(-1, 3);
        var mythicHistory = c.PartyMaxSkill(7);
        var scholarship = c.Skill(-1, 11);
        var reputation = c.PartyGet(4) / 10;
        var charisma = c.Attribute(-1, 4);
        // This uses the same formula as SaintsChance, but intelligence, scholarship and charisma
        // come from Attribute(-1,…) and Skill(-1,…) rather than party maxima, and the best skill
        // is 7 instead of 8.
        var chance = Math.Clamp((intelligence + mythicHistory + scholarship + reputation + charisma + 20) / 4, 0, 99);

        return OptionHint.ChanceOf(chance, c.Leader);
    }

    private void AskAboutFormulas(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.PassHours(1);
            ShowPicture(c, AlchemistsPicture);
            c.Screen.Text(4, TextFrame.OnPicture);
            ShowPicture(c, Picture);
            c.State.SavedCard = CardNumber;
            c.Next = AlchemistShop;
            return;
        }

        // A behaviour flag decides whether the failure is recorded against the formulas option or
        // the saints option. Either way, the formulas option is closed for this visit.
        SearchFailed(c, c.State.Behaviour.FixUniversityFormulasTried ? FormulasLine : SaintsLine);
        ShowPicture(c, FrustratedSearchPicture);
        c.Screen.Text(5, TextFrame.OnPicture);
        ShowPicture(c, Picture);
        CloseLine(FormulasLine);
        c.Next = CardNumber;
    }

    private void ImproveTheStone(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.PassHours(1);

            // The stone is raised to the level and paid for only when party value 6 is below the
            // level. Otherwise the search succeeds but text 7 is shown and nothing is paid. In
            // every case the stone option closes.
            if (c.PartyGet(6) < c.Variables.Numbers[0])
            {
                c.State.Party.PhilosophersStone = c.Variables.Numbers[0];
                c.State.Party.Purse = c.State.Party.Purse.Subtract(c.Variables.Money[0]);
                ShowPicture(c, AlchemistsPicture);
                c.Screen.Text(6, TextFrame.OnPicture);
                ShowPicture(c, Picture);
            }
            else
            {
                ShowPicture(c, FrustratedSearchPicture);
                c.Screen.Text(7, TextFrame.OnPicture);
                ShowPicture(c, Picture);
            }
        }
        else
        {
            SearchFailed(c, StoneLine);
            // A failed roll shows text 7 without the picture changes used in the success branches.
            c.Screen.Text(7, TextFrame.OnPicture);
        }

        CloseLine(StoneLine);
        c.Next = CardNumber;
    }

    private void FindMaterials(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.PassHours(1);
            ShowPicture(c, AlchemistsPicture);
            c.Screen.Text(8, TextFrame.OnPicture);
            ShowPicture(c, Picture);
            // A success opens bartering with -1, the limit 1024 and the label "University".
            c.Barter(-1, 1024L, "University");
        }
        else
        {
            // These are the same steps that SearchFailed performs for the materials option.
            c.PassHours(2);
            c.EventHere(UniversityTried, MaterialsLine, 168);
            c.AdjustReputation(c.Here, -1);
            CloseLine(MaterialsLine);
            ShowPicture(c, FrustratedSearchPicture);
            c.Screen.Text(9, TextFrame.OnPicture);
            ShowPicture(c, Picture);
        }

        c.Next = CardNumber;
    }

    private void FindTeachers(CardContext c, int chance)
    {
        // This option succeeds only when the roll is strictly below the chance, while the other
        // searches accept an equal roll.
        if (c.Random(100) < chance)
        {
            c.PassHours(1);

            // The cast applies to the query result before %, so the value lies in 45–59. For
            // example, 20 % 15 + 45 = 50.
            var event200 = (ushort)c.HereQuery(33) % 15 + 45;

            // Five offers are created under that value, each with its own first number (7, 8, 11,
            // 12, 13) and amount (90, 70, 50, 50, 110). All use 168 for the same argument position
            // as the tried events.
            c.Events.Create(-2, c.Here, event200, TeacherOffer, 7, 90, 0, 168, 0, 0);
            c.Events.Create(-2, c.Here, event200, TeacherOffer, 8, 70, 0, 168, 0, 0);
            c.Events.Create(-2, c.Here, event200, TeacherOffer, 11, 50, 0, 168, 0, 0);
            c.Events.Create(-2, c.Here, event200, TeacherOffer, 12, 50, 0, 168, 0, 0);
            c.Events.Create(-2, c.Here, event200, TeacherOffer, 13, 110, 0, 168, 0, 0);

            ShowPicture(c, MerchantPicture);
            c.Screen.Text(10, TextFrame.OnPicture);
        }
        else
        {
            c.PassHours(2);
            c.EventHere(UniversityTried, TeacherLine, 168);
            c.AdjustReputation(c.Here, -1);
            CloseLine(TeacherLine);
            ShowPicture(c, FrustratedSearchPicture);
            c.Screen.Text(11, TextFrame.OnPicture);
        }

        ShowPicture(c, Picture);
        c.Next = CardNumber;
    }
}
