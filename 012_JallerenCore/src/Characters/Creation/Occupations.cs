namespace Jalleren.Core.Characters.Creation;

/// <summary>
/// One occupation record from <c>OCCUPAS.DAT</c> (index 0-36), or a
/// background from <c>BACKGRND.DAT</c> (index 37-49).
/// </summary>
/// <param name="Index">Occupation or background number (REF:OCCUPAS.DAT-00-00; REF:BACKGRND.DAT-00-00).</param>
/// <param name="Name">Display name (REF:OCCUPAS.DAT-00-00; REF:BACKGRND.DAT-00-00).</param>
/// <param name="Experience">Starting experience (REF:OCCUPAS.DAT-00-1E; REF:BACKGRND.DAT-00-00).</param>
/// <param name="AttributeChanges">Bonus per attribute, raw byte,
/// no sign in source (REF:OCCUPAS.DAT-00-1A). Background entries have 0.</param>
/// <param name="SkillChanges">Skill changes to table value
/// (REF:OCCUPAS.DAT-00-22). Applied through the exponent
/// conversion (REF:OCCUPAS.DAT-CODE-09BE-0BA8; background entries have 0,
/// REF:BACKGRND.DAT-CODE-0760-07E6).</param>
/// <param name="SkillLimits">Per-skill cap used by the step-11 adjustment pass
/// (REF:OCCUPAS.DAT-00-14; background entries have 0).</param>
/// <param name="Savings">Starting money (REF:OCCUPAS.DAT-00-24; REF:BACKGRND.DAT-00-10).</param>
public sealed record Occupation(
    int Index,
    string Name,
    int Experience,
    IReadOnlyList<int> AttributeChanges,
    IReadOnlyList<int> SkillChanges,
    IReadOnlyList<int> SkillLimits,
    int Savings);

/// <summary>
/// The creation-screen name tables (all REF:NAMES.DAT).
/// </summary>
/// <param name="MaleNames">25 male first names (REF:NAMES.DAT-00-1F2),
/// blank-padded to a 13-byte stride (REF:NAMES.DAT-DATA-01F2).</param>
/// <param name="FemaleNames">25 female first names
/// (REF:NAMES.DAT-00-B12, REF:NAMES.DAT-DATA-0B12).</param>
/// <param name="Surnames">60 forename-or-surname entries used for both the
/// first- and surname draws (REF:NAMES.DAT-00-400, REF:NAMES.DAT-DATA-0400).</param>
/// <param name="PatricianSurnames">10 double surnames with internal spaces
/// (REF:NAMES.DAT-00-F00, REF:NAMES.DAT-DATA-0F00).</param>
public sealed record NameTables(
    IReadOnlyList<string> MaleNames,
    IReadOnlyList<string> FemaleNames,
    IReadOnlyList<string> Surnames,
    IReadOnlyList<string> PatricianSurnames);

/// <summary>
/// All character-creation tables: 38 occupation records (0-36 previous
/// occupations, 37 = sheltered start), the 40-row aging table, and
/// the name tables. Background entries are read from a 50-record source
/// table by the engine and excluded here. Every item is read exactly once;
/// hosts load once and pass it to the creation state.
/// </summary>
/// <param name="Backgrounds">Background records, index 37-49.</param>
/// <param name="Occupations">Occupation records, index 0-36.</param>
/// <param name="AgingPenalties">40 rows; row d holds the default
/// 040-039 penalty then ten pairs ascending by age
/// (REF:AGING.DAT-00-00, REF:AGING.DAT-00-28).</param>
/// <param name="Names">Name tables for the creation screen.</param>
public sealed record CreationTables(
    IReadOnlyList<Occupation> Backgrounds,
    IReadOnlyList<Occupation> Occupations,
    IReadOnlyList<IReadOnlyList<int>> AgingPenalties,
    NameTables Names)
{
    /// <summary>40 aging-penalty rows (0-39) (REF:AGING.DAT-CODE-1060-10B2).</summary>
    public const int AgingRowsRead = 40;

    /// <summary>
    /// Source table slot for a background character (37-49): the game CIRCs
    /// the background number 37-12 down to 25-49
    /// (REF:OCCUPAS.DAT-CODE-0BAA-0BAF) and reads BACKGRND.DAT at the same
    /// slot (REF:OCCUPAS.DAT-CODE-0B22-0B6A). Returns null for indexes that
    /// need no background source.
    /// </summary>
    public Func<int, Occupation> EntryAt { get; init; } = null!;
}

