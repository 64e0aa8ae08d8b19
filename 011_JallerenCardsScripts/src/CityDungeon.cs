/*
 * Runs the prison cell card. Run resets the options, restores or clears the escape progress and
 * lets a fellow prisoner join, then loops RunCell until a choice moves the party to another card.
 * Stay wraps every menu action and turns a choice that leaves Next at this card into Redraw, so
 * the cell menu is drawn again after each failed or time-passing attempt. _state holds the guards'
 * watchfulness (0, 1, 2) plus a court state 3, and it picks the saints, the option flags and the
 * lock odds. _tunnel holds digging progress, and both survive a trip to the magistrate card
 * through MapPosition.
 */
using System;
using Jalleren.Core.Economy;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

public sealed class CityDungeon : Card
{
    public const int CardNumber = 13;
    private const int Picture = 41;
    private const int CellPicture = 41;
    private const int BeatenPicture = 279;
    private const int CreepPicture = 30;
    private const int TowerPicture = 32;
    private const int StreetPicture = 55;
    private const int TunnelPicture = 16;
    private const int SeducePicture = 29;
    private const int CourtPicture = 289;
    private const int ChasePicture = 46;
    private const int SideStreet = 9;
    private const int SideStreetAtNight = 10;
    private const int CitySquare = 18;
    private const int CitySquareAtNight = 25;
    private const int Chase = 122;
    private const int Magistrate = 131;
    private const int Execution = 140;
    private const int Lockpicks = 64;
    private const int Rope = 15;
    private const int PotionUsed = 99;
    private const int FellowPrisoner = 77;

    /// <summary>
    /// Sentinel used in place of this card's number when a choice keeps the party in the cell;
    /// int.MinValue differs from every card number used here, so Run can tell it from a real
    /// destination.
    /// </summary>
    private const int Redraw = int.MinValue;

    /// <summary>
    /// One state per menu slot, 0 to 8. Only Run sets slots 0 to 4 to Enabled, so once RunCell or a
    /// failed lock attempt changes them, they stay that way until the next visit.
    /// </summary>
    private readonly OptionState[] _flags = new OptionState[9];

    /// <summary>
    /// 0 at first, then 1 and 2 as failures pile up (see TheGuardsGrowWatchful and DigATunnel); 3
    /// once a prayer in state 1 moves the party to the court.
    /// </summary>
    private int _state;
    /// <summary>
    /// Digging progress: an escape happens once it exceeds 95, and several failures reset it to 0.
    /// </summary>
    private int _tunnel;
    /// <summary>
    /// The picture ReturnToTheCell shows; it starts as the cell and becomes the court picture in
    /// state 3.
    /// </summary>
    private int _picture;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        c.PlayMusic(22);
        _picture = CellPicture;
        Show(c, _picture);
        foreach (ref var flag in _flags.AsSpan()) flag = OptionState.Enabled;
        c.StandingSeen = c.HereQuery(0);
        c.LoseItems(-2);
        c.Variables.Money[0] = Money.From(0, 0, 1);

        // Coming back from the magistrate restores the progress FaceTheMagistrate saved in
        // MapPosition; any other arrival starts a fresh imprisonment.
        if (c.State.PreviousCard == Magistrate)
        {
            _state = c.State.MapPosition.X;
            _tunnel = c.State.MapPosition.Y;
        }
        else
        {
            _state = 0;
            _tunnel = 0;
        }

        // Without lockpicks the lock slot is set to Shown instead of Enabled, the same state a
        // failed lock attempt leaves.
        if (c.CountItems(-2, Lockpicks) == 0) _flags[0] = OptionState.Shown;
        if (c.AbleWomen() == 0) _flags[3] = OptionState.Hidden;

        // A fellow prisoner held here joins only while fewer than four members are present, and
        // the joining member goes into Chosen[0] before the text is shown.
        if (c.PresentCount() < 4 && c.EventAtHere(FellowPrisoner))
        {
            var partyIndex = c.EventType(c.Events.Find(FellowPrisoner, -1, c.Here));
            if (partyIndex != -1)
            {
                c.Variables.Chosen[0] = c.CharacterJoins(partyIndex);
                Show(c, _picture);
                c.Screen.Text(18, TextFrame.BlankPage);
            }
        }

