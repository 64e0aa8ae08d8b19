using Jalleren.Launcher.Drawing;

namespace Jalleren.Host.Sdl;

/// <summary>
/// A short text in the bottom right corner of every frame while <paramref name="text"/> gives
/// one (the version on the start-up screen), in DejaVu Sans, drawn into a texture of its own.
/// </summary>
internal sealed class CornerText(Func<string?> text) : IDisposable
{
    private const int Pixels = 14;
    private readonly TextFace? _face = ConsoleOverlay.LoadFace(null, "DejaVuSans.ttf", Pixels, Console.Error.WriteLine);
    private nint _texture;
    private (int Width, int Height) _size;

    public void Draw(nint renderer, int outW, int outH)
    {
        if (_face is null || text() is not { Length: > 0 } shown) return;
        int margin = Pixels / 2;
        var canvas = new Canvas(_face.Measure(shown) + 2 * margin, _face.LineHeight + margin);
        canvas.Clear(0);
        _face.Draw(canvas, shown, margin, margin / 2, 0xC0C0C0);
        ConsoleOverlay.Show(renderer, ref _texture, ref _size, canvas,
            outW - canvas.Width, outH - canvas.Height, 0xA0);
    }

    /// <summary>Frees the texture of the renderer about to go.</summary>
    public void ReleaseFont()
    {
        if (_texture != nint.Zero) SdlNative.SDL_DestroyTexture(_texture);
        _texture = nint.Zero;
    }

    public void Dispose() => ReleaseFont();
}
