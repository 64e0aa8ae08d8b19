namespace Jalleren.Presentation.Graphics;

using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Jalleren.Platform;

/// <summary>
/// The one serialiser from a screen surface to a PNG file, for screenshots and snapshots.
/// </summary>
public static class PngWriter
{
	/// <summary>Writes the screen as a 320x200 colour image.</summary>
	public static void Write(Screen screen, string path)
	{
		var argb = new uint[Screen.Width * Screen.Height];
		// Each palette index becomes its 32-bit colour; the loop assumes one pixel per screen
		// position.
		for (var i = 0; i < argb.Length; i++) { argb[i] = screen.Palette[screen.Pixels[i]]; }
		Write(argb, Screen.Width, Screen.Height, path);
	}

	/// <summary>Writes a text screen rasterised in its own face and colours as a 720x400 image.</summary>
	public static void Write(TextScreen screen, TextFont font, long milliseconds, string path)
	{
		var argb = new uint[720 * 400];
		TextModeRaster.Render(screen, font, milliseconds, argb);
		Write(argb, 720, 400, path);
	}

	/// <summary>Writes 32-bit pixels as an 8-bit-per-channel RGB image.</summary>
	public static void Write(ReadOnlySpan<uint> argb, int width, int height, string path)
	{
		using var output = File.Create(path);
		// The fixed eight-byte PNG signature.
		output.Write([137, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);

		// width, height, bit depth, colour type; compression, filter and interlace stay zero.
		var header = new byte[13];
		WriteBigEndian(header, 0, width);
		WriteBigEndian(header, 4, height);
		// Colour type 2 is RGB with no alpha, so the top byte of each pixel is dropped.
		header[8] = 8; header[9] = 2;
		Chunk(output, "IHDR", header);

		// the rows, deflated, with a zero filter byte ahead of each.
		using var pixels = new MemoryStream();
		// Disposing the zlib stream flushes its last block. leaveOpen keeps the buffer readable
		// after that, for the IDAT chunk.
		using (var zip = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
		{
			// row[0] is never written, so every row has filter type 0 (none).
			var row = new byte[1 + width * 3];
			for (var y = 0; y < height; y++)
			{
				for (var x = 0; x < width; x++)
				{
					var argb32 = argb[y * width + x];
					// Bits 16-23 hold red, 8-15 green and 0-7 blue.
					row[1 + x * 3] = (byte)(argb32 >> 16);
					row[2 + x * 3] = (byte)(argb32 >> 8);
					row[3 + x * 3] = (byte)argb32;
				}

				zip.Write(row);
			}
		}

		Chunk(output, "IDAT", pixels.ToArray());
		Chunk(output, "IEND", []);
	}

	private static void Chunk(Stream output, string type, byte[] data)
	{
		var length = new byte[4];
		WriteBigEndian(length, 0, data.Length);
		// The length counts only the data, not the type or the CRC.
		output.Write(length);

		// Chunk includes its type; the CRC covers exactly that.
		var chunk = new byte[4 + data.Length];
		Encoding.ASCII.GetBytes(type).CopyTo(chunk, 0);
		data.CopyTo(chunk, 4);
		output.Write(chunk);

		var crc = new byte[4];
		WriteBigEndian(crc, 0, (int)Crc32(chunk));
		output.Write(crc);
	}

	// The standard CRC-32 PNG uses: reversed polynomial, computed bit by bit.
	private static uint Crc32(byte[] data)
	{
		var crc = 0xFFFFFFFFu;
		foreach (var byte8 in data)
		{
			crc ^= byte8;
			for (var bit = 0; bit < 8; bit++) { crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1; }
		}

		return crc ^ 0xFFFFFFFFu;
	}

	private static void WriteBigEndian(byte[] buffer, int offset, int value)
	{
		buffer[offset] = (byte)(value >> 24);
		buffer[offset + 1] = (byte)(value >> 16);
		buffer[offset + 2] = (byte)(value >> 8);
		buffer[offset + 3] = (byte)value;
	}
}
