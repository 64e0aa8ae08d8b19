namespace Jalleren.Launcher.Drawing;

/// <summary>Arithmetic on 0x00RRGGBB colours.</summary>
public static class Colours
{
    /// <summary>The colour t/255 of the way from a to b, channel by channel: t 0 gives a, 255 gives b.</summary>
    public static uint Mix(uint a, uint b, int t)
    {
        uint Channel(int shift) =>
            (uint)((((int)(a >> shift) & 0xff) * (255 - t)) + (((int)(b >> shift) & 0xff) * t) + 127) / 255;
        return (Channel(16) << 16) | (Channel(8) << 8) | Channel(0);
    }
}
