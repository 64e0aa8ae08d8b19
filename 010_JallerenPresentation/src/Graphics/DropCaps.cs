namespace Jalleren.Presentation.Graphics;

using Jalleren.Content;
using Jalleren.Content.Formats.Graphics;

/// <summary>
/// The drop-cap capital letters: not the typeface's letters but their own picture, a
/// grid of 21-pixel cells, 15 to a row. One sheet, cut once into the 26 capitals.
/// </summary>
public static class DropCaps
{
	/// <summary>The capitals' own side in pixels.</summary>
	private const int Size = 20;

	/// <summary>Columns and rows one capital moves on, letter spacing included.</summary>
	private const int Pitch = 21;

	/// <summary>Capitals per sheet row.</summary>
	private const int PerRow = 15;

	private static IndexedImage[]? _letters;

	/// <summary>
	/// The capital drawn for <paramref name="letter"/>, or <c>null</c> for a letter outside
	/// A-Z or where the picture does not exist.
	/// </summary>
	public static IndexedImage? Get(GameAssets assets, byte letter)
	{
		if (letter is < (byte)'A' or > (byte)'Z' || !assets.PictureExists("Illmcaps")) { return null; }
		// The sheet is cut on the first call and kept for the process. Later calls reuse it
		// whatever assets they pass.
		return (_letters ??= Cut(assets.Picture("Illmcaps").Image))[letter - 'A'];
	}

	private static IndexedImage[] Cut(IndexedImage sheet)
	{
		var cut = new IndexedImage['Z' - 'A' + 1];
		for (var k = 0; k < cut.Length; k++)
		{
			// Capital 17 lies in sheet column 2, row 1, so its cell starts at (42, 21).
			var sx = k % PerRow * Pitch;
			var sy = k / PerRow * Pitch;
			var pixels = new byte[Size * Size];
			for (var row = 0; row < Size; row++)
			for (var column = 0; column < Size; column++)
			{
				var x = sx + column;
				var y = sy + row;
				// Cells reaching past the sheet's edge come out as index 0.
				pixels[row * Size + column] = x < sheet.Width && y < sheet.Height ? sheet.Pixels[y * sheet.Width + x] : (byte)0;
			}

			cut[k] = new IndexedImage(Size, Size, pixels, $"dropcap:{(char)('A' + k)}");
		}

		return cut;
	}
}
