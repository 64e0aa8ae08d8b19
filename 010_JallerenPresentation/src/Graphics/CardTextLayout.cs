namespace Jalleren.Presentation.Graphics;

using Jalleren.Cards;
using Jalleren.Content.Formats.Graphics;

/// <summary>
/// Lays one card's text into its box and records the areas its options take. Nothing
/// here makes a decision — an option's state and a condition's truth are caller values,
/// so the same routine serves every surface that shows a card.
/// </summary>
public sealed class CardTextLayout
{
	private readonly TextPainter _painter;

	public CardTextLayout(TextPainter painter)
	{
		_painter = painter;
	}

	/// <summary>Moves the text two rows down.</summary>
	public const byte Paragraph = 0x14;
	/// <summary>Indents the following lines by the width of the text before it on the line.</summary>
	public const byte Indent = 0x1D;
	/// <summary>Guards the following text on one condition.</summary>
	public const byte ConditionStart = 0x01;
	/// <summary>Ends the run the opening code guards.</summary>
	public const byte ConditionEnd = 0x13;
	/// <summary>Starts a plain option.</summary>
	public const byte PlainOption = 0x15;
	/// <summary>Starts an item option.</summary>
	public const byte ItemOption = 0x10;
	/// <summary>Starts a saint option.</summary>
	public const byte SaintOption = 0x16;
	/// <summary>Starts a battle option.</summary>
	public const byte BattleOption = 0x06;

	/// <summary>
	/// The dropped capital's side: the 20-px glyph plus one pixel of spacing.
	/// </summary>
	public const int DropCapSize = 21;

