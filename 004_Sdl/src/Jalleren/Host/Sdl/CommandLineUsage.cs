namespace Jalleren.Host.Sdl;

/// <summary>What is wrong with a command line once every known option has been taken out of it.</summary>
internal static class CommandLineUsage
{
    /// <summary>
    /// The first word nobody took: an option (a word starting with "-") or a second folder (the
    /// first word left is the game folder); null when there is none.
    /// </summary>
    public static string? Unknown(List<string> leftover) =>
        leftover.FirstOrDefault(word => word.StartsWith('-')) ?? leftover.Skip(1).FirstOrDefault();
}
