// A stand-in until the captions' place in the game's executable is known: Decode returns none.
namespace Jalleren.Content.Formats.Saves;

/// <summary>
/// The load screen's caption lines, which the game keeps in DARKLAND.EXE. Where in the executable
/// they stand is not known to this code, so none are read and the load screen shows its list of
/// saves without them; <see cref="Executable.ProgramData.StringTable"/> reads them once their
/// place is known.
/// </summary>
public static class LoadScreenTexts
{
    /// <summary>The load screen's caption lines out of the executable's bytes: none yet.</summary>
    public static IReadOnlyList<string> Decode(byte[] exe) => [];
}
