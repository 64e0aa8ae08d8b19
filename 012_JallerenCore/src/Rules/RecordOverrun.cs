using Jalleren.Core.Characters;

namespace Jalleren.Core.Rules;

/// <summary>
/// The hero place's records, addressed as an actor past the party. The status is read off the first
/// party member's image. The skills are kept in the battle file's variables.
/// </summary>
public static class RecordOverrun {
    /// <summary>
    /// The actor index that addresses the hero place's records.
    /// </summary>
    public const int PlaceRecord = 20;

    /// <summary>
    /// The first skill kept for the hero place.
    /// </summary>
    private const int FirstPlaceSkill = 4;

    /// <summary>
    /// The skill past the last one kept for the hero place.
    /// </summary>
    private const int PlaceSkillEnd = 17;

    /// <summary>
    /// The battle-file variable that holds the first kept skill.
    /// </summary>
    private const int FirstVariable = 5749;

    /// <summary>
    /// Whether an actor is past the party members.
    /// </summary>
    public static bool Outside(int who) => who >= 5;

    /// <summary>
    /// The hero place's status: the second character of the first member's image, or 0.
    /// </summary>
    public static int Status(GameState s, int who) {
        if (who != PlaceRecord) {
            return 0;
        }

        string image = s.Party.Slot(0).Image;
        // The char is cut to its low 8 bits. An image of 0 or 1 characters gives 0.
        return image.Length <= 1 ? 0 : (byte)image[1];
    }

    /// <summary>
    /// A kept skill of the hero place, or 0 when there is none or no battle file.
    /// </summary>
    public static int Skill(GameState s, int who, int skill) {
        int index = PlaceIndex(who, skill);
        // The value is stored as a byte and read as an sbyte, so 200 reads back as -56.
        return index < 0 || s.BattleFile is not { } file ? 0 : (sbyte)file.Variables[FirstVariable + index];
    }

    /// <summary>
    /// Store a kept skill of the hero place, creating the battle file if there is none.
    /// </summary>
    public static void SetSkill(GameState s, int who, int skill, int value) {
        if (PlaceIndex(who, skill) is var index and >= 0) {
            // The battle file is created only for an index in range.
            s.BattleFile ??= new();
            s.BattleFile.Variables[FirstVariable + index] = (byte)value;
        }
    }

    /// <summary>
    /// Skills 4 to 16 map to indexes 0 to 12, that is variables 5749 to 5761. Any other actor or
    /// skill gives -1.
    /// </summary>
    private static int PlaceIndex(int who, int skill) => who == PlaceRecord && skill >= FirstPlaceSkill && skill < PlaceSkillEnd ? skill - FirstPlaceSkill : -1;
}
