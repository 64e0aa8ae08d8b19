namespace Jalleren.Content.Formats.Saves;

/// <summary>
/// The load screen's texts, which the game keeps in DARKLAND.EXE. Where in the executable they
/// stand is not known to this code yet, so reading them fails plainly instead of showing made-up
/// words; <see cref="Executable.ProgramData.StringTable"/> reads them once their place is known.
/// </summary>
public static class LoadScreenTexts
{
    /// <summary>The load screen's texts out of the executable's bytes.</summary>
    /// <exception cref="InvalidDataException">Always: the texts' place in the executable is not known.</exception>
    public static IReadOnlyList<string> Decode(byte[] exe) =>
        throw new InvalidDataException("the load screen's texts are not located in DARKLAND.EXE");
}
