/*
 * Grants Virtue, Endurance and GiveReward(3) after the seal breaks. It raises reputation in the
 * city nearest the party's map position and records an event at the current place. It then marks
 * the site abandoned, so arriving there later opens card 317.
 */
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>The seal breaks: rewards, and the site is left behind.</summary>
public sealed class FirstSealBroken : Card
{
    private const int Picture = 151;

    public override int Number => 332;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.AddSkill(-2, Skill.Virtue, 3);
        c.AddAttribute(-2, Attribute.Endurance, 99);
        c.GiveReward(3);
        c.AdjustReputation(c.NearestCity(c.State.MapPosition.X, c.State.MapPosition.Y), 25, 50);
        c.Events.Create(-2, c.Here, 0, 28, 1, 0, 0, 9999, 0, 1);
        c.Screen.Text(0);
        SabbatAftermath.MarkTheSiteAbandoned(c);
        // 12 is the value SabbatAftermath names WorldMap.
        return 12;
    }

    /// <summary>The abandoned site: text and end.</summary>
    internal static MenuLine[] DormantOptions(CardContext c) =>
        CardMenu.FirstTextAndEndTable(c, "Success is assured.", false);
}
