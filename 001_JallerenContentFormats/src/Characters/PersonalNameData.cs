using Jalleren.Core.Characters.Creation;
using Jalleren.Content.Formats.Executable;

namespace Jalleren.Content.Formats.Characters;

/// <summary>Everything the engine's personal-name table supplies: the male/female name pools, the dragon
/// and dwarf names, the occupational titles, and a read-back of a string through a pointer in the segment.</summary>
public sealed record PersonalNameData(
    NameTables People,
    IReadOnlyList<string> Dragons,
    IReadOnlyList<string> Dwarfs,
    IReadOnlyList<string> Titles,
    Func<int, string>? PointedString = null);

/// <summary>
/// Decodes the name tables out of a program image. All of them lie in one data segment (0x290e); the
/// name pools start at offsets 9055, 9495, 9855 and 10443 in it.
/// </summary>
public static class PersonalNamesDecoder {
    private const int Segment = 0x290e;
    // The dragon, dwarf and title tables, in source order (290E:1FA7, 1FE7, 2107).
    public const int DragonTable = 0x1fa7;
    public const int DwarfTable = 0x1fe7;
    public const int TitleTable = 0x2107;
    public const int DragonCount = 16;
    public const int DwarfCount = 38;
    public const int TitleCount = 31;

    public static PersonalNameData Decode(byte[] exe) {
        ProgramData data = ProgramData.Load(exe, Segment);
        NameTables names = new(
            data.StringTable(Segment, 0x235f, 108),
            data.StringTable(Segment, 0x2517, 88),
            data.StringTable(Segment, 0x267f, 146),
            data.StringTable(Segment, 0x28cb, DragonCount));
        IReadOnlyList<string> dragons = data.StringTable(Segment, DragonTable, DragonCount);
        IReadOnlyList<string> dwarfs = data.StringTable(Segment, DwarfTable, DwarfCount);
        IReadOnlyList<string> titles = data.StringTable(Segment, TitleTable, TitleCount);
        // Checking the first entry of each table confirms the version; any mismatch throws rather
        // than returning strings read from the wrong place.
        if (names.MaleNames[0] != "Adalbert" || dragons[0] != "Enitharmon" || dwarfs[0] != "Alveig" ||
            titles[0] != "goods merchant")
            throw new InvalidDataException("DARKLAND.EXE is not version 483.07: the name tables are not where expected.");
        return new PersonalNameData(names, dragons, dwarfs, titles, offset => {
            try {
                // The four bytes at offset hold a far pointer, offset word first and segment word
                // second; the ushort casts keep words above 0x7FFF from turning negative.
                return data.String((ushort)data.Int16(Segment, offset + 2), (ushort)data.Int16(Segment, offset));
            } catch (InvalidDataException) {
                // A pointer that does not resolve yields null, not an exception, so callers must
                // check for it.
                return null!;
            }
        });
    }
}
