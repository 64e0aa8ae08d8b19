using Jalleren.Platform;
using Jalleren.Presentation;
using Jalleren.Tests.Content;
using static Jalleren.Tests.Content.ContentFiles;

namespace Jalleren.Tests.Presentation;

public class OpeningTests
{
    /// <summary>
    /// A PAN animation at ten cels a second of two cels, the first setting pixel 0 to colour 5 and the
    /// second pixel 1 to colour 6, with colour 5 pure red.
    /// </summary>
    private static byte[] Animation()
    {
        var palette = new byte[768];
        palette[15] = 63;
        // Each cel: its mark, a fill of one pixel (after a skip of one, 0x81, in the second), the end.
        byte[] first = [0x42, 0, 1, 0, 0, 1, 5, 0x80, 0, 0], second = [0x42, 0, 1, 0, 0x81, 0, 1, 6, 0x80, 0, 0];
        return Packed(Join(Word(0x0A5A), Word(2), Word(8 + 768 + first.Length), Word(second.Length), palette, first, second));
    }

    /// <summary>
    /// The PAN packing with every byte a literal (control bit 1), then the end marker (bits 0 and 1,
    /// a zero word and a zero byte). Each control word's bits are read lowest first, and the next word
    /// is read where its predecessor's last bit is.
    /// </summary>
    private static byte[] Packed(byte[] data)
    {
        var packed = new List<byte> { 0, 0 };
        int word = 0, used = 0;
        void Bit(int bit)
        {
            packed[word + used / 8] |= (byte)(bit << (used % 8));
            if (++used < 16) return;
            (word, used) = (packed.Count, 0);
            packed.AddRange([0, 0]);
        }
        foreach (byte b in data) { Bit(1); packed.Add(b); }
        Bit(0); Bit(1);
        packed.AddRange([0, 0, 0]);
        return [.. packed];
    }

    [Fact]
    public void TheOpeningPlaysItsScenesToTheirTunesAndAKeySkipsTheRest()
    {
        // The first two scenes have animations, the other five none. The first plays out by about
        // 0.65 s; the key comes while the second waits for its first cel, due at about 1.4 s.
        using var files = TitleMenuTests.Title(new ContentFiles()).With("OPENING2.PAN", Animation()).With("OPENING3.PAN", Animation());
        var host = new TestHost().PressAt(1000, Keys.Escape).Press(Keys.AltQ, Keys.ForCharacter('y'));
        (byte, byte, uint) shown = default;
        host.Taking = key => { if (key == Keys.Escape) shown = (host.Shown.Pixels[0], host.Shown.Pixels[1], host.Shown.Palette[5]); };
        new JallerenGame(host, files.Files()) { ShowStartUp = false }.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        // Both cels of the first scene were shown, in its own colours.
        Assert.Equal(((byte)5, (byte)6, 0xFFFF0000u), shown);
        // Each scene's tune in turn, the rest at once after the skip, then tunes 0 and 7.
        Assert.Equal([47, 48, 49, 50, 51, 52, 53, 0, 7], host.Music.Take(9));
    }
}
