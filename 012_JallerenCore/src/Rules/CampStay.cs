using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Events;
using Jalleren.Core.Items;
using Jalleren.Core.Rules;
using Jalleren.Core.Time;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Core.Rules;

/// <summary>
/// A stay in camp or in lodging: each party member picks an activity for the
/// night, and each day passed carries the activities out, pays for the
/// lodging and may end the stay.
/// </summary>
public sealed class CampStay
{
    public CampStay(GameState s, CampPlace place, int[] teacherRows = null)
    {
        // teacherRows is kept by reference, so the caller's array is overwritten each time the
        // teachers are listed.
        _s = s;
        _teacherSkills = teacherRows ?? new int[300];
        Place = place;
        ListTeachers();
        for (int i = 0; i < 5; i++)
        {
            if (s.Party.Slot(i).IsPresent)
            {
                // The opening gain equals what Relax would set. Absent members keep 0.
                Gain[i] = s.Party.Slot(i)[Skill.Healing] / 15;
            }
        }
    }

    public CampPlace Place { get; }
    public int Days { get; set; }
    public int Risk { get; set; }
    public int DailyRisk { get; set; }
    public int ChosenTeacher { get; set; }

    /* what each member planned to do tonight, and the skill value of its
       choice (prayer gain, day's earnings, its teacher's skill) */
    public CampActivity[] Activity { get; } = new CampActivity[5];
    public int[] Gain { get; } = new int[5];
    public string[] Detail { get; } = ["", "", "", "", ""];

    private readonly GameState _s;
    private readonly int[] _teacherSkills;

    /// <summary>
    /// The skills the teachers present here can instruct, one to a row.
    /// </summary>
    public int TeacherSkill(int row) => row >= 0 && row < _teacherSkills.Length ? _teacherSkills[row] : 0;

    /// <summary>
    /// Whether a teacher is in town at all.
    /// </summary>
    public bool TeachersHere => _s.Events.At(40, _s.CurrentLocation);

    /// <summary>
    /// LIST THE TEACHERS PRESENT HERE: one row per teacher present this hour.
    /// Returns the skill each row teaches.
    /// </summary>
    public List<int> TeacherList()
    {
        var rows = new List<int>();
        int present = _s.Events.CountAt(40, _s.CurrentLocation);
        int row = 0;
        // The loop runs until as many teachers as counted here are listed. A teacher that has
        // started and is here takes the next compact slot, so the slots stay in step with rows.
        while (rows.Count < present)
        {
            row = _s.Events.Next(40, row);
            if (row == -1)
            {
                break;
            }
            if (_s.Events.HasStarted(row) && _s.Events[row].Location == _s.CurrentLocation)
            {
                _teacherSkills[rows.Count] = _s.Events[row].Type; /* the skill it teaches */
                rows.Add(_s.Events[row].Type);
            }
            // Stepping past the row found keeps the next Next from returning it again.
            row++;
        }
        return rows;
    }

    private void ListTeachers() => _ = TeacherList();

    private TimedEvent? Teacher(int skill)
    {
        // The first teacher here who teaches this skill is used.
        int r = _s.Events.Find(40, skill, _s.CurrentLocation, -1, -1, -1);
        return r == -1 ? null : _s.Events[r];
    }

    /* ---- the night's menu: what each member may do tonight ------------ */

    private Character Member(int i) => _s.Party.Slot(i);

    /// <summary>
    /// Below full strength, so strength can be regained.
    /// </summary>
    public bool CanRegainStrength(int i) =>
        Member(i)[Attribute.Strength] < Member(i).Maximum(Attribute.Strength);

    /// <summary>
    /// Below full divine favor, so prayer helps.
    /// </summary>
    public bool CanPray(int i) =>
        Member(i)[Attribute.DivineFavor] < Member(i).Maximum(Attribute.DivineFavor);

    /// <summary>
    /// Knows at least one formula.
    /// </summary>
    public bool CanDoAlchemy(int i) =>
        Member(i).Formulas.Bytes.Any(b => b != 0);

    /// <summary>
    /// Money can only be earned at an inn.
    /// </summary>
    public bool CanEarnMoney => Place == CampPlace.Inn;

    public bool CanGuard => Place == CampPlace.Wilderness;

    /// <summary>
    /// THE NIGHTLY STRENGTH GAIN
    /// </summary>
    public int StrengthGain => Math.Clamp(PartyQueries.MaxSkill(_s, 13) / 15, 1, 99);