	/// <summary>
	/// Wraps and draws the card text. The frame and the option circles are painted by the
	/// caller; this routine only places the text.
	/// </summary>
	/// <param name="canvas">Surface to draw onto.</param>
	/// <param name="text">The card text, 8-bit with codes.</param>
	/// <param name="x">Left column of the box.</param>
	/// <param name="y">Top row of the first line.</param>
	/// <param name="width">Columns the box is wide.</param>
	/// <param name="settings">Spacing, alignment, colours, drop cap and option/condition state.</param>
	public System.Collections.Generic.List<OptionArea> Draw(Canvas canvas, byte[] text, int x, int y, int width, Settings settings)
	{
		var clicks = new System.Collections.Generic.List<OptionArea>();
		// Pixels one row is stepped by: the settings' spacing, else glyphs plus the face's own leading.
		var line = settings.Spacing ?? _painter.LineHeight;

		// The code that closes a conditional run.
		const byte end = ConditionEnd;

		var left = x;
		var width0 = width;
		var centerLine = true;
		var reRight = false;
		var option = 0;
		var condition = 0;
		var saidTo = 0;

		// The open option run's area, grown a row at a time.
		OptionArea? area = null;
		void CloseArea(int extra)
		{
			if (area is null) { return; }
			// Ending a line adds the leading as well as the line step. The area is cleared here,
			// so the GrowArea after that row's draw adds nothing more.
			clicks[^1] = area with { Height = area.Height + extra };
			area = null;
		}
		void GrowArea(int extra)
		{
			if (area is null) { return; }
			area = area with { Height = area.Height + extra };
			clicks[^1] = area;
		}

		// Indexes past either end read as zero, so every scan stops there as at the text's end.
		byte At(int i) => i >= 0 && i < text.Length ? text[i] : (byte)0;

		var i = 0;
		var curColor = settings.Color;
		var curMode = TextMode.Copy;
		var factor = settings.DropCap;

		// A capital first letter may be drawn as a picture; the first line is then
		// indented by it and moved down to its bottom.
		if (factor is not null
			&& text.Length > 0
			&& At(0) is >= (byte)'A' and <= (byte)'Z'
			&& factor(At(0)) is { } cap)
		{
			canvas.Draw(cap, x, y, transparent: true);
			// The drop-cap indent lasts one row only, because centerLine starts true and restores
			// the full box after the first row.
			left = x + DropCapSize;
			width0 = width - DropCapSize;
			// With an 8-row line step, y moves 13 down, so the first line's rows end level with
			// the 21-row capital.
			y += DropCapSize - line;
			// The first letter is drawn as the picture, so its byte is never drawn as text.
			i = 1;
		}

		// Start of the current row's bytes. Raw, Printable and the word-break scan all work from
		// here.
		var conditionsFrom = i;

		var carry = true;
		while (carry)
		{
			var count = 0;
			var drawn = 0;

			while (drawn < width0 && At(i) is not (0x00 or 0x0A))
			{
				var c = At(i);

				if (!IsControl(c))
				{
					drawn += _painter.Advance(c);
				}
				else if (c == Paragraph)
				{
					y += 2;
				}
				else if (c == ConditionStart)
				{
					// Together with the step at the loop's bottom, this passes both the start code
					// and the byte after it, neither of them measured.
					i++;
					count++;
					// A condition with no entry counts as false. Its guarded text up to
					// ConditionEnd is skipped, and count -1 becomes 0 below, so the row restarts
					// after the closing code.
					if (!(condition < settings.Conditions.Count && settings.Conditions[condition]))
					{
						while (At(i) != end && At(i) != 0x00) { i++; }
						conditionsFrom = i + 1;
						count = -1;
					}

					condition++;
				}
				else if (c == end)
				{
					// As with ConditionStart, the byte after the end code is passed over as well.
					i++;
					count++;
				}
				else if (IsOptionMarker(c))
				{
					// Ends the layout once the current row is finished.
					if (settings.StopAtFirstOption) { carry = false; break; }

					// every option takes the option colour, when there is one
					curColor = settings.OptionColor ?? curColor;
					curMode = settings.OptionColor.HasValue ? settings.OptionMode : curMode;

					// Options past the list count as available.
					var choice = option < settings.Options.Count ? settings.Options[option] : OptionState.Enabled;
					if (choice == OptionState.Enabled)
					{
						// open an area; its height grows with the rows it takes
						area = new OptionArea(option, KindOf(c), y, 0);
						clicks.Add(area);
					}
					else if (choice == OptionState.Hidden)
					{
						// an unavailable option's text is dropped up to the line end
						while (At(i) != 0x0A && At(i) != 0x00) { i++; }
						// At the text's end, i is stepped back so that the step at the loop's
						// bottom leaves it on the terminating zero.
						if (At(i) == 0)
						{
							conditionsFrom = i;
							i--;
						}
						else
						{
							conditionsFrom = i + 1;
						}

						count = -1;
					}

					option++;
				}
				else if (c == Indent)
				{
					// Width of the row's raw bytes before the Indent code. Only its low eight bits
					// are used below, so 260 indents by 4.
					saidTo = _painter.Measure(Raw(text, conditionsFrom, count));
					centerLine = false;
					reRight = true;
				}

				count++;
				i++;
			}

			if (drawn >= width0)
			{
				// Steps back off the character that crossed the width.
				i--;
				count--;
			}

			if (At(i) is 0x0A or 0x00)
			{
				centerLine = true;
				CloseArea(settings.Leading + line);
			}

			// Break a word at the last point it can: a space, hyphen, line feed or the end.
			while (!(At(i) is 0x20 or 0x00 or 0x0A or 0x2D) && i > conditionsFrom)
			{
				i--;
				count--;
			}

			// Spaces before a line feed or the end of the text end the line there.
			var next = i;
			while (At(next) == 0x20) { next++; }
			if (At(next) is 0x0A or 0x00)
			{
				centerLine = true;
				CloseArea(settings.Leading + line);
				i = next;
			}

			// The hyphen stays on its own line.
			if (At(i) == 45) { count++; }
			if (At(i) == 0) { carry = false; }

			// A break at the very end of the text can leave no letters to draw.
			if (count > 0)
			{
				var printable = Printable(text, conditionsFrom, count);
				var from = left;
				switch (settings.Alignment)
				{
					case TextAlignment.Center:
						// A box 200 wide holding 120 columns of text starts 40 columns in.
						from = (width0 - _painter.Measure(printable)) / 2 + left;
						break;
					case TextAlignment.Right:
						from = width0 - _painter.Measure(printable) + left;
						break;
				}

				_painter.Draw(canvas, from, y, printable, curColor, curMode);
				GrowArea(line);
				y += settings.Leading + line;
			}
			else
			{
				// no glyphs on this line: widen the box by one
				width++;
			}

			i++; // step past the space, hyphen or line feed
			conditionsFrom = i;

			// The Indent takes effect from the next row. It runs before the reset below, so a row
			// ended by a line feed still returns to the full box.
			if (reRight) { left = x + (byte)saidTo; width0 = width - (byte)saidTo; reRight = false; }
			if (centerLine) { left = x; width0 = width; }
		}

		// Read EndY after Draw returns; each call overwrites it.
		EndY = y;
		return clicks;
	}

	/// <summary>The y one past the last row drawn.</summary>
	public int EndY { get; private set; }

