using System.Runtime.InteropServices;

namespace Jalleren.Host.Sdl;

/// <summary>Says that the SDL3 library could not be loaded and how to give it; on Windows in a message box too.</summary>
internal static class MissingSdl
{
    private const string Message =
        "Jalleren could not load the SDL3 library.\n" +
        "Give its file with --sdl <file>, with sdlLibrary in the settings file or with JALLEREN_SDL3_PATH, " +
        "or put SDL3 (3.2 or newer) where the system finds it.";

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint window, string text, string caption, uint type);

    /// <summary>The exit code of a start without SDL.</summary>
    public static int Tell()
    {
        Console.Error.WriteLine(Message);
        if (OperatingSystem.IsWindows()) MessageBoxW(nint.Zero, Message, "Jalleren Restoration Project", 0x10);
        return 1;
    }
}