    public void Relax(int i, IReadOnlyList<Formula> formulas)
    {
        // Every choice except alchemy first calls off any brewing, which hands its ingredients
        // back.
        Brewing.CallOff(_s, formulas, i);
        Activity[i] = CampActivity.Relax;
        Gain[i] = Member(i)[Skill.Healing] / 15;
    }

    public void RegainStrength(int i, IReadOnlyList<Formula> formulas)
    {
        // A refused choice returns before the call-off, so the earlier activity and any brewing
        // stay as they were.
        if (!CanRegainStrength(i))
        {
            return;
        }
        Brewing.CallOff(_s, formulas, i);
        Activity[i] = CampActivity.RegainStrength;
        Gain[i] = StrengthGain;
    }

    public void Pray(int i, IReadOnlyList<Formula> formulas)
    {
        if (!CanPray(i))
        {
            return;
        }
        Brewing.CallOff(_s, formulas, i);
        Activity[i] = CampActivity.Pray;
        Gain[i] = PrayerGain(i);
    }

    /// <summary>
    /// Example: Religion 30 and Virtue 30 give 60 / 12 + 1 = 6.
    /// </summary>
    private int PrayerGain(int i) => (Member(i)[Skill.Religion] + Member(i)[Skill.Virtue]) / 12 + 1;

    /// <summary>
    /// BREW POTIONS. The bench is used, then the batches brewing become the
    /// gain; with none brewing, the member's earlier choice is restored.
    /// </summary>
    public void DoAlchemy(int i, Action useBench)
    {
        if (!CanDoAlchemy(i))
        {
            return;
        }
        // The earlier choice is saved so that a bench visit that leaves nothing brewing changes
        // nothing.
        var previous = (Activity[i], Gain[i]);
        Activity[i] = CampActivity.Alchemy;
        useBench();
        PartyQueries.CardRunQuery(_s);
        Gain[i] = Brewing.BatchesBrewing(_s, i);
        if (Gain[i] == 0)
        {
            var (activity, gain) = previous;
            Activity[i] = activity;
            Gain[i] = gain;
            return;
        }
        Detail[i] = Gain[i] == 1 ? "potion" : "potions";
    }

    /// <summary>
    /// EARN MONEY AT THE INN
    /// </summary>
    public void EarnMoney(int i, IReadOnlyList<Formula> formulas)
    {
        if (!CanEarnMoney)
        {
            return;
        }
        Brewing.CallOff(_s, formulas, i);
        Activity[i] = CampActivity.EarnMoney;
        (Gain[i], Detail[i]) = DayJobs.Best(_s, i);
    }

    /// <summary>
    /// GUARD THE CAMP
    /// </summary>
    public void Guard(int i, IReadOnlyList<Formula> formulas)
    {
        if (!CanGuard)
        {
            return;
        }
        Brewing.CallOff(_s, formulas, i);
        Activity[i] = CampActivity.GuardCamp;
    }

    /// <summary>
    /// TAKE LESSONS. ChosenTeacher is the picked row.
    /// </summary>
    public void Train(int i, IReadOnlyList<Formula> formulas)
    {
        if (!TeachersHere)
        {
            return;
        }
        Brewing.CallOff(_s, formulas, i);
        Activity[i] = CampActivity.Train;
        // A teacher row outside the teachers counted here falls back to the first row.
        if (ChosenTeacher < 0 || _s.Events.CountAt(40, _s.CurrentLocation) <= ChosenTeacher)
        {
            ChosenTeacher = 0;
        }
        Gain[i] = TeacherSkill(ChosenTeacher);
        // Detail shows the teacher's fee in pfennigs, or 0 when no teacher teaches that skill
        // here.
        Detail[i] = (Teacher(Gain[i])?.Value ?? 0) + "pfs";
    }

    /* ---- the cost of sleeping, and passing the day -------------------- */

    /// <summary>
    /// What a night's lodging costs.
    /// </summary>
    public int LodgingPrice => Place switch
    {
        CampPlace.Inn => LocationRules.ServicePrice(_s, Standing, _s.City.CitySize),
        CampPlace.OtherLodging => LocationRules.ServicePrice(_s, Standing, 2),
        CampPlace.SleepingRough => 1,
        _ => 0,
    };

