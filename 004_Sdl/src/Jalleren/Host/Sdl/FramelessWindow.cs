using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Jalleren.Host.Sdl;

/// <summary>
/// A procedure in front of SDL's own for a frameless window: the message that would paint
/// the frame is swallowed, and the activation message goes on with an lParam of -1, so the
/// default handling does not repaint the frame either; everything else goes to SDL as it came.
/// </summary>
internal static class FramelessWindow
{
    /// <summary>GWLP_WNDPROC: the slot of a window's procedure.</summary>
    private const int WindowProcedure = -4;

    private const uint NonClientPaint = 0x0085, NonClientActivate = 0x0086;

    /// <summary>
    /// One window at a time. Procedure forwards to _sdlProcedure, so it has to be set before any
    /// message reaches Procedure.
    /// </summary>
    private static nint _window, _sdlProcedure;

    /// <summary>The window the procedure is hooked into, or zero when there is none.</summary>
    internal static IntPtr Attached => _window;

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtrW(IntPtr window, int index, IntPtr value);

    [DllImport("user32.dll", EntryPoint = "CallWindowProcW")]
    private static extern IntPtr CallWindowProcW(IntPtr procedure, IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtrW(IntPtr window, int index);

    /// <summary>Hooks Procedure in front of the window's SDL procedure; Detach puts SDL's back.</summary>
    [SupportedOSPlatform("windows")]
    public static unsafe void Attach(IntPtr window)
    {
        _window = window;
        _sdlProcedure = GetWindowLongPtrW(window, WindowProcedure);
        SetWindowLongPtrW(window, WindowProcedure, (nint)(delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr, IntPtr, IntPtr>)&Procedure);
    }

    [SupportedOSPlatform("windows")]
    public static void Detach()
    {
        // SDL's procedure is put back only when both are known. Both are then zeroed, so Attached
        // reads zero and a second Detach does nothing.
        if (_window != IntPtr.Zero && _sdlProcedure != IntPtr.Zero) SetWindowLongPtrW(_window, WindowProcedure, _sdlProcedure);
        _window = 0;
        _sdlProcedure = 0;
    }

    /// <summary>
    /// Whether a message goes on to SDL's procedure, and the lParam it goes on with. Kept
    /// separate from the native hookup so it can be run without one.
    /// </summary>
    internal static (bool Forward, IntPtr LParam) Filter(uint message, IntPtr lParam)
        => message switch
        {
            NonClientPaint    => (false, IntPtr.Zero), // Swallowed: a frameless window has no frame to paint.
            NonClientActivate => (true, -1),           // An lParam of -1 keeps the default handling from repainting the frame.
            _                 => (true, lParam),
        };

    /// <summary>
    /// Called by Windows through a function pointer with the calling convention of a window
    /// procedure. Nothing here may throw back into native code.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    private static IntPtr Procedure(IntPtr window, uint message, IntPtr wParam, IntPtr lParam)
    {
        var (forward, filtered) = Filter(message, lParam);
        // Returning 0 tells Windows the message was handled.
        if (!forward) return 0;
        return CallWindowProcW(_sdlProcedure, window, message, wParam, filtered);
    }
}
