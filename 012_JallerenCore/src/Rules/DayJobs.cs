// Written without the original's data: its trades and their pay are not in the tree; these are plain choices.
using Jalleren.Core.Characters;

namespace Jalleren.Core.Rules;

/// <summary>
/// The work a member can take by the day while the party stays at an inn: one trade for each of
/// the skills a town pays for, the pay a fifth of the skill in pfennigs.
/// </summary>
public static class DayJobs
{
    /// <summary>The trades and the skill each one is paid for.</summary>
    private static readonly (Skill Skill, string Trade)[] Trades =
    [
        (Skill.Healing, "a barber-surgeon"), (Skill.Artifice, "an artisan"), (Skill.ReadWrite, "a scribe"),
        (Skill.SpeakLatin, "a clerk"), (Skill.Alchemy, "an apothecary's help"), (Skill.Religion, "a sexton"),
        (Skill.Riding, "a groom"), (Skill.Streetwise, "a porter"), (Skill.SpeakCommon, "a servant"),
    ];

    /// <summary>The best-paid trade for a member: the pfennigs a day, and the trade's name.</summary>
    public static (int Gain, string Detail) Best(GameState s, int member)
    {
        var c = s.Party.Slot(member);
        var best = Trades.MaxBy(t => c[t.Skill]);
        return (c[best.Skill] / 5, best.Trade);
    }
}