    /* the party's reputation at the current location */
    private int Standing => _s.CurrentLocation < 0 ? 0 : LocationRules.Reputation(_s, _s.CurrentLocation);

    /// <summary>
    /// WHAT TONIGHT'S HOUSEKEEPING COSTS
    /// </summary>
    public int DayCost()
    {
        int due = LodgingPrice;
        for (int i = 0; i < 5; i++)
        {
            if (!Member(i).IsAble)
            {
                continue;
            }
            // Earnings lower the total and lesson fees raise it, so the cost can be negative.
            // Example: lodging 12, one member earning 20 and one lesson at 5 give -3.
            due += Activity[i] switch
            {
                CampActivity.EarnMoney => -Gain[i],
                CampActivity.Train => Teacher(Gain[i])?.Value ?? 0,
                _ => 0,
            };
        }
        return due;
    }

    /// <summary>
    /// SPEND A DAY. <see cref="StayEnd.Over"/> says the stay must end.
    /// </summary>
    public StayEnd SpendDay()
    {
        int loc = _s.CurrentLocation;

        // This check comes before the day passes, so nothing is paid on that night.
        if (Place == CampPlace.OtherLodging && _s.Events.At(61, loc))
        {
            return StayEnd.Over;
        }

        if (Place == CampPlace.SleepingRough
            && _s.Random.Below(100) >= Math.Clamp(PartyQueries.MaxSkill(_s, 16) + 25, 25, 95))
        {
            _s.Events.CreateHere(82, 2);
            return StayEnd.Over;
        }

        /* AMBUSH? The first able guard is remembered. */
        if (Place == CampPlace.Wilderness && _s.Random.Below(50) + _s.Random.Below(50) <= Risk)
        {
            _s.SavedCard = -1;
            // The scan runs downward so that the lowest-numbered guard is the last one written and
            // wins. With no guard the value stays -1.
            for (int i = 4; i >= 0; i--)
            {
                if (Member(i).IsAble && Activity[i] == CampActivity.GuardCamp)
                {
                    _s.SavedCard = i;
                }
            }
            _s.Events.CreateHere(95, 2);
            return StayEnd.Over;
        }

        PassTheDay();

        // This is checked after the day has passed and been paid for.
        if (Place != CampPlace.Wilderness && _s.Events.At(81, loc))
        {
            return StayEnd.Over;
        }

        Days++;
        return StayEnd.None;
    }

    /// <summary>
    /// Called while the hours of the day pass.
    /// </summary>
    public Action<int>? Hourglass { init; get; }

    public void PassTheDay()
    {
        int cost = DayCost();
        // A cost of zero or less, or a night in the wilderness, is never blocked by the purse.
        // When the purse is short, no activity runs and no time passes.
        if (cost > 0 && Place != CampPlace.Wilderness && _s.Party.Purse < Money.FromPfennigs(cost))
        {
            _s.Messages.Show("Not Enough Money", 80);
            return;
        }

        for (int i = 0; i < 5; i++)
        {
            if (Member(i).IsAble)
            {
                DoTheActivity(i);
            }
        }
        // Lodging is paid after the activities, so the night's earnings are already in the purse.
        PayLodging();

        /* until five in the morning, a day later if that is less than nine hours off */
        int hours = TimeOfDay.HoursUntil(_s.Date.Hour, 5);
        // Less than nine hours off means a further 24 are added. Example: if HoursUntil gives 7,
        // then 31 hours pass.
        TimePassage.Advance(_s, hours < 9 ? hours + 24 : hours, Hourglass);

        /* the strength gain is recomputed, and the teachers may have moved on */
        for (int i = 0; i < 5; i++)
        {
            if (Activity[i] == CampActivity.RegainStrength)
            {
                // The gain is read again, since it follows the party's best skill at this moment.
                Gain[i] = StrengthGain;
            }
        }
        ListTeachers();
        for (int i = 0; i < 5; i++)
        {
            // A member whose teacher is gone goes back to relaxing.
            if (Activity[i] == CampActivity.Train && (!TeachersHere || Teacher(Gain[i]) == null))
            {
                Activity[i] = CampActivity.Relax;
            }
        }
    }

