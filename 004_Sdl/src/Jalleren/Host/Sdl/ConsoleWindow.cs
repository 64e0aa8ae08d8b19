using System.Runtime.InteropServices;

namespace Jalleren.Host.Sdl;

/// <summary>
/// On Windows, the program's messages reach the terminal it was started from, or with
/// --log-window a console window of its own; elsewhere standard output already goes there.
/// </summary>
internal static class ConsoleWindow
{
    private const int ParentProcess = -1;

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AttachConsole(int processId);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AllocConsole();

    public static void Connect(bool logWindow)
    {
        if (!OperatingSystem.IsWindows()) return;
        if (!AttachConsole(ParentProcess) && !(logWindow && AllocConsole())) return;
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
    }
}
