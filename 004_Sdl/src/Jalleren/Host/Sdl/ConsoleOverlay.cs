using Jalleren.DevConsole;
using Jalleren.Launcher.Drawing;

namespace Jalleren.Host.Sdl;

/// <summary>
/// The developer console (F11) drawn over the top half of the frame: its transcript, scrolled
/// by ScrollOffset, and the input line with its cursor, in a TrueType font (console.font, else
/// DejaVu Sans Mono) drawn with the launcher's text face into one texture of the renderer.
/// </summary>
internal sealed class ConsoleOverlay : IDisposable
{
    /// <summary>Where the default font is looked for: a fonts folder beside the program, then Debian's fonts-dejavu-core.</summary>
    private static readonly string[] FontFolders =
        [Path.Combine(AppContext.BaseDirectory, "fonts"), "/usr/share/fonts/truetype/dejavu"];

    private const uint Background = 0x101418, OutputColour = 0xD8D8D8, CommandColour = 0xF0D070, ErrorColour = 0xFF6060;

    private readonly TextFace? _face;
    private nint _texture;
    private (int Width, int Height) _size;

    public GameConsole Console { get; }

    public ConsoleOverlay(GameConsole console, string? fontPath, int fontSize, Action<string> log)
    {
        Console = console;
        _face = LoadFace(fontPath, "DejaVuSansMono.ttf", fontSize, log);
    }

    /// <summary>The font at <paramref name="path"/>, or the default file when the path is null or ""; null (said to <paramref name="log"/>) when neither reads.</summary>
    internal static TextFace? LoadFace(string? path, string defaultFile, float pixels, Action<string> log)
    {
        string? file = string.IsNullOrEmpty(path)
            ? FontFolders.Select(folder => Path.Combine(folder, defaultFile)).FirstOrDefault(File.Exists)
            : path;
        try
        {
            if (file is not null) return new TextFace(new TrueTypeFont(File.ReadAllBytes(file)), pixels, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        log($"Console: no font {(file ?? defaultFile)} could be read; the console text is not drawn.");
        return null;
    }

    /// <summary>The console over the top half of an output of <paramref name="outW"/> × <paramref name="outH"/>.</summary>
    public void Draw(nint renderer, int outW, int outH)
    {
        if (_face is null || outW <= 0 || outH <= 1) return;
        var canvas = new Canvas(outW, outH / 2);
        canvas.Clear(Background);
        int margin = _face.LineHeight / 2, y = canvas.Height - margin - _face.LineHeight;
        string prompt = "> " + Console.Input;
        _face.Draw(canvas, prompt, margin, y, OutputColour);
        int caret = margin + _face.Measure(prompt.AsSpan(0, 2 + Console.Cursor));
        canvas.Fill(new Rect(caret, y, Math.Max(1, _face.LineHeight / 8), _face.LineHeight), OutputColour);
        for (int i = Console.Lines.Count - 1 - Console.ScrollOffset; i >= 0 && y > 0; i--)
        {
            y -= _face.LineHeight;
            ConsoleLine line = Console.Lines[i];
            _face.Draw(canvas, line.Text, margin, y, line.Kind switch
            {
                ConsoleLineKind.Command => CommandColour,
                ConsoleLineKind.Error => ErrorColour,
                _ => OutputColour,
            });
        }
        Show(renderer, ref _texture, ref _size, canvas, 0, 0, 0xE0);
    }

    /// <summary>
    /// The canvas drawn at (<paramref name="x"/>, <paramref name="y"/>) of the output through a
    /// texture kept between frames (made again when the size changes), at <paramref name="alpha"/>.
    /// </summary>
    internal static unsafe void Show(nint renderer, ref nint texture, ref (int Width, int Height) size, Canvas canvas,
        int x, int y, uint alpha)
    {
        if (texture == nint.Zero || size != (canvas.Width, canvas.Height))
        {
            if (texture != nint.Zero) SdlNative.SDL_DestroyTexture(texture);
            texture = SdlNative.SDL_CreateTexture(renderer, SdlNative.SDL_PIXELFORMAT_ARGB8888,
                SdlNative.SDL_TEXTUREACCESS_STREAMING, canvas.Width, canvas.Height);
            SdlNative.SDL_SetTextureBlendMode(texture, SdlNative.SDL_BLENDMODE_BLEND);
            size = (canvas.Width, canvas.Height);
        }
        // The canvas leaves the top byte unread; here it is the alpha the texture is blended with.
        uint[] pixels = canvas.Pixels;
        for (int i = 0; i < pixels.Length; i++) pixels[i] = (pixels[i] & 0xFFFFFF) | alpha << 24;
        SdlNative.SDL_UpdateTexture(texture, nint.Zero, pixels, canvas.Width * 4);
        SdlNative.RenderCopy(renderer, texture, new SdlNative.SdlRect { X = x, Y = y, Width = canvas.Width, Height = canvas.Height });
    }

    /// <summary>Frees the texture of the renderer about to go; the next Draw makes it on the new one.</summary>
    public void ReleaseFont()
    {
        if (_texture != nint.Zero) SdlNative.SDL_DestroyTexture(_texture);
        _texture = nint.Zero;
    }

    public void Dispose() => ReleaseFont();
}