    private void DoTheActivity(int i)
    {
        Character c = Member(i);
        switch (Activity[i])
        {
            case CampActivity.RegainStrength:
                // Once full strength is reached the member relaxes from the next night on.
                // Endurance is restored either way.
                c[Attribute.Strength] += StrengthGain;
                if (c[Attribute.Strength] >= c.Maximum(Attribute.Strength))
                {
                    Activity[i] = CampActivity.Relax;
                }
                c[Attribute.Endurance] = c.Maximum(Attribute.Endurance);
                break;
            case CampActivity.Relax:
                c[Attribute.Endurance] = c.Maximum(Attribute.Endurance);
                break;
            case CampActivity.Pray:
                c[Attribute.DivineFavor] += PrayerGain(i);
                if (c[Attribute.DivineFavor] >= c.Maximum(Attribute.DivineFavor))
                {
                    Activity[i] = CampActivity.Relax;
                }
                break;
            case CampActivity.Alchemy:
                // Brewing takes one night only, then the member relaxes.
                Activity[i] = CampActivity.Relax;
                break;
            case CampActivity.EarnMoney:
                _s.Party.Purse = _s.Party.Purse.Add(0, 0, Gain[i]);
                break;
            case CampActivity.Train:
                TimedEvent? teacher = Teacher(Gain[i]);
                if (teacher != null)
                {
                    if (_s.Party.Purse.TotalPfennigs >= teacher.Value)
                    {
                        _s.Party.Purse = _s.Party.Purse.Subtract(0, 0, teacher.Value);
                    }
                    // Example: a teacher Extra of 60 gives 60 * 20 / 100 = 12.
                    Practice.PracticeSkill(_s, i, teacher.Type, 1, teacher.Extra * 20 / 100, -1);
                }
                break;
            case CampActivity.GuardCamp:
                break;
        }
    }

    /// <summary>
    /// PAY FOR THE NIGHT
    /// </summary>
    private void PayLodging()
    {
        int price = LodgingPrice;
        switch (Place)
        {
            case CampPlace.Inn:
            case CampPlace.OtherLodging:
                // A price the purse cannot cover goes unpaid.
                if (_s.Party.Purse.TotalPfennigs >= price)
                {
                    _s.Party.Purse = _s.Party.Purse.Subtract(0, 0, price);
                }
                break;
            case CampPlace.SleepingRough:
                if (_s.Party.Purse.TotalPfennigs >= 1)
                {
                    _s.Party.Purse = _s.Party.Purse.Subtract(0, 0, 1);
                }
                int rep = LocationRules.Query(_s, _s.CurrentLocation, 0);
                // Standing drops by 1 only while it is at -10 or more, so this alone never takes
                // it below -11.
                if (rep >= -10)
                {
                    LocationRules.Set(_s, _s.CurrentLocation, 0, rep - 1);
                }
                break;
        }
        // Risk grows only after a night in the wilderness.
        if (Place == CampPlace.Wilderness)
        {
            GrowRisk();
        }
    }

    /// <summary>
    /// Grows the risk by the daily risk less what the guards' skills take
    /// off, by 1 to 15; the risk is cleared once event 96 has started.
    /// </summary>
    public void GrowRisk()
    {
        // Once event 96 has started, the risk is cleared instead of grown.
        if (_s.Events.Started(96))
        {
            Risk = 0;
            return;
        }
        int risk = DailyRisk;
        for (int i = 0; i < 5; i++)
        {
            Character c = Member(i);
            if (!c.IsAble || Activity[i] != CampActivity.GuardCamp)
            {
                continue;
            }
            // Each able guard takes off 1 to 3 for Woodwise, 0 to 2 for Stealth, and 1 for any
            // weapon skill of 30 or more.
            risk -= c[Skill.Woodwise] >= 70 ? 3 : c[Skill.Woodwise] >= 30 ? 2 : 1;
            risk -= c[Skill.Stealth] >= 70 ? 2 : c[Skill.Stealth] >= 30 ? 1 : 0;
            Skill[] weapons =
                [
                    Skill.EdgedWeapons, Skill.Bows, Skill.FlailWeapons, Skill.Polearms,
                    Skill.ThrownWeapons, Skill.MissileDevices,
                ];
            if (weapons.Any(w => c[w] >= 30))
            {
                risk--;
            }
        }
        // Example: DailyRisk 10 and one guard with Woodwise 75, Stealth 40 and Bows 35 give 10 - 3
        // - 1 - 1 = 5. The clamp means the risk always grows by 1 to 15.
        Risk += Math.Clamp(risk, 1, 15);
    }
}
