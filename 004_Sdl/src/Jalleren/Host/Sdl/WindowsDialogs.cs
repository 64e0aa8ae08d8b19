using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Jalleren.Host.Sdl;

/// <summary>
/// The wait while SDL's Windows dialog runs its own message loop: SDL's events are pumped (a
/// quit stays queued for the launcher) for as long as the window is there.
/// </summary>
internal static class WindowsDialogs
{
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindow(nint window);

    [SupportedOSPlatform("windows")]
    public static Func<bool> WhileOpen(nint hwnd) => () =>
    {
        SdlNative.SDL_PumpEvents();
        return IsWindow(hwnd);
    };
}