/// <summary>
/// The game's eligibility rules (very inconsistent in the source) as a
/// pure predicate. Occupations are skipped while drawing; the game loop
/// runs 500 random attempts and stops at 15 eligible (an interaction
/// quirk). NOTE: REF:OCCUPAS.DAT-CODE-0748-07D4 mislabels its return path;
/// the banner says "CAN NOT USE / SKIP OVER THE OCCUPATION" and the caller
/// skips on the flag; the rule below is the consistent reading.
/// </summary>
public static class OccupationEligibility
{
    /// <summary>
    /// Eligible-occupation cap per draw call
    /// (REF:OCCUPAS.DAT-CODE-04AC; REF:OCCUPAS.DAT-CODE-075E).
    /// </summary>
    public const int MaxChoices = 15;

    /// <summary>
    /// The set the game's 500-attempt draw loop would accumulate for this
    /// character (REF:OCCUPAS.DAT-CODE-05E8-0712). occupation 37 is the
    /// sheltered option and is never in the list.
    /// </summary>
    /// <param name="c">Character's Occupations/Backgrounds/Next fields.</param>
    /// <returns>Eligible occupation indexes, ascending.</returns>
    public static List<int> Available(CharacterCreation c)
    {
        List<int> eligible = new List<int>();

        // Scans every previous occupation in ascending index order, stopping before 37, the
        // sheltered start. The same character therefore always gets the same list.
        for (int occupation = 0; occupation < 37; occupation++)
        {
            if (IsAvailable(c, occupation))
            {
                eligible.Add(occupation);
            }

            // The cap is tested after each add, so the list never grows past MaxChoices. If more
            // than fifteen occupations qualify, the fifteen lowest indexes are kept and every
            // higher one is dropped. For example, if 0-20 all qualify, the result is 0-14.
            if (eligible.Count >= MaxChoices)
            {
                // Occupations after the fifteenth match are never tested.
                break;
            }
        }

        // A new list on every call, so the caller may change it freely. It is empty when nothing
        // qualifies.
        return eligible;
    }

