using Jalleren.Platform;

namespace Jalleren.Host.Sdl;

/// <summary>
/// The picture filters drawn with SDL's renderer alone, for every renderer: the filters that
/// need a shader are drawn as their neighbour without one (<see cref="PictureFilters.WithoutShader"/>).
/// Sharp samples the nearest pixel, Even and CRT linearly; CRT lays scanlines over the picture.
/// Curvature needs a shader and is only kept.
/// </summary>
internal sealed class SdlPictureFilter(nint renderer) : IPictureFilterRenderer
{
    public PictureFilter Filter { get; set; }
    public bool Curvature { get; set; }
    public string Kind => "SDL drawing";

    /// <summary>The filter as this renderer draws it.</summary>
    private PictureFilter Shown => PictureFilters.WithoutShader(Filter);

    public void Begin(DisplayRectangle output, bool layered) { }

    public void DrawGame(nint texture, int width, int height, DisplayRectangle destination, bool usesAccess)
    {
        // An HD item's texture keeps the scale mode it was made with.
        if (!usesAccess)
            SdlNative.SDL_SetTextureScaleMode(texture, Shown is PictureFilter.Sharp
                ? SdlNative.SDL_SCALEMODE_NEAREST : SdlNative.SDL_SCALEMODE_LINEAR);
        SdlNative.RenderCopy(renderer, texture,
            new SdlNative.SdlRect { X = destination.X, Y = destination.Y, Width = destination.Width, Height = destination.Height });
    }

    /// <summary>CRT: the lower third of each of the picture's 200 rows darkened, where a row is at least two pixels high.</summary>
    public void Finish(DisplayRectangle output)
    {
        if (!PictureFilters.IsCrt(Shown) || output.Height < 2 * Screen.Height) return;
        var lines = new SdlNative.SdlFRect[Screen.Height];
        for (int row = 0; row < Screen.Height; row++)
        {
            int top = output.Y + row * output.Height / Screen.Height, bottom = output.Y + (row + 1) * output.Height / Screen.Height;
            int dark = Math.Max(1, (bottom - top) / 3);
            lines[row] = new SdlNative.SdlFRect { X = output.X, Y = bottom - dark, Width = output.Width, Height = dark };
        }
        SdlNative.SDL_SetRenderDrawBlendMode(renderer, SdlNative.SDL_BLENDMODE_BLEND);
        SdlNative.SDL_SetRenderDrawColor(renderer, 0, 0, 0, 96);
        SdlNative.SDL_RenderFillRects(renderer, lines, lines.Length);
        SdlNative.SDL_SetRenderDrawBlendMode(renderer, SdlNative.SDL_BLENDMODE_NONE);
    }

    public void Dispose() { }
}
