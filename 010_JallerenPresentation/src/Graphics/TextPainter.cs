namespace Jalleren.Presentation.Graphics;

using Jalleren.Content.Formats.Graphics;
using Encoding = System.Text.Encoding;

/// <summary>
/// How glyph pixels combine with the surface.
/// </summary>
public enum TextMode
{
    /// <summary>Replace the background.</summary>
    Copy,
    /// <summary>Keep only background already lit in the colour.</summary>
    And,
    /// <summary>Brighten the background by the colour.</summary>
    Or,
    /// <summary>Toggle the background by the colour.</summary>
    Xor,
}

/// <summary>
/// Lays out a bitmap font onto a <see cref="Canvas"/>. Pure layout; it keeps no state
/// beyond the last colour it drew in.
/// </summary>
public sealed class TextPainter
{
	private readonly FntFont _font;

	public TextPainter(FntFont font)
	{
		_font = font;
	}

	/// <summary>The wrapped face this painter draws.</summary>
	public FntFont Font => _font;

	/// <summary>Rows a line occupies, glyphs plus the face's own leading.</summary>
	public int LineHeight => _font.CharacterHeight + _font.LineSpacing;

	/// <summary>
	/// The last colour this painter drew in. It follows in-text colour changes, so it is
	/// the colour the end of the last run was drawn in.
	/// </summary>
	public byte DrawColor { get; private set; }

	/// <summary>
	/// Columns an 8-bit character occupies, counting character spacing. The face's fixed
	/// advance when it has one, else the character's own width.
	/// </summary>
	public int Advance(byte c)
	{
		// Zero ends a string, bytes from 0x80 up are colour codes, and characters the face lacks
		// have no glyph, so all three take no columns and callers skip them.
		if (c == 0 || c >= 0x80 || !_font.Contains(c)) { return 0; }
		// A nonzero Unknown05 makes every character the same width. With it zero, a 6-column glyph
		// and spacing 1 advance 7.
		return (_font.Unknown05 != 0 ? _font.Unknown05 : _font.GetCharacterWidth(c)) + _font.CharacterSpacing;
	}

	/// <summary>
	/// Columns the glyphs occupy as printed — the advances summed. Colour codes take no
	/// room here.
	/// </summary>
	public int Measure(ReadOnlySpan<byte> text)
	{
		var width = 0;
		foreach (var c in text)
		{
			// A zero byte ends the text, so nothing after it is measured.
			if (c == 0) { break; }
			width += Advance(c);
		}

		return width;
	}

	/// <summary>As <see cref="Measure(ReadOnlySpan{byte})"/> with a raw 8-bit string; colour codes take no room.</summary>
	public int Measure(string text) => Measure(Encode(text));

	/// <summary>
	/// Draws 8-bit text from column <paramref name="x"/>, top row <paramref name="y"/>,
	/// stopping at <paramref name="right"/>. <paramref name="color"/> applies until an
	/// in-text colour code switches it.
	///
	/// Colour codes are 0x80 | colour; 0xFF switches back to <paramref name="color"/>.
	///
	/// Returns the column after the last glyph, for runs that continue with another colour.
	/// </summary>
	public int Draw(Canvas canvas, int x, int y, ReadOnlySpan<byte> text, byte color, int right = int.MaxValue)
		=> Draw(canvas, x, y, text, color, TextMode.Copy, right);

	/// <summary>As <see cref="Draw(Canvas, int, int, ReadOnlySpan{byte}, byte, int)"/>, combining glyph pixels with the surface by <paramref name="mode"/>.</summary>
	public int Draw(Canvas canvas, int x, int y, ReadOnlySpan<byte> text, byte color, TextMode mode, int right = int.MaxValue)
	{
		var current = color;
		// Columns left before the clip. A limit is binding only by crossing zero, and not
		// only on a glyph edge, so a glyph may be cut part way.
		var room = right == int.MaxValue ? int.MaxValue : right - x + 1;
		// A clip left of the start draws nothing, returns x unchanged and resets DrawColor to the
		// base colour.
		if (room < 0) { DrawColor = color; return x; }

		foreach (var b in text)
		{
			if (b == 0) { break; }
			if (b >= 0x80)
			{
				// 0x8C switches to colour 12. The colour persists across glyphs until the next
				// code.
				current = b == 0xFF ? color : (byte)(b & 0x7F);
				continue;
			}

			var advance = Advance(b);
			if (advance == 0) { continue; }
			// The last glyph is cut to the columns left, but room drops by its full advance. With
			// room 3 and advance 7, 3 columns are drawn, room becomes -4 and drawing stops.
			var columns = Math.Min(advance, room);

			DrawGlyph(canvas, x, y, b, current, columns, mode);
			x += columns;
			room -= advance;
			if (room <= 0) { break; }
		}

		DrawColor = current;
		return x;
	}

	/// <summary>As <see cref="Draw(Canvas, int, int, ReadOnlySpan{byte}, byte, int)"/>, with embedded colour codes.</summary>
	public int Draw(Canvas canvas, int x, int y, string text, byte color, int right = int.MaxValue)
		=> Draw(canvas, x, y, Encode(text), color, right);

	/// <summary>
	/// Draws <i>one</i> character at pixel column <paramref name="x"/>, plotted in
	/// <see cref="TextMode.Copy"/>. Returns the columns it advanced.
	/// </summary>
	public int DrawCharacter(Canvas canvas, int x, int y, byte c, byte color)
	{
		var columns = Advance(c);
		if (columns != 0) { DrawGlyph(canvas, x, y, c, color, columns, TextMode.Copy); }
		return columns;
	}

	private void DrawGlyph(Canvas canvas, int x, int y, byte c, byte color, int columns, TextMode mode)
	{
		const int Lit = 0x8000;
		for (var row = 0; row < _font.CharacterHeight; row++)
		{
			var bits = _font.GetGlyphRow(c, row);
			// The first byte holds the left eight columns and the second byte the next eight, high
			// bit leftmost, so a glyph is at most 16 columns wide.
			var pixels = (bits[0] << 8) | (bits.Length > 1 ? bits[1] : 0);

			for (var column = 0; column < columns && column < 16; column++, pixels <<= 1)
			{
				if ((pixels & Lit) == 0) { continue; }
				// Read before any write, because the combining modes need the old pixel. Copy
				// ignores it and writes through the indexer, not Repaint.
				var background = canvas[x + column, y + row];
				if (mode == TextMode.Copy) { canvas[x + column, y + row] = color; continue; }
				canvas.Repaint(x + column, y + row, mode switch
				{
					TextMode.And => (byte)(background & color),
					TextMode.Or => (byte)(background | color),
					_ => (byte)(background ^ color),
				});
			}
		}
	}

	/// <summary>
	/// Draws a string with embedded colour codes, with no clip.
	/// </summary>
	public int DrawCoded(Canvas canvas, int x, int y, string text, byte color)
		=> Draw(canvas, x, y, Encode(text), color);

	/// <summary>The text spelled in the face's own 8-bit codes (Latin-1).</summary>
	public static byte[] Encode(string text) => Encoding.Latin1.GetBytes(text);
}
