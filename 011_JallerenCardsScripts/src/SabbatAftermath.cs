using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// What the innocents-at-the-feast branches do when the party leaves: back to the world
/// map, and the site marked abandoned.
/// </summary>
internal static class SabbatAftermath
{
    public const int WorldMap = 12;
    public const int AbandonedSite = 317;
    public const int Overwhelmed = 334;
    public const int FightPicture = 160;
    public const int VictoryPicture = 146;
    private const int OintmentPicture = 149;

    /// <summary>
    /// Marks the site before leaving so the next arrival opens card 317.
    /// </summary>
    public static void LeaveTheSite(CardContext c)
    {
        MarkTheSiteAbandoned(c);
        c.Next = WorldMap;
    }

    public static void MarkTheSiteAbandoned(CardContext c)
    {
        var place = c.HerePlace;
        // With no place here, nothing is marked, but LeaveTheSite still sends the party to the
        // world map.
        if (place is not null) place.ArrivalCard = AbandonedSite;
    }

    /// <summary>True once the scene's own event is finished, win or lose.</summary>
    public static bool Over(CardContext c) => c.Next is WorldMap or Overwhelmed;

    /// <summary>The ointment between two battles.</summary>
    public static void OfferTheOintment(CardContext c, int offerBlock, int escapeBlock, int escapeLine, int scenePicture, System.Func<int, OptionHint> hint, params int[] lines)
    {
        var state = new OptionState[20];
        // Each entry in lines must be below 20, or the array index throws
        // IndexOutOfRangeException.
        foreach (int line in lines) state[line] = OptionState.Enabled;
        c.Screen.ShowPicture(PictureNames.Of(OintmentPicture));
        if (c.Screen.Choose(offerBlock, state, hint) != escapeLine)
        {
            c.Screen.ShowPicture(PictureNames.Of(scenePicture));
            return;
        }
        c.Screen.Text(escapeBlock);
        // Sets Next to the world map, so Over becomes true and the caller's remaining waves are
        // skipped.
        LeaveTheSite(c);
        // Fact 9, looked up anywhere, lightens the penalty to -1 Virtue and -10 Endurance.
        if (c.Events.FactAnywhere(1, 9))
        {
            c.AddSkill(-2, Skill.Virtue, -1);
            c.AddAttribute(-2, Attribute.Endurance, -10);
        }
        else
        {
            c.AddSkill(-2, Skill.Virtue, -2);
            c.AddAttribute(-2, Attribute.Endurance, -25);
        }
    }
}
