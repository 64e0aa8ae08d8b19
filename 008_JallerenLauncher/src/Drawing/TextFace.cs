using StbTrueTypeSharp;

namespace Jalleren.Launcher.Drawing;

/// <summary>
/// A font at one size in pixels (from its ascent to its descent): measures, wraps and draws
/// text, each glyph rasterised once. A character the font lacks is taken from the fallback face, when there is one.
/// </summary>
public sealed unsafe class TextFace
{
    /// <summary>A glyph as rasterised: its coverage, where it sits from the pen on the baseline, and how far it moves the pen.</summary>
    private sealed record Glyph(byte[] Coverage, int Width, int Height, int Left, int Top, float Advance);

    private readonly TrueTypeFont _font;
    private readonly TextFace? _fallback;
    private readonly float _scale;
    private readonly Dictionary<char, Glyph> _glyphs = new();

    public TextFace(TrueTypeFont font, float pixels, TextFace? fallback)
    {
        _font = font;
        _fallback = fallback;
        _scale = StbTrueType.stbtt_ScaleForPixelHeight(font.Info, pixels);
        int ascent, descent, lineGap;
        StbTrueType.stbtt_GetFontVMetrics(font.Info, &ascent, &descent, &lineGap);
        Ascent = (int)Math.Round(ascent * _scale);
        LineHeight = (int)Math.Round((ascent - descent + lineGap) * _scale);
    }

    /// <summary>From a line's top to its baseline.</summary>
    public int Ascent { get; }

    /// <summary>From one line's top to the next's.</summary>
    public int LineHeight { get; }

    /// <summary>How wide the text is drawn, in pixels.</summary>
    public int Measure(ReadOnlySpan<char> text)
    {
        var pen = 0f;
        foreach (var c in text)
            pen += GlyphOf(c).Advance;
        return (int)Math.Round(pen);
    }

    /// <summary>
    /// The text with its line's top at y; weight draws it that many pixels wider again, for a
    /// heavier stroke. Returns the x where the text ends.
    /// </summary>
    public int Draw(Canvas canvas, ReadOnlySpan<char> text, int x, int y, uint colour, int weight = 0)
    {
        var pen = 0f;
        var baseline = y + Ascent;
        foreach (var c in text)
        {
            var glyph = GlyphOf(c);
            var left = x + (int)Math.Round(pen) + glyph.Left;
            for (var row = 0; row < glyph.Height; row++)
                for (var column = 0; column < glyph.Width; column++)
                {
                    var coverage = glyph.Coverage[(row * glyph.Width) + column];
                    for (var extra = 0; extra <= weight; extra++)
                        canvas.Blend(left + column + extra, baseline + glyph.Top + row, colour, coverage);
                }
            pen += glyph.Advance;
        }
        return x + (int)Math.Round(pen);
    }

    /// <summary>The text broken into lines no wider than width, between words and at line breaks; a word wider than width keeps a line to itself.</summary>
    public IReadOnlyList<string> Wrap(string text, int width)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Split('\n'))
        {
            var line = "";
            foreach (var word in paragraph.Split(' '))
            {
                var longer = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && Measure(longer) > width)
                {
                    lines.Add(line);
                    longer = word;
                }
                line = longer;
            }
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>The character's glyph in this font, else in the fallback (else this font's glyph for a missing one).</summary>
    private Glyph GlyphOf(char c)
    {
        if (_glyphs.TryGetValue(c, out var known))
            return known;
        Glyph glyph;
        if (StbTrueType.stbtt_FindGlyphIndex(_font.Info, c) == 0 && _fallback != null)
            glyph = _fallback.GlyphOf(c);
        else
        {
            int advance, bearing, width, height, left, top;
            StbTrueType.stbtt_GetCodepointHMetrics(_font.Info, c, &advance, &bearing);
            var bitmap = StbTrueType.stbtt_GetCodepointBitmap(_font.Info, _scale, _scale, c, &width, &height, &left, &top);
            var coverage = new byte[width * height];
            if (bitmap != null)
            {
                new ReadOnlySpan<byte>(bitmap, coverage.Length).CopyTo(coverage);
                StbTrueType.stbtt_FreeBitmap(bitmap, null);
            }
            glyph = new Glyph(coverage, width, height, left, top, advance * _scale);
        }
        return _glyphs[c] = glyph;
    }
}
