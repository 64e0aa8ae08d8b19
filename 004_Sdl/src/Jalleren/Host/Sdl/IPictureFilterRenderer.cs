using Jalleren.Platform;

namespace Jalleren.Host.Sdl;

/// <summary>
/// Draws the game's textures into the viewport with the chosen picture filter. It owns what it
/// makes on the renderer, so it is disposed before the renderer goes.
/// </summary>
internal interface IPictureFilterRenderer : IDisposable
{
    PictureFilter Filter { get; set; }
    bool Curvature { get; set; }
    /// <summary>"shaders" for the GPU shader filter; what draws the filters otherwise.</summary>
    string Kind { get; }
    /// <summary>Starts a frame on <paramref name="output"/>; <paramref name="layered"/> for an HD frame of several items.</summary>
    void Begin(DisplayRectangle output, bool layered);
    /// <summary>One texture of <paramref name="width"/> × <paramref name="height"/> into <paramref name="destination"/>;
    /// <paramref name="usesAccess"/> for an HD item's texture, which keeps its own scale mode and alpha.</summary>
    void DrawGame(nint texture, int width, int height, DisplayRectangle destination, bool usesAccess);
    /// <summary>Ends the frame: what the filter lays over the whole picture.</summary>
    void Finish(DisplayRectangle output);
}
