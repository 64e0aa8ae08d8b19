namespace Jalleren.Core.Battles;

/// <summary>
/// How a battle stands or ended; the battle file keeps it as a word (variables offset 5856) and
/// the cards read it as a number. The numbers are those the result texts name (0 victory,
/// 2 retreat, 3 defeat, 4 surrender, 5 all dead, 8 leave) and the cards test (2, 3 and 4 lose a
/// mine); <see cref="Running"/> takes the 1 that names no end, and the pit and the timed exit the
/// two numbers left, in this order.
/// </summary>
public enum BattleResult
{
    Won = 0,
    Running = 1,
    Fled = 2,
    Lost = 3,
    Surrendered = 4,
    AllDown = 5,
    FellIntoPit = 6,
    TimedExit = 7,
    LeftBeforeFight = 8,
}