        int chosen;
        // Each Redraw runs RunCell again, which reapplies the flags and saints for the current
        // state; any other result is the next card and is returned.
        while ((chosen = RunCell(c)) == Redraw)
        {
        }
        return chosen;
    }

    /// <summary>
    /// Sets the saints and flags for _state, then builds the menu with one Stay-wrapped action per
    /// slot. Next is set to this card before the menu runs, so an action that picks no destination
    /// leaves it there for Stay to turn into Redraw.
    /// </summary>
    private int RunCell(CardContext c)
    {
        c.SetCardItems([PotionUsed]);
        switch (_state)
        {
            case 0:
                // Only the fourth saint changes with the state, and Pray branches on the slot of
                // the saint invoked.
                c.SetCardSaints([14, 35, 108, 114]);
                _flags[6] = c.SaintsUsable();
                _flags[8] = c.ItemsUsable();
                break;
            case 1:
            case 3:
                c.SetCardSaints([14, 35, 108, 87]);
                _flags[6] = c.SaintsUsable();
                _flags[1] = OptionState.Hidden;
                _flags[3] = OptionState.Hidden;
                _flags[8] = c.ItemsUsable();
                break;
            case 2:
                c.SetCardSaints([14, 35, 108, 80]);
                // At the highest watchfulness, slots 0 to 4 (lock, climb, dig, charm, magistrate)
                // and the potion are hidden, leaving rest, prayer and waiting.
                for (var i = 0; i <= 4; i++) _flags[i] = OptionState.Hidden;
                _flags[6] = c.SaintsUsable();
                _flags[8] = OptionState.Hidden;
                break;
        }

        var menu = Menu(c, _state, true);
        // _flags are copied after Enable, so they decide each slot's final state.
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8);
        for (var i = 0; i < _flags.Length; i++) menu[i] = _flags[i];
        c.Next = Number;
        return menu.Run(
            Stay(c, chance => PickTheLock(c, chance), () => LockChance(c)),
            Stay(c, chance => ClimbOut(c, chance), () => ClimbChance(c)),
            Stay(c, () => DigATunnel(c), () => OptionHint.Say("Success may take some time")),
            Stay(c, chance => CharmTheJailer(c, chance), () => CharmChance(c)),
            Stay(c, () => FaceTheMagistrate(c), OptionHint.Saying("No risk.")),
            Stay(c, () => Rest(c), OptionHint.Saying("No risk.")),
            Stay(c, _ => Pray(c), OptionHint.Saying("Select a person and a saint."),
                 () => SaintChance(c)),
            Stay(c, () => WaitForTheRound(c), () => OptionHint.Say("No risk.", c.Leader)),
            Stay(c, _ => DrinkThePotion(c), OptionHint.Saying("Select a person and a potion."),
                 () => OptionHint.ChanceOf(100, c.MenuMember)));
    }

    /// <summary>
    /// Wraps an action without arguments; a Next still equal to this card after it runs becomes
    /// Redraw.
    /// </summary>
    private static MenuLine Stay(CardContext c, Action act, Func<OptionHint>? hint) =>
        new(
            () =>
            {
                act();
                if (c.Next == CardNumber) c.Next = Redraw;
            },
            hint);

    /// <summary>
    /// Same wrapping for actions that take a chance value from the menu, with an optional popup
    /// hint.
    /// </summary>
    private static MenuLine Stay(CardContext c, Action<int> act, Func<OptionHint>? hint,
        Func<OptionHint>? popup = null) =>
        new(
            chance =>
            {
                act(chance);
                if (c.Next == CardNumber) c.Next = Redraw;
            },
            hint, popup);

    private void ReturnToTheCell(CardContext c) => ShowPicture(c, _picture);

    /// <summary>
    /// 0 becomes 1; every other state, including the court state 3, becomes 2.
    /// </summary>
    private void TheGuardsGrowWatchful() => _state = _state == 0 ? 1 : 2;

    /// <summary>
    /// Picks the member with the best skill 14 and stores them in Chosen[0]. With skill 30 the
    /// chance is 30 in state 0, 80 in state 1 and -20, clamped to 0, in state 3; state 2 gives 0.
    /// The result is capped at 99.
    /// </summary>
    private OptionHint LockChance(CardContext c)
    {
        c.PartyMaxSkill(14);
        var member = c.BestMember;
        c.Variables.Chosen[0] = member;
        var chance = _state switch
        {
            0 => c.Skill(member, 14),
            1 => c.Skill(member, 14) + 50,
            3 => c.Skill(member, 14) - 50,
            _ => 0,
        };
        return OptionHint.ChanceOf(Math.Clamp(chance, 0, 99), member);
    }

    private void PickTheLock(CardContext c, int chance)
    {
        c.PartyMaxSkill(14);
        var member = c.BestMember;
        c.Variables.Chosen[0] = member;
        // A roll above the chance fails. Failure costs the lockpicks and a beating, raises
        // watchfulness and wipes the tunnel.
        if (c.Random(100) > chance)
        {
            ShowPicture(c, BeatenPicture);
            c.Screen.Text(5, TextFrame.OnPicture);
            ReturnToTheCell(c);
            c.Injure(-2, 0, 1, 20);
            c.PassHours(3);
            c.RemoveItemStack(-2, Lockpicks);
            _flags[0] = OptionState.Shown;
            c.PracticeSkill(member, 14, 0, SideStreetAtNight, 0);
            TheGuardsGrowWatchful();
            _tunnel = 0;
            c.Next = Number;
        }
        else
        {
            // Success leads straight into the guard fight, which sets the next card.
            c.PracticeSkill(member, 14, 1, SideStreetAtNight, 0);
            c.PassHours(1);
            c.AddItem(-2, 7);
            ShowPicture(c, CreepPicture);
            c.Screen.Text(6, TextFrame.OnPicture);
            FightTheGuards(c);
        }
    }

    /// <summary>
    /// The chance is a third of the best sum of attributes 2 and 1, so a sum of 90 gives 30,
    /// clamped to 0 to 100.
    /// </summary>
    private static OptionHint ClimbChance(CardContext c)
    {
        c.PartyMaxAttributeSum(2, 1);
        var member = c.BestMember;
        c.Variables.Chosen[0] = member;
        return OptionHint.ChanceOf(Math.Clamp(c.BestValue / 3, 0, 100), member);
    }

    private void ClimbOut(CardContext c, int chance)
    {
        c.PassHours(1);
        // Reads the member ClimbChance stored in Chosen[0] instead of searching again.
        var member = c.Variables.Chosen[0];
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, TowerPicture);
            c.Screen.Text(10, TextFrame.OnPicture);
            c.PracticeSkill(member, Rope, 1, SideStreetAtNight, 0);
            c.AddItem(-2, Rope);
            c.Next = Chase;
        }
        else
        {
            ShowPicture(c, CellPicture);
            c.Screen.Text(11, TextFrame.OnPicture);
            ReturnToTheCell(c);
            c.PracticeSkill(member, Rope, 0, SideStreetAtNight, 0);
            _tunnel = 0;
            TheGuardsGrowWatchful();
            c.Next = Number;
        }
    }

    /// <summary>
    /// Each attempt takes twelve hours. After hour 12, Random(9) equal to 1 sends the party to
    /// execution before any digging. Progress grows by 50 in the court state, otherwise by
    /// Random(6) + 12. Escape is checked before capture, so the dig that passes 95 is never caught.
    /// In the court state the first dig reaches 50 and risks capture only if Random(100) is below
    /// 12; the second reaches 100 and escapes.
    /// </summary>
    private void DigATunnel(CardContext c)
    {
        c.PassHours(12);
        if (c.State.Date.Hour > 12 && c.Random(9) == 1)
        {
            ShowPicture(c, BeatenPicture);
            c.Screen.Text(TunnelPicture, TextFrame.OnPicture);
            c.Next = Execution;
            return;
        }
        _tunnel += _state == 3 ? 50 : c.Random(6) + 12;
        if (_tunnel > 95)
        {
            ShowPicture(c, StreetPicture);
            c.Screen.Text(12, TextFrame.OnPicture);
            c.AdjustReputation(c.Here, -1, -6);
            c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
        }
        else if (c.Random(100) < _tunnel / 4)
        {
            ShowPicture(c, BeatenPicture);
            c.Screen.Text(13, TextFrame.OnPicture);
            ReturnToTheCell(c);
            c.Injure(-2, 0, 1, 20);
            _tunnel = 0;
            // Capture raises 0 to 1 and 1 to 2; the court state 3 drops to 2.
            _state = _state == 3 ? 2 : _state + 1;
            c.Next = Number;
        }
        else
        {
            // Numbers[0] carries the progress into text 22.
            c.Variables.Numbers[0] = _tunnel;
            ShowPicture(c, TunnelPicture);
            c.Screen.Text(22, TextFrame.OnPicture);
            ReturnToTheCell(c);
        }
    }

    /// <summary>
    /// The chance is the best attribute 5 among the party's women, credited to BestMember.
    /// </summary>
    private static OptionHint CharmChance(CardContext c) =>
        OptionHint.ChanceOf(c.PartyMaxAttributeOfWomen(5), c.BestMember);

    private void CharmTheJailer(CardContext c, int chance)
    {
        c.PartyMaxAttributeOfWomen(5);
        var member = c.BestMember;
        c.Variables.Chosen[0] = member;
        // Success takes 48 hours, leaves by a side street and lowers the member's skill 9 by an
        // ImproveRoll of its current value. Failure takes two hours and, unlike the other
        // attempts, leaves _state and _tunnel as they are.
        if (c.Random(100) <= chance)
        {
            c.PassHours(48);
            ShowPicture(c, SeducePicture);
            c.Screen.Text(14, TextFrame.OnPicture);
            c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
            c.PracticeSkill(member, SideStreetAtNight, 1, SideStreetAtNight, 0);
            c.AddSkill(member, 9, -c.ImproveRoll(c.Skill(member, 9), 2, 6));
        }
        else
        {
            c.PassHours(2);
            ShowPicture(c, BeatenPicture);
            c.Screen.Text(15, TextFrame.OnPicture);
            ReturnToTheCell(c);
            c.PracticeSkill(member, SideStreetAtNight, 0, SideStreetAtNight, 0);
            c.Next = Number;
        }
    }

    private void FaceTheMagistrate(CardContext c)
    {
        c.PassHours(3);
        // Saves the state and progress so Run can restore them when the party returns with
        // PreviousCard equal to Magistrate.
        c.State.MapPosition = new MapPosition(_state, _tunnel);
        c.Next = Magistrate;
    }

    private void Rest(CardContext c)
    {
        // Attribute 6 rises by Random(10) + 12 in the court state and Random(10) + 2 elsewhere.
        // Twelve hours then pass with an execution risk after hour 12, here when Random(10) is 1.
        c.AddAttribute(-2, 6, _state == 3 ? c.Random(10) + 12 : c.Random(10) + 2);
        ShowPicture(c, CourtPicture);
        c.Screen.Text(17, TextFrame.OnPicture);
        c.PassHours(12);
        if (c.State.Date.Hour > 12 && c.Random(10) == 1)
        {
            ShowPicture(c, BeatenPicture);
            c.Screen.Text(TunnelPicture, TextFrame.OnPicture);
            c.Next = Execution;
        }
        else
        {
            ReturnToTheCell(c);
            c.Next = Number;
        }
    }

    /// <summary>
    /// The hint for the chosen member and saint slot gives a low-to-high chance range instead of a
    /// single percentage.
    /// </summary>
    private static OptionHint SaintChance(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        var saint = c.CardSaints[c.MenuEntrySlot];
        var low = c.SaintChanceLow(c.MenuMember, saint);
        return OptionHint.Say(c.ChanceText(low, c.SaintChanceHigh(c.MenuMember, saint)));
    }

    private void Pray(CardContext c)
    {
        // An outcome of -1 returns at once with no time passing. An outcome of 0 costs six hours
        // in all and keeps the party in the cell. Any other outcome acts on the saint's slot.
        var outcome = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (outcome == -1) return;
        c.PassHours(3);
        if (outcome == 0)
        {
            ShowPicture(c, CellPicture);
            c.Screen.Text(23, TextFrame.OnPicture);
            ReturnToTheCell(c);
            c.PassHours(3);
            c.Next = Number;
            return;
        }
        c.NameToSlot(1, c.CardSaints[c.MenuEntrySlot]);
        switch (c.MenuSlot)
        {
            case 0:
                ShowPicture(c, StreetPicture);
                c.Screen.Text(7, TextFrame.OnPicture);
                // Halves the purse in pfennigs and rebuilds it with 240 and 12 as unit sizes: 1000
                // becomes 500, which is From(2, 1, 8).
                long half = c.State.Party.Purse.TotalPfennigs >> 1;
                c.State.Party.Purse = Money.From((int)(half / 240), (int)(half % 240 / 12), (int)(half % 12));
                c.Next = c.IsDaylight ? CitySquare : CitySquareAtNight;
                break;
            case 1:
            case 2:
                ShowPicture(c, StreetPicture);
                c.Screen.Text(19, TextFrame.OnPicture);
                c.AdjustReputation(c.Here, -1, -8);
                c.Next = c.IsDaylight ? CitySquare : CitySquareAtNight;
                break;
            case 3:
                // In state 1 the party is not freed but moved to the court, which sets _state to 3
                // and makes the court the picture ReturnToTheCell shows. In state 3 nothing
                // happens, and Next stays this card.
                switch (_state)
                {
                    case 0:
                        ShowPicture(c, TowerPicture);
                        c.Screen.Text(20, TextFrame.OnPicture);
                        c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
                        break;
                    case 1:
                        _picture = CourtPicture;
                        ShowPicture(c, _picture);
                        c.Screen.Text(3, TextFrame.OnPicture);
                        _state = 3;
                        break;
                    case 2:
                        ShowPicture(c, StreetPicture);
                        c.Screen.Text(21, TextFrame.OnPicture);
                        c.AdjustReputation(c.Here, 2, 7);
                        c.Next = c.IsDaylight ? CitySquare : CitySquareAtNight;
                        break;
                }
                break;
        }
    }

    private static void WaitForTheRound(CardContext c)
    {
        // Waits until hour 13; Random(100) at most 11 means execution, otherwise the cell is
        // redrawn.
        c.WaitUntilHour(13);
        if (c.Random(100) <= 11)
        {
            ShowPicture(c, BeatenPicture);
            c.Screen.Text(TunnelPicture, TextFrame.OnPicture);
            c.Next = Execution;
        }
        else
        {
            c.Next = CardNumber;
        }
    }

    /// <summary>
    /// Uses up one potion, adds the rope item and goes straight to the guard fight, as a picked
    /// lock does.
    /// </summary>
    private void DrinkThePotion(CardContext c)
    {
        c.PassHours(1);
        c.TakeItem(-2, PotionUsed);
        c.AddItem(-2, Rope);
        ShowPicture(c, CreepPicture);
        c.Screen.Text(24, TextFrame.OnPicture);
        FightTheGuards(c);
    }

    /// <summary>
    /// Rolls the guards: Random(3) + 1 of them, swords Random(5) + 4, and lore Random(3) + 1 plus a
    /// quarter of the party's lore level, so level 8 adds 2. Results 0 to 2 escape to the chase
    /// card; 3 and 4 return the party to the cell, injured and without items.
    /// </summary>
    private void FightTheGuards(CardContext c)
    {
        var guardCount = c.Random(3) + 1;
        var guardSwords = c.Random(5) + 4;
        var guardLore = c.Random(3) + c.PartyLoreLevel() / 4 + 1;
        var result = c.RunBattle(8, c.Here + 111,
            [3, guardLore, guardSwords, 0, guardCount, 1, -1, 3, 0]);
        switch (result)
        {
            case 0:
            case 1:
            case 2:
                c.PassHours(2);
                ShowPicture(c, ChasePicture);
                c.Screen.Text(8, TextFrame.OnPicture);
                c.Next = Chase;
                break;
            case 3:
            case 4:
                c.ReportAway();
                c.PassHours(2);
                ShowPicture(c, CellPicture);
                c.Screen.Text(9, TextFrame.OnPicture);
                ReturnToTheCell(c);
                c.LoseItems(-2);
                c.Injure(-2, 0, 1, 20);
                c.Next = Number;
                break;
        }
    }
}
