using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Jalleren.Host.Sdl;

/// <summary>
/// The launcher's view of the SDL backbuffer.
/// </summary>
internal sealed class SdlLauncherSurface((int width, int height) design, SdlHost host)
    : Launcher.ILauncherSurface, IDisposable
{
    // Moving, sizing and the buttons all go through the native hit test, so the immediate-mode
    // layout keeps its geometry and the window still feels right.
    public bool Frameless => true;

    /// <summary>
    /// Whether the window covers the screen: fullscreen, running under gamescope, or grown
    /// to fill its display.
    /// </summary>
    public bool FillsScreen
    {
        get
        {
            // The fullscreen flag or gamescope alone settles it, without asking for the display
            // bounds.
            if ((SdlNative.SDL_GetWindowFlags(host.Window) & SdlNative.WindowFullscreen) != 0 ||
                InGamescope())
            {
                return true;
            }

            // The window may have grown to fill its display — often because the WM
            // maximised it while leaving the fullscreen flag alone.
            var display = SdlNative.SDL_GetDisplayForWindow(host.Window);
            SdlNative.SDL_GetWindowSize(host.Window, out var w, out var h);
            // A display id of 0 means none was found, which counts as not filling the screen.
            return display != 0 && SdlNative.SDL_GetDisplayBounds(display, out var bounds) &&
                w >= bounds.Width && h >= bounds.Height;
        }
    }

    internal static bool InGamescope()
    {
        // XDG_CURRENT_DESKTOP=gamescope is the usual statement that the session is it; the
        // Wayland display gamescope gives itself confirms it whatever the desktop name says.
        if (string.Equals(
                Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP"),
                "gamescope",
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var display = Environment.GetEnvironmentVariable("GAMESCOPE_WAYLAND_DISPLAY");
        return !string.IsNullOrEmpty(display);
    }

    public void Minimise() => SdlNative.SDL_MinimizeWindow(host.Window);

    private (int X, int Y, int W, int H)[] _controls = [];

    /// <summary>The areas the launcher handles itself — its buttons and fields. A press
    /// there goes to the launcher; anywhere else it drags the window.</summary>
    public void Controls(IReadOnlyList<(int X, int Y, int W, int H)> areas)
        => _controls = [.. areas];

    /// <summary>Points inside this band of the window edge are a resize, not a move.</summary>
    internal const int ResizeEdge = 6;

    /// <summary>
    /// SDL calls this from native code with no instance, so the surface is reached through the
    /// static _current. While that is null, every press is Normal.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int HitTest(IntPtr window, int* point, IntPtr data)
    {
        // With no launcher open, every press is left alone.
        if (_current is not { } surface)
        {
            return SdlNative.Normal;
        }

        SdlNative.SDL_GetWindowSize(window, out var width, out var height);
        (var pixelWidth, var pixelHeight) = surface.Size;
        return Region(point[0], point[1], width, height, pixelWidth, pixelHeight,
            surface._controls, surface.FillsScreen);
    }

    private static SdlLauncherSurface? _current;

    /// <summary>The launcher on the host's window, laid out at the size of its largest window:
    /// it becomes the surface the hit test asks, and the hit test is hooked into the window.</summary>
    public unsafe SdlLauncherSurface(SdlHost host) : this(LauncherHost.Sizes[0], host)
    {
        _current = this;
        SdlNative.SDL_SetWindowHitTest(host.Window, (nint)(delegate* unmanaged[Cdecl]<nint, int*, nint, int>)&HitTest, nint.Zero);
        // Only Windows paints a frame on a borderless window; ToGame takes the hook off again.
        if (OperatingSystem.IsWindows()) FramelessWindow.Attach(SdlNative.WindowsHandle(host.Window));
    }

    /// <summary>What a press at this point (in the window's logical points) is: a resize edge,
    /// a drag of the window, or nothing.</summary>
    internal static int Region(
        int x, int y, int windowWidth, int windowHeight,
        int pixelWidth, int pixelHeight,
        IReadOnlyList<(int X, int Y, int W, int H)> controls,
        bool fillsScreen)
    {
        // Fullscreen has nowhere to resize to and no chrome to drag, and the WM rejects a move
        // from a fullscreen window — so must leave every press alone.
        if (fillsScreen) return SdlNative.Normal;

        // Edges first, so a press at the corner resizes rather than moving.
        var left = x < ResizeEdge;
        var right = x >= windowWidth - ResizeEdge;
        var top = y < ResizeEdge;
        var bottom = y >= windowHeight - ResizeEdge;
        // Top and bottom are tested before left and right, so a point near two sides is a
        // diagonal. In an 800×600 window, (3, 598) is ResizeBottomLeft.
        if (top)
        {
            if (left) return SdlNative.ResizeTopLeft;
            if (right) return SdlNative.ResizeTopRight;
            return SdlNative.ResizeTop;
        }
        if (bottom)
        {
            if (right) return SdlNative.ResizeBottomRight;
            if (left) return SdlNative.ResizeBottomLeft;
            return SdlNative.ResizeBottom;
        }
        if (left) return SdlNative.ResizeLeft;
        if (right) return SdlNative.ResizeRight;

        // The layout speaks pixels; the point is in this window's points.
        var px = x * pixelWidth / Math.Max(1, windowWidth);
        var py = y * pixelHeight / Math.Max(1, windowHeight);
        // The scale uses integer division, which rounds down. With 800 points and 1600 pixels, x =
        // 100 gives px = 200. With no controls, every point away from the edges drags.
        foreach ((var cx, var cy, var cw, var ch) in controls)
        {
            // Areas are half-open: a point on a control's right or bottom edge is outside it.
            if (px >= cx && px < cx + cw && py >= cy && py < cy + ch)
            {
                // Normal lets the press reach the launcher as a click rather than moving the
                // window.
                return SdlNative.Normal;
            }
        }

        return SdlNative.Draggable;
    }

    public (int Width, int Height) Size
    {
        get
        {
            // The *drawable* size, in physical pixels — the backbuffer itself. On a scaled
            // display this is larger than w/h, and the title is laid out at this resolution:
            // measuring against the window's points would clip the lockup and the footer.
            SdlNative.SDL_GetRenderOutputSize(host.SdlRenderer, out var w, out var h);
            // The size is never 0, so the texture and the scale factors always have a non-zero
            // size.
            return (Math.Max(1, w), Math.Max(1, h));
        }
    }

    /// <summary>The usable size of the screen the window is on.</summary>
    public (int Width, int Height)? DisplaySize => host.UsableScreen();

    /// <summary>Wakes a sleeping loop with a user event.</summary>
    public static void Wake()
    {
        var wake = new SdlNative.SdlEvent { Type = SdlNative.UserEvent };
        // A user event has no payload; its only effect is to end a wait in Wait().
        SdlNative.SDL_PushEvent(ref wake);
    }

    public Func<string, string, string> PickFolder =>
        (title, start) => Pick(title, start, folders: true);

    public Func<string, string, string> PickFile =>
        (title, start) => Pick(title, start, folders: false);

    private string Pick(string title, string start, bool folders)
    {
        string result;
        if (OperatingSystem.IsLinux())
        {
            result = folders
                ? LinuxDialogs.PickFolder(host.Window, title, start, PumpWhileOpen)
                : LinuxDialogs.PickFile(host.Window, title, start, PumpWhileOpen);
        }
        else
        {
            // Windows keeps its own loop running while the dialog is up; elsewhere this
            // surface pumps the events itself.
            result = OperatingSystem.IsWindows()
                ? SdlDialogs.Pick(host.Window, title, start, folders,
                    WindowsDialogs.WhileOpen(SdlNative.WindowsHandle(host.Window)))
                : SdlDialogs.Pick(host.Window, title, start, folders, PumpWhileOpen);
        }

        // The dialog's own key, text and mouse events must not arrive when the launcher's
        // loop resumes and read as its own (key down through mouse wheel).
        SdlNative.SDL_FlushEvents(SdlNative.KeyDown, 0x403);

        return result;
    }

    private IntPtr _texture;
    private (int Width, int Height) _textureSize;

    public unsafe void Present(ReadOnlySpan<uint> pixels)
    {
        var size = Size;
        // The texture is recreated whenever the drawable size changes, for example on a resize or
        // a move to a display with another scale.
        if (_texture == IntPtr.Zero || _textureSize != size)
        {
            if (_texture != IntPtr.Zero)
            {
                SdlNative.SDL_DestroyTexture(_texture);
            }

            // The texture is the surface's size, so the art is drawn 1:1 and sampled nearest.
            _texture = SdlNative.SDL_CreateTexture(host.SdlRenderer,
                SdlNative.PixelFormatArgb8888, SdlNative.TextureAccessStreaming,
                size.Width, size.Height);
            // The pixels' alpha is meaningless, and SDL blends by default, drawing nothing
            // where it's 0.
            SdlNative.SDL_SetTextureBlendMode(_texture, SdlNative.BlendModeNone);
            SdlNative.SDL_SetTextureScaleMode(_texture, SdlNative.ScaleModeNearest);
            _textureSize = size;
        }

        fixed (uint* data = pixels)
        {
            // Pitch is Width × 4 because ARGB8888 uses 4 bytes per pixel. pixels must hold at
            // least Width × Height values, row by row.
            SdlNative.SDL_UpdateTextureFrom(_texture, IntPtr.Zero, (IntPtr)data, size.Width * 4);
        }

        var destination = new SdlNative.SdlRect { X = 0, Y = 0, Width = size.Width, Height = size.Height };
        // Clearing first means nothing from the previous frame remains outside the texture.
        SdlNative.SDL_RenderClear(host.SdlRenderer);
        SdlNative.RenderCopy(host.SdlRenderer, _texture, destination);
        SdlNative.SDL_RenderPresent(host.SdlRenderer);
    }

    private static bool PumpWhileOpen()
    {
        // Every event except Quit is dropped while the dialog is open. The return is false once a
        // quit arrives, and true otherwise.
        while (SdlNative.SDL_PollEvent(out var e))
        {
            if (e.Type != SdlNative.Quit)
            {
                continue;
            }

            // Let the launcher see the close once the dialog is gone.
            SdlNative.SDL_PushEvent(ref e);
            return false;
        }

        return true;
    }

    public IReadOnlyList<Launcher.LauncherInput> Wait(TimeSpan timeout)
    {
        // The wait is at least 1 ms, and the cast truncates, so 2.7 ms waits 2 ms.
        if (!SdlNative.SDL_WaitEventTimeout(out var e,
                (int)Math.Max(1, timeout.TotalMilliseconds)))
        {
            // No event arrived within the timeout.
            return [new Launcher.TimePassed()];
        }

        return Take(e);
    }

    public IReadOnlyList<Launcher.LauncherInput> Wait()
    {
        if (!SdlNative.SDL_WaitEvent(out var e))
        {
            // A failed wait reads as a close.
            return [new Launcher.CloseRequested()];
        }

        return Take(e);
    }

    /// <summary>Everything that has been queued, so a held drag is one frame of points
    /// rather than one frame each.</summary>
    private IReadOnlyList<Launcher.LauncherInput> Take(SdlNative.SdlEvent e)
    {
        // The first event is handled, then everything already queued, all in one list.
        var inputs = new List<Launcher.LauncherInput>();
        do
        {
            // Each event's input, passed through the typing state.
            inputs.AddRange(_typing.Take(e, ToInput(e)));
        } while (SdlNative.SDL_PollEvent(out e));

        // The list is never empty: when no event yielded an input, it holds a SurfaceResized.
        return inputs.Count > 0 ? inputs : [new Launcher.SurfaceResized()];
    }

    public void TextInput(bool on)
    {
        // The typing state is set before SDL starts or stops sending text events.
        _typing.On = on;
        if (on)
        {
            SdlNative.SDL_StartTextInput(host.Window);
        }
        else
        {
            SdlNative.SDL_StopTextInput(host.Window);
        }
    }

    /// <summary>The clipboard, for Ctrl+V in a field — SDL posts no text event for it.</summary>
    public string? Clipboard() => SdlNative.TakeString(SdlNative.SDL_GetClipboardText());

    private TypedKeys _typing = new();

    private Launcher.LauncherInput? ToInput(SdlNative.SdlEvent e)
    {
        switch (e.Type)
        {
            // The platform's close button, or a close the window manager sent.
            case SdlNative.Quit:
                return new Launcher.CloseRequested();
            // A new window size lays the launcher out again.
            case SdlNative.WindowResized:
            case SdlNative.WindowPixelSizeChanged:
                return new Launcher.SurfaceResized();
            // A dropped file: the view applies it to whatever slot was last hovered.
            case SdlNative.DropFile:
                // A drop with no path yields no input.
                return e.DroppedPath() is { } dropped ? new Launcher.PathDropped(dropped) : null;
            // Real composed text — the view decides which field (if any) it belongs to.
            case SdlNative.TextInput:
                return new Launcher.TextTyped(e.InputText());
            // Only the left button counts; other buttons fall through to null.
            case SdlNative.MouseButtonDown when e.Button.Button == SdlNative.ButtonLeft:
            {
                var (x, y) = ToPixels(e.Button.X, e.Button.Y);
                return new Launcher.PointerPressed(x, y);
            }
            case SdlNative.MouseButtonUp when e.Button.Button == SdlNative.ButtonLeft:
            {
                var (x, y) = ToPixels(e.Button.X, e.Button.Y);
                return new Launcher.PointerReleased(x, y);
            }
            case SdlNative.MouseMotion:
            {
                var (x, y) = ToPixels(e.Motion.X, e.Motion.Y);
                return new Launcher.PointerMoved(x, y);
            }
            case SdlNative.KeyDown:
            {
                // Either Shift or either Ctrl counts. Ctrl+V and Shift+Insert both map to Paste.
                var shift = (e.Keyboard.Mod & (SdlNative.KmodLeftShift | SdlNative.KmodRightShift)) != 0;
                var ctrl = (e.Keyboard.Mod & (SdlNative.KmodLeftCtrl | SdlNative.KmodRightCtrl)) != 0;
                var key = e.Keyboard.Key switch
                {
                    SdlNative.KeyArrowUp => Launcher.LauncherKey.Up,
                    SdlNative.KeyArrowDown => Launcher.LauncherKey.Down,
                    SdlNative.KeyLeft => Launcher.LauncherKey.Left,
                    SdlNative.KeyRight => Launcher.LauncherKey.Right,
                    SdlNative.KeyReturn or SdlNative.KeyKeypadEnter => Launcher.LauncherKey.Enter,
                    SdlNative.KeyEscape => Launcher.LauncherKey.Escape,
                    SdlNative.KeyTab => Launcher.LauncherKey.Tab,
                    SdlNative.KeyBackspace => Launcher.LauncherKey.Backspace,
                    SdlNative.KeyDelete => Launcher.LauncherKey.Delete,
                    SdlNative.KeyHome => Launcher.LauncherKey.Home,
                    SdlNative.KeyEnd => Launcher.LauncherKey.End,
                    SdlNative.KeyV when ctrl => Launcher.LauncherKey.Paste,
                    SdlNative.KeyInsert when shift => Launcher.LauncherKey.Paste,
                    _ => (Launcher.LauncherKey?)null
                };
                // A key not in the switch yields no input.
                return key is { } value ? new Launcher.KeyPressed(value, shift, ctrl) : null;
            }
            default:
                return null;
        }
    }

    /// <summary>The pointer, from the window's points to the backbuffer's pixels — on a
    /// scaled display these differ, and every hit test is in pixels.</summary>
    private (int X, int Y) ToPixels(float x, float y)
    {
        SdlNative.SDL_GetWindowSize(host.Window, out var windowWidth, out var windowHeight);
        var (pixelWidth, pixelHeight) = Size;
        // Floor rather than a cast, so -0.5 maps to -1 and not to pixel 0. With 400 points and 800
        // pixels, x = 10.75 gives 21.
        return ((int)MathF.Floor(x * pixelWidth / Math.Max(1, windowWidth)),
            (int)MathF.Floor(y * pixelHeight / Math.Max(1, windowHeight)));
    }

    public void Dispose()
    {
        if (_texture != IntPtr.Zero)
        {
            SdlNative.SDL_DestroyTexture(_texture);
        }

        SdlHost.ShowPointer(false);
        // A null callback removes the hit test, so SDL stops calling HitTest for this window.
        SdlNative.SDL_SetWindowHitTest(host.Window, IntPtr.Zero, IntPtr.Zero);
        // _current is cleared after the callback is removed, so any late call still sees no
        // launcher and returns Normal.
        _current = null;
    }

    /// <summary>Off the window frame for the game's own chrome.</summary>
    public void ToGame()
    {
        // Only Windows needs the frame detached.
        if (OperatingSystem.IsWindows())
        {
            FramelessWindow.Detach();
        }
    }

    /// <summary>Hides the window when the launcher is left.</summary>
    public void Leave()
    {
        SdlNative.SDL_HideWindow(host.Window);
    }
}