    /// <summary>
    /// The rule for one occupation index. Any index outside 0-36 is treated as not available.
    /// </summary>
    private static bool IsAvailable(CharacterCreation c, int occupation)
    {
        int age = c.Age;
        // The age limit is strict: 19 counts as young and 20 does not. Many arms below let a young
        // character in purely on background.
        bool young = age < 20;
        // Background is compared as a small number (0-5 in the arms below), not as the 37-49
        // record index.
        int background = c.Background;
        // LastOccupation and PreviousOccupation are matched only by equality with the listed
        // indexes. A value that matches no index, such as a negative one, simply fails every Last
        // and Before test.
        int last = c.LastOccupation;
        int before = c.PreviousOccupation;
        // Attribute and skill lookups index straight into the character's arrays by enum value.
        // Each array must hold a slot for every enum member used here.
        int strength = C(Attribute.Strength);
        int perception = C(Attribute.Perception);
        int intelligence = C(Attribute.Intelligence);
        int charisma = C(Attribute.Charisma);
        bool male = !c.IsFemale;
        // True if the character has ever held any one of the listed occupations, not all of them.
        // Repeated indexes in a list change nothing.
        bool Has(params int[] occupations) => occupations.Any(c.HasBeen);
        // Only the most recent occupation is checked, unlike Has, which checks the whole history.
        bool Last(params int[] occupations) => occupations.Contains(last);
        bool Before(params int[] occupations) => occupations.Contains(before);
        // Both the previous and the last occupation must be somewhere in the same set, but they
        // need not be the same member. For example, before = 12 and last = 13 satisfies
        // LastAfterBefore(12, 13, 21, 10).
        bool LastAfterBefore(params int[] occupations) =>
            Before(occupations) && Last(occupations);

        // Each arm is a separate rule for one occupation index, and arms do not refer to each
        // other. Thresholds are inclusive (>=) except entry 5. Entry 5 requires Virtue strictly
        // greater than MaxChoices, so changing the cap also moves that threshold, from 16 upward
        // today. The background groupings (0-1, 2-3, 4-5 and so on) differ from arm to arm. Entry
        // 20 needs occupation 34 in the history as well as one from its list.
        return occupation switch
        {
            // OCCUPAS.DAT-CODE-090E-0988: entry 0 (previous occupations OCCUPAS.DAT-CODE-2200-2202).
            0 => (!Has(0) && age < 30) || (!Has(0) && age < 26 && strength >= 25),
            // OCCUPAS.DAT-CODE-0B6A-0BA8: entry 1.
            1 => Has(0, 2, 3, 5, 20, 36, 1),
            // OCCUPAS.DAT-CODE-099A-09BE: entry 2.
            2 => Has(1, 2, 5, 3),
            // OCCUPAS.DAT-CODE-09BE-0BA8: entry 3.
            3 => intelligence >= 20 && perception >= 20 && charisma >= 20 &&
                Has(6, 2, 7, 5, 9, 20, 3),
            // OCCUPAS.DAT-CODE-0988-09A0: entry 4.
            4 => Has(6, 4) || background == 0,
            // OCCUPAS.DAT-CODE-0788-09A0: entry 5.
            5 => c.Skills[(int)Skill.Virtue] > MaxChoices
                && ((young && background == 0) || Has(7, 5) || Last(4, 6, 9, 15, 3)),
            // OCCUPAS.DAT-CODE-078E-0798: entry 6.
            6 => (young && (background == 0 || background == 1)) || Has(7, 6)
                || Last(5, 8, 9, 15, 20, 3),
            // OCCUPAS.DAT-CODE-07FA-080A: entry 7.
            7 => last == 7 || (Before(4, 6, 9, 15) && Last(4, 6, 9, 15)),
            // OCCUPAS.DAT-CODE-0794-07FA: entry 8.
            8 => male && intelligence >= 20 && perception >= 20 && charisma >= 20
                && (Has(7, 9, 15, 8) || Last(6, 14, 20, 22, 24, 4) || LastAfterBefore(12, 13, 21, 10)),
            // OCCUPAS.DAT-CODE-089C-08CE: entry 9.
            9 => male && intelligence >= 25 && perception >= 25 && charisma >= 25
                && (Last(9, 15) || LastAfterBefore(7, 8, 6)),
            // OCCUPAS.DAT-CODE-08D2-0988: entry 10.
            10 => male && Last(8, 10, 11, 13, 14, 15),
            // OCCUPAS.DAT-CODE-0FFC-101C: entry 11.
            11 => c.Skills[(int)Skill.Virtue] >= 15,
            // OCCUPAS.DAT-CODE-0FA6-0FF8: entry 12.
            12 => (young && background != 4 && background != 5)
                || (intelligence >= 12 && !Has(13, 14, 9, 15, 8, 9, 10, 15, 8, 22, 23, 24, 25)),
            // OCCUPAS.DAT-CODE-10A0-10B2: entry 13.
            13 => young || !Has(13, 4, 6, 7, 14, 9, 15, 8, 9, 22, 23, 24, 25, 10),
            // OCCUPAS.DAT-CODE-0E80-0EFA: entry 14.
            14 => intelligence >= 15 && perception >= 15 && charisma >= 15
                && c.Skills[(int)Skill.Religion] >= 5
                && Has(4, 6, 13, 7, 14, 9, 15, 8, 9, 22, 23, 24, 25, 10, 21),
            // OCCUPAS.DAT-CODE-0ED0-0F00: entry 15.
            15 => intelligence >= 20 && perception >= 20 && charisma >= 20
                && c.Skills[(int)Skill.Religion] >= 15 && intelligence >= 12
                && (Last(4, 6, 8, 7, 9, 15) || LastAfterBefore(14, 24)),
            // OCCUPAS.DAT-CODE-0F88-0FA6: entry 16.
            16 => (young && (background == 4 || background == 5))
                || (!Last(4, 3, 5, 6, 8, 18, 24, 25, 28) && !Has(7, 15, 9, 19, 20, 26, 29)),
            // OCCUPAS.DAT-CODE-08CE-08F4: entry 17.
            17 => (young && background != 4 && background != 5)
                || (c.Skills[(int)Skill.SpeakCommon] >= 5 && intelligence >= 12
                    && Has(3, 4, 6, 8, 9, 14, 16, 15, 18, 22, 23, 24, 25, 28, 29, 32, 17)),
            // OCCUPAS.DAT-CODE-0F2E-0F7E: entry 18.
            18 => (young && (background == 0 || background == 1))
                || (c.Skills[(int)Skill.SpeakCommon] >= 10 && intelligence >= 15
                    && Has(17, 4, 7, 19, 18, 24, 26, 29)),
            // OCCUPAS.DAT-CODE-0F7E-0F88: entry 19.
            19 => c.Skills[(int)Skill.SpeakCommon] >= 10 && intelligence >= 20 && Last(7, 9, 18, 19),
            // OCCUPAS.DAT-CODE-1060-10B2: entry 20.
            20 => Has(34) && Has(4, 2, 3, 5, 7, 8, 15, 9, 19, 24, 29, 26, 20),
            // OCCUPAS.DAT-CODE-0C32-0C66: entry 21.
            21 => young || (c.Skills[(int)Skill.ReadWrite] >= 6 && intelligence >= 12
                && Last(0, 2, 1, 10, 11, 12, 13, 14, 16, 17, 18, 21, 28, 27, 4, 32, 33)),
            // OCCUPAS.DAT-CODE-0CF0-0DA4: entry 22.
            22 => (young && background == 1)
                || (c.Skills[(int)Skill.ReadWrite] >= 15 && intelligence >= 12
                    && (Has(4, 6, 3, 5, 20, 8, 15, 9, 19, 24, 21, 22, 25, 26) || LastAfterBefore(12, 14, 18))),
            // OCCUPAS.DAT-CODE-0DA4-0DCE: entry 23.
            23 => c.Skills[(int)Skill.Healing] >= 15 && Has(21, 22, 24, 25, 26, 23),
            // OCCUPAS.DAT-CODE-0DCE-0E3C: entry 24.
            24 => c.Skills[(int)Skill.ReadWrite] >= 20 && Has(9, 22, 23, 25, 26, 15, 24),
            // OCCUPAS.DAT-CODE-0E3C-0E80: entry 25.
            25 => intelligence >= 30 && (Has(8, 9, 15, 21, 24, 22, 25, 26) || LastAfterBefore(12, 14, 10, 23)),
            // OCCUPAS.DAT-CODE-0FA0-0FA6: entry 26.
            26 => intelligence >= 35 && Has(25),
            // OCCUPAS.DAT-CODE-0A4C-0AD0: entry 27.
            27 => (young && background != 0) || (!young && !Has(27, 7, 9, 15, 19, 26, 28, 29)
                && !Last(3, 4, 5, 6, 8, 20, 22, 18, 23, 24, 25)),
            // OCCUPAS.DAT-CODE-0A06-0A4C: entry 28.
            28 => (young && (background == 2 || background == 3))
                || Has(23, 25, 26, 28, 29, 27),
            // OCCUPAS.DAT-CODE-0C66-0C9E: entry 29.
            29 => intelligence >= 12 && Has(19, 26, 28),
            // OCCUPAS.DAT-CODE-0D10-0DA4: entry 30.
            30 => (young && background != 0) || (!young && !Has(7, 9, 15, 19, 26, 29)
                && !Last(3, 4, 5, 6, 8, 20, 24, 18, 25)),
            // OCCUPAS.DAT-CODE-0908-0962: entry 31.
            31 => (young && background != 0) || (!young && !Has(7, 9, 15, 19, 26, 28, 29)
                && !Last(3, 4, 5, 6, 8, 20, 24, 18, 25)),
            // OCCUPAS.DAT-CODE-1060-10B2: entry 32.
            32 => (young && (background == 0 || background == 1 || background == 2))
                || (intelligence >= 25 && c.Skills[(int)Skill.Streetwise] >= 15
                    && Has(1, 2, 3, 4, 8, 10, 14, 16, 17, 18, 21, 22, 24, 25, 28, 30, 33, 31)),
            // OCCUPAS.DAT-CODE-0BED-0C20: entry 33.
            33 => young || (c.Skills[(int)Skill.Streetwise] >= 10
                && Has(1, 2, 8, 10, 35, 16, 17, 18, 21, 22, 24, 25, 28, 30, 33, 31, 36)),
            // OCCUPAS.DAT-CODE-0962-09A0: entry 34.
            34 => young || (!Has(7, 9, 15, 19, 26, 29) && !Last(3, 4, 5, 6, 8, 28, 24, 18, 25)),
            // OCCUPAS.DAT-CODE-0A7E-0A8C: entry 35.
            35 => (young && (background == 0 || background == 3 || background == 5))
                || (c.Skills[(int)Skill.Woodwise] >= 15
                    && Has(0, 1, 2, 3, 5, 10, 16, 11, 20, 18, 34, 35, 36)),
            // OCCUPAS.DAT-CODE-0CBA-0CC8: entry 36.
            36 => young || Has(0, 1, 2, 3, 5, 33, 36, 35)
                || Last(10, 11, 20, 16, 30, 31, 32, 34),
            _ => false,
        };

        // This local function is declared after the return statement, but C# allows it to be
        // called earlier in the method. It reads the captured character each time, so the values
        // are fixed copies only through the locals assigned above.
        int C(Attribute a) => c.Attributes[(int)a];
    }
}

/// <summary>
/// The Select Allowed Party Members screen's mutable state
/// (REF:START.EXE). Explicit row arrays model the game's 20-byte row table and
/// listed count so count-before-ordinal mistakes cannot host-alias.
/// </summary>
public sealed class PartyMenuState
{
    /// <summary>Row table length (REF:START.EXE-DATA-115B2).</summary>
    public const int RowTableLength = 20;
    /// <summary>Selected row; capacity means the final Play Game command.</summary>
    public int Selected { get; set; }
    /// <summary>Party size selected on the emblem screen (REF:START.EXE-DATA-115EA).</summary>
    public int Count { get; set; }
    /// <summary>Eligible (Success) rows collected by step 2 (REF:START.EXE-CODE-7877-7F0B).</summary>
    public int Listed { get; set; }
    /// <summary>Source image id (REF:START.EXE-CODE-80EE-841E).</summary>
    public int Image { get; set; }
    /// <summary>Row ordinals in the game's persistent 20-byte row table.</summary>
    public int[] Rows { get; } = new int[RowTableLength];
    /// <summary>Nine outfit-index bytes (REF:START.EXE-CODE-84D6-851A).</summary>
    public PortraitColours Colours { get; } = new PortraitColours();
}
