namespace Jalleren.Presentation.Graphics;

using Jalleren.Content.Formats.Graphics;

/// <summary>
/// The colour indexes the card painter uses by name, and the sixteen colours the game
/// has on screen before the first card is drawn.
/// </summary>
public static class Palette
{
	/// <summary>Pure black.</summary>
	public const byte Black = 0;

	/// <summary>The replacement for black where it must draw.</summary>
	public const byte OpaqueBlack = 5;

	/// <summary>The item highlight and the highlighted portrait's border.</summary>
	public const byte Highlight = 9;

	/// <summary>The card's heading.</summary>
	public const byte White = 15;

	/// <summary>The card's text and its title bars.</summary>
	public const byte Grey = 7;

	/// <summary>
	/// An index outside the sixteen colours.
	/// </summary>
	public const byte Blank = 255;

	/// <summary>
	/// The sixteen colours on screen before anything is drawn: the standard EGA colours,
	/// with colour 5 black.
	/// </summary>
	public static IReadOnlyList<Rgb24> StartupColors { get; } =
	[
		Dac( 0,  0,  0), // 0   Black
		Dac( 0,  0, 42), // 1   Blue
		Dac( 0, 42,  0), // 2   Green
		Dac( 0, 42, 42), // 3   Cyan
		Dac(42,  0,  0), // 4   Red
		Dac( 0,  0,  0), // 5   Black, drawn opaque
		Dac(42, 21,  0), // 6   Brown
		Dac(42, 42, 42), // 7   Light grey
		Dac(21, 21, 21), // 8   Dark grey
		Dac(21, 21, 63), // 9   Light blue, the highlight
		Dac(21, 63, 21), // 10  Light green
		Dac(21, 63, 63), // 11  Light cyan
		Dac(63, 21, 21), // 12  Light red
		Dac(63, 21, 63), // 13  Light magenta
		Dac(63, 63, 21), // 14  Yellow
		Dac(63, 63, 63), // 15  White, the card title
	];

	/// <summary>A register written as the 256-colour DACs take it: six value bits, widened to eight.</summary>
	public static Rgb24 Dac(int r, int g, int b) => new(Widen(r), Widen(g), Widen(b));

	/// <summary>Replicates the top bits into the low ones, so 0x3f comes out as 0xff.</summary>
	private static byte Widen(int v) => (byte)((v << 2) | (v >> 4));
}
