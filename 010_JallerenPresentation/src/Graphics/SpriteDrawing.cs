namespace Jalleren.Presentation.Graphics;

using Jalleren.Content.Formats.Battles;
using Jalleren.Platform;

/// <summary>
/// Draws a row run sprite onto a surface, recording which sprite owns each pixel, within
/// an optional clip rectangle.
/// </summary>
public static class SpriteDrawing
{
	private static readonly Clip WholeScreen = new(0, 0, Screen.Width, Screen.Height);

	/// <summary>Draws every non-transparent pixel, clipped to the screen.</summary>
	public static void Draw(Canvas canvas, RowRunSprite sprite, int x, int y)
		=> Draw(canvas, sprite, x, y, WholeScreen);

	/// <summary>
	/// Draws the sprite's pixels shifted by (<paramref name="x"/>, <paramref name="y"/>). A row
	/// run beginning right of zero leaves the columns before it transparent.
	/// </summary>
	public static void Draw(Canvas canvas, RowRunSprite sprite, int x, int y, Clip clip)
		=> Draw(canvas, sprite, x, y, clip, null);

	/// <summary>
	/// Draws the sprite with its colour indexes passed through <paramref name="remap"/> when
	/// one is given.
	/// </summary>
	public static void Draw(Canvas canvas, RowRunSprite sprite, int x, int y, Clip clip, byte[]? remap)
	{
		// A null sprite draws nothing.
		if (sprite is null) { return; }
		var id = ScreenOwners.IdOf(sprite.AssetName, sprite.Width, sprite.Height);
		for (var row = 0; row < sprite.RowCount; row++)
		{
			var line = y + row;
			// Rows outside the clip are skipped before they are unpacked.
			if (line < clip.Top || line >= clip.Bottom) { continue; }

			var (start, pixels) = sprite.Row(row);
			for (var column = 0; column < pixels.Length; column++)
			{
				var at = x + start + column;
				// Transparency is tested on the sprite's own index, before any remap.
				if (pixels[column] != 0 && at >= clip.Left && at < clip.Right)
				{
					// The texel records the sprite's own column and row, counting the run's start,
					// not the screen position.
					canvas.Plot(at, line, remap is null ? pixels[column] : remap[pixels[column]], id,
						ScreenTexel.Pack(start + column, row, flipX: false, flipY: false));
				}
			}
		}
	}
}
