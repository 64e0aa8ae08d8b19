/*
 * Turns direction-key press and release scan codes into an X and Y speed, plus an Enter flag. Feed
 * follows one direction key at a time: a press while another key is held is ignored, and only the
 * release of the held key sets X and Y back to zero.
 */
namespace Jalleren.Presentation;

public sealed class KeyboardDirections
{
    private const double BiosTickMilliseconds = 54.925;
    private int _held;
    private int _lastBits;
    /// <summary>
    /// Starts far in the past without overflowing the subtraction in Feed, so the first press never
    /// counts as a quick repeat.
    /// </summary>
    private long _lastMake = long.MinValue / 2;
    public int X
    {
        get;
        private set;
    }
    public int Y
    {
        get;
        private set;
    }
    public bool Enter
    {
        get;
        private set;
    }
    public void ClearForTheMap()
    {
        X = (Y = 0);
        Enter = false;
    }
    /// <summary>
    /// Bit 1 sets Y negative, 2 sets Y positive, 4 sets X negative and 8 sets X positive; 5, 6, 9
    /// and 10 combine two of them. 128 has none of these bits, so that key latches _held without
    /// moving anything.
    /// </summary>
    public static int BitsOf(int scanCode)
    {
        return scanCode switch
        {
            41 => 1,
            43 => 4,
            71 => 5,
            72 => 1,
            73 => 9,
            74 => 2,
            75 => 4,
            76 => 128,
            77 => 8,
            78 => 8,
            79 => 6,
            80 => 2,
            81 => 10,
            _ => 0,
        };
    }
    public void Feed(int scanCode, bool released, long milliseconds)
    {
        if ((scanCode & 0x7F) == 28)
        {
            Enter = !released;
            return;
        }
        int bits = BitsOf(scanCode & 0x7F);
        if (bits == 0)
        {
            return;
        }
        if (!released)
        {
            if (_held != 0)
            {
                return;
            }
            _held = bits;
            long ticks = (long)((double)milliseconds / BiosTickMilliseconds);
            // Pressing the same direction again within 5 ticks of the last press (about 275 ms at
            // 54.925 ms a tick) gives speed 127 instead of 90.
            int speed = ((bits == _lastBits && ticks - _lastMake < 5) ? 127 : 90);
            _lastBits = bits;
            if ((bits & 1) != 0)
            {
                Y = -speed;
            }
            if ((bits & 2) != 0)
            {
                Y = speed;
            }
            if ((bits & 4) != 0)
            {
                X = -speed;
            }
            if ((bits & 8) != 0)
            {
                X = speed;
            }
            _lastMake = ticks;
        }
        else if (_held == bits)
        {
            _held = 0;
            X = (Y = 0);
        }
    }
}
