using System;
using System.Collections.Generic;

namespace Jalleren.Launcher;

public interface ILauncherSurface
{
    (int Width, int Height) Size { get; }
    (int Width, int Height)? DisplaySize { get; }

    /// <summary>
    /// Receives a buffer sized from Size at the start of the frame.
    /// </summary>
    void Present(ReadOnlySpan<uint> pixels);
    /// <summary>
    /// May return several events at once; the launcher handles them in order and stops at the first
    /// that ends it.
    /// </summary>
    IReadOnlyList<LauncherInput> Wait();

    // Wait for an event, or up to timeout later - a plain wait if the loop
    // doesn't support timeouts
    IReadOnlyList<LauncherInput> Wait(TimeSpan timeout) => Wait();

    void TextInput(bool on);
    string? Clipboard();

    // A directory picker (folder + parent), or null if none is available
    Func<string, string, string?>? PickFolder { get; }
    // A file picker, or null - Browse falls back to the folder picker
    // when this is absent
    Func<string, string, string?>? PickFile => null;

    // No decorations - the viewport is the window: wait for the operator
    // to finish in-game, then close
    bool Frameless => false;
    // Pixels aren't scaled to fit; the page offers a view menu instead
    bool FillsScreen => false;
    /// <summary>
    /// A no-op by default, so surfaces that can't minimise need not implement it.
    /// </summary>
    void Minimise() { }
    // Viewport areas that swallow clicks (the pixels are forwarded
    // elsewhere, e.g. to inside the X server)
    void Controls(IReadOnlyList<(int X, int Y, int W, int H)> areas) { }
}

public abstract record LauncherInput;
public sealed record PointerMoved(int X, int Y) : LauncherInput;
public sealed record PointerPressed(int X, int Y) : LauncherInput;
public sealed record PointerReleased(int X, int Y) : LauncherInput;
/// <summary>
/// Modifiers default to false, so a bare key event means neither Shift nor Control was held.
/// </summary>
public sealed record KeyPressed(LauncherKey Key, bool Shift = false, bool Control = false) : LauncherInput;
public sealed record TextTyped(string Text) : LauncherInput;
public sealed record PathDropped(string Path) : LauncherInput;
// The surface changed size (eg a remote viewer resized); the screen relayouts
public sealed record SurfaceResized() : LauncherInput;
// The window's close button was clicked: dismissing the launcher is
// the launch - when there are no windows there's nowhere to wait
public sealed record CloseRequested() : LauncherInput;
// No input for a while (during a tooltip delay): the screen treats it
// as time passing - eg to show the tooltip
public sealed record TimePassed() : LauncherInput;
