using System.Runtime.InteropServices;

namespace Jalleren.Host.Sdl;

/// <summary>Shift held as the program starts asks for the launcher.</summary>
internal static class StartKeys
{
    private const int VirtualKeyShift = 0x10;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    /// <summary>Before there is a window only the system can tell: Windows can, elsewhere this is false.</summary>
    public static bool ShiftHeldBeforeWindow() =>
        OperatingSystem.IsWindows() && (GetAsyncKeyState(VirtualKeyShift) & 0x8000) != 0;

    /// <summary>Once the window is open, SDL's modifier state after its events are pumped.</summary>
    public static bool ShiftHeldInWindow()
    {
        SdlNative.SDL_PumpEvents();
        return (SdlNative.SDL_GetModState() & SdlNative.SDL_KMOD_SHIFT) != 0;
    }
}
