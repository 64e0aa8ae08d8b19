namespace Jalleren.Platform;

/// <summary>
/// The palette's colour cycling: eight slots, each a strip of up to 16 colours
/// taken from the palette. A running slot counts down its counter once per
/// image period and, when it reaches zero, reloads it and moves its cursor
/// three bytes over the strip, wrapping at the end, writing the strip from the
/// cursor back into the palette - so the colours rotate one place forward or
/// backward. The strip's copy of its start behind its end keeps a wrapped
/// write in range.
/// </summary>
public sealed class PaletteCycles
{
    public const int Slots = 8;

    /// <summary>Whether the colour cycling is on.</summary>
    public bool Running { get; set; }

    /// <summary>Whether a slot still develops.</summary>
    public bool Turning(int slot) => (uint)(slot - 1) < Slots && _slots[slot - 1].Counter != 0;

    /// <summary>
    /// Loads a slot's colours from the palette, doubling all but the last one
    /// behind them: the duplicate keeps a wrapped write in range. The slot is
    /// left stopped.
    /// </summary>
    public void Take(int slot, int reload, int first, int last, ReadOnlySpan<byte> dac)
    {
        // slot numbers are 1-based, so 0 is never a slot
        if ((uint)(slot - 1 & 0xffff) >= Slots)
            return;

        var colours = _slots[slot - 1];
        // The bounds are compared as 16-bit values. A slot whose last is not past its first is
        // left untouched, so a single colour is never loaded.
        var span = (last & 0xffff) - (first & 0xffff);
        if (span <= 0)
            return;

        // 'min(span + 1, 16) x 3' bytes, the colours first .. last wrapping modulo the palette
        var bytes = Math.Min(span + 1, 16) * 3;
        // Worked example: first 10, last 14 gives span 4 and 15 bytes, then 12 duplicate bytes
        // behind them, 27 in all. Longer strips are cut to their first 16 colours.
        colours.Bytes = bytes;
        colours.First = first & 0xff;
        for (var i = 0; i < bytes; i++)
            colours.Colours[i] = dac[(colours.First * 3 + i) % dac.Length];
        // The copy stops one colour short: the cursor never passes bytes - 3, so a read from it
        // ends at most at 2*bytes - 4.
        for (var i = 0; i < bytes - 3; i++)
            colours.Colours[bytes + i] = colours.Colours[i];

        colours.Reload = reload & 0xff;
        // Counter 0 is what Frame and Turning take as stopped; only Start arms it.
        colours.Counter = 0;
        colours.Position = 0;
    }

    /// <summary>Switches a slot on, the sign selecting the sense of the cycle.</summary>
    public void Start(int slot)
    {
        // The cast to short comes first so that a 16-bit negative slot number selects its slot: -3
        // runs slot 3 the other way.
        var colours = (uint)(Math.Abs((short)slot) - 1) < Slots ? _slots[Math.Abs((short)slot) - 1] : null;
        if (colours == null)
            return;
        // A positive slot moves the cursor back three bytes (one colour) per step; a negative one
        // moves it forward.
        colours.Direction = (short)slot < 0 ? -3 : 3;
        colours.Counter = colours.Reload;
    }

    public void Stop(int slot)
    {
        if ((uint)(slot - 1 & 0xffff) >= Slots)
            return;
        _slots[slot - 1].Counter = 0;
    }

    /// <summary>One image period: every running slot counts down and, when its counter reaches 0, takes a step</summary>
    public void Frame(Span<byte> dac)
    {
        foreach (var colours in _slots)
        {
            if (colours.Counter == 0)
                continue;
            // The counter is decremented before the test: a reload of 1 steps every period and a
            // reload of n every n-th. A reload of 0 leaves Start's counter at 0, so the slot never
            // runs.
            if (--colours.Counter != 0)
                continue;
            colours.Counter = colours.Reload;

            var position = colours.Position - colours.Direction;
            // The cursor wraps both ways: back from 0 to the last colour, forward from the last
            // colour to 0.
            if (position < 0)
                position += colours.Bytes;
            if (position >= colours.Bytes)
                position = 0;
            colours.Position = position;

            // the whole strip, read from the cursor, back into the palette
            for (var i = 0; i < colours.Bytes; i++)
                dac[(colours.First * 3 + i) % dac.Length] = colours.Colours[position + i];
            // The flag stays set until PaletteSet, so the host can fetch only the slots that
            // changed.
            colours.Written = true;
        }
    }

    /// <summary>A slot that stepped since PaletteSet: the first colour and the bytes to hand to the host.</summary>
    public (int First, ReadOnlyMemory<byte> Colours)? Written(int slot)
    {
        var colours = _slots[slot - 1];
        if (!colours.Written)
            return null;
        // This is the same window Frame wrote into the palette: Bytes bytes from the cursor.
        return (colours.First, colours.Colours.AsMemory(colours.Position, colours.Bytes));
    }

    /// <summary>Power on: every slot cleared, counter 0 so nothing turns, and running off.</summary>
    public void Reset()
    {
        Running = false;
        foreach (var colours in _slots)
        {
            // Reload is zeroed too, so Start alone cannot restart a slot until Take loads it
            // again.
            colours.Direction = colours.Position = colours.Bytes = colours.First = colours.Reload = colours.Counter = 0;
            colours.Written = false;
            Array.Clear(colours.Colours);
        }
    }

    /// <summary>The whole palette was set: no slot's step is pending for the host any more.</summary>
    public void PaletteSet()
    {
        foreach (var colours in _slots)
            colours.Written = false;
    }

    private sealed class Slot
    {
        public int Direction;
        public int Position;
        public int Bytes;
        public int First;
        public int Reload;
        public int Counter;
        public bool Written;
        /// <summary>
        /// 93 bytes is 48 for 16 colours plus the 45 duplicated behind them.
        /// </summary>
        public readonly byte[] Colours = new byte[93];
    }

    private readonly Slot[] _slots = Enumerable.Range(0, Slots).Select(_ => new Slot()).ToArray();
}