	/// <summary>
	/// Rows the text needs once wrapped at <paramref name="width"/> columns with the
	/// card's <paramref name="leading"/>, with none of the drawing or the image lookups.
	/// </summary>
	public int MeasureHeight(byte[] text, int width, int leading, System.Collections.Generic.IReadOnlyList<OptionState>? options = null)
	{
		byte At(int t) => t >= 0 && t < text.Length ? text[t] : (byte)0;

		// Uses the face's own LineHeight, with no drop cap and no conditions, whatever a Draw
		// call's Settings hold.
		var line = _painter.LineHeight;
		var height = 0;
		var reRight = false;
		var centerLine = true;
		var carry = true;
		var option = 0;
		int i = 0, left = width, drawn, saidTo = 0, conditionsFrom = 0;

		while (carry)
		{
			var count = drawn = 0;

			while (left > drawn && At(i) is not (0x00 or 0x0A))
			{
				var c = At(i);
				// A paragraph code adds 2 rows, as it moves y in Draw.
				if (c == 0x14) { height += 2; }
				else if (c is 0x06 or 0x10 or 0x15 or 0x16)
				{
					// an unavailable option's text is skipped up to the line end
					var open = (options is not null && option < options.Count ? options[option] : OptionState.Enabled) != OptionState.Hidden;
					if (!open)
					{
						while (At(i) != 0x0A && At(i) != 0x00) { i++; }
						conditionsFrom = i + 1;
						count = -1;
					}
					option++;
				}
				else if (c == 29)
				{
					saidTo = (byte)_painter.Measure(Raw(text, conditionsFrom, count));
					centerLine = false;
					reRight = true;
				}
				else if (c != 13) { drawn += _painter.Advance(c); }

				count++;
				i++;
			}

			if (At(i) == 10) { centerLine = true; }
			if (left <= drawn) { i--; count--; }

			while (At(i) is not (0x20 or 0x00 or 0x0A or 0x2D) && i > conditionsFrom) { i--; count--; }

			if (At(i) == 45) { count++; }
			if (At(i) == 0) { carry = false; }
			if (count > 0) { height += leading + line; }
			else { width++; } // an empty line raises the limit by one
			i++;
			conditionsFrom = i;

			// Within this method, left holds the width still free on the row, not a column.
			if (reRight) { left = width - saidTo; reRight = false; }
			if (centerLine) { left = width; }
		}

		return height;
	}

	// The codes that start an option: battle, item, plain and saint.
	private static bool IsOptionMarker(byte c) => c is 0x06 or 0x10 or 0x15 or 0x16;

	// Codes that are not printed as glyphs.
	private static bool IsControl(byte c) => c is 0x01 or 0x06 or 13 or 0x10 or 0x13 or 0x14 or 0x15 or 0x16 or 29;

	private static OptionKind KindOf(byte marker) => marker switch
	{
		0x10 => OptionKind.Items,
		0x16 => OptionKind.Saints,
		0x06 => OptionKind.Battle,
		_ => OptionKind.Plain,
	};

	/// <summary>Copies <paramref name="count"/> bytes from <paramref name="from"/>, clamped to the text's end.</summary>
	private static byte[] Raw(byte[] text, int from, int count)
		=> from < 0 || from >= text.Length || count <= 0 ? [] : text[from..Math.Min(text.Length, from + count)];

	/// <summary>Copies <paramref name="count"/> bytes into a new array without the control codes, clamped to the text.</summary>
	private static byte[] Printable(byte[] text, int from, int count)
	{
		var kept = new System.Collections.Generic.List<byte>(Math.Max(0, count));
		for (var j = 0; j < count && from + j < text.Length; j++)
		{
			var c = text[from + j];
			// the control codes take no columns
			if (!IsControl(c)) { kept.Add(c); }
		}

		return kept.ToArray();
	}

	/// <param name="StopAtFirstOption">When set, drawing halts at the first option in the text.</param>
	/// <param name="Spacing">
	/// Rows one line is stepped by, glyphs plus leading. <c>null</c> takes the face's own
	/// <see cref="TextPainter.LineHeight"/>.
	/// </param>
	/// <param name="Alignment">Placement of each line within the box.</param>
	/// <param name="DropCap">
	/// The picture for the text's capital first letter, given its byte; <c>null</c> or a
	/// <c>null</c> result draws the letter as text.
	/// </param>
	/// <param name="Color">Colour the text starts in.</param>
	/// <param name="OptionColor">The colour an option switches to; <c>null</c> keeps the current one.</param>
	/// <param name="OptionMode">The <see cref="TextMode"/> an option is drawn in when it has a colour.</param>
	/// <param name="Options">
	/// Each option's state, in the order they are written; <see cref="OptionState.Enabled"/>
	/// wherever there is no state.
	/// </param>
	/// <param name="Conditions">Truth of each <see cref="ConditionStart"/>, in the order written.</param>
	/// <param name="Leading">Extra rows between lines.</param>
	public sealed class Settings
	{
		public bool StopAtFirstOption { get; init; }
		public int? Spacing { get; init; }
		public TextAlignment Alignment { get; init; }
		public Func<byte, IndexedImage?>? DropCap { get; init; }
		public byte Color { get; init; }
		public byte? OptionColor { get; init; }
		public TextMode OptionMode { get; init; }
		public IReadOnlyList<OptionState> Options { get; init; } = [];
		public IReadOnlyList<bool> Conditions { get; init; } = [];
		public int Leading { get; init; } = 1;
	}
}
