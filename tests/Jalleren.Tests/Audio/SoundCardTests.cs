using System.Text;
using Jalleren.Audio;
using Jalleren.Audio.Mt32;
using Jalleren.Content;

namespace Jalleren.Tests.Audio;

/// <summary>
/// The sound card chosen from --sound and CONFIG.DRK, and the chosen card playing a request
/// through the game's driver, run on the emulated PC.
/// </summary>
public sealed class SoundCardTests
{
    [Theory]
    [InlineData("adlib", "roms", "AdLib ASOUND.DLC", "AdLib FM")]
    [InlineData("sb", "roms", "SoundBlaster ASOUND.DLC", "Sound Blaster FM")]
    [InlineData("sbpro2", "roms", "SoundBlasterPro2 PSOUND.DLC", "Sound Blaster Pro 2 FM")]
    [InlineData("mt32", "roms", "SoundBlaster RSOUND.DLC midi", "Roland MT-32 by MPU-401")]
    [InlineData("cm32l", "roms", "SoundBlaster RSOUND.DLC midi", "Roland CM-32L by MPU-401")]
    [InlineData("cm32l", "roms/MT32", "SoundBlasterPro2 PSOUND.DLC", "no CM-32L control and PCM ROM files")]
    [InlineData("mt32", "missing", "SoundBlasterPro2 PSOUND.DLC", "MT-32 ROM folder not found")]
    [InlineData(null, "roms", "SoundBlaster ASOUND.DLC", "Sound Blaster DSP at 240h, IRQ 5, DMA 1")]
    [InlineData("speaker", "roms", "nothing", "music and effects: PC speaker")]
    [InlineData("none", "roms", "nothing", "no sound (sound card \"none\")")]
    [InlineData("gus", "roms", "nothing", "unknown sound card \"gus\"")]
    public void ChoosesTheCardFromTheChoiceAndTheConfiguration(string? choice, string roms, string expected, string reported)
    {
        var folder = GameFolder([]);
        var lines = new List<string>();
        using var selected = SoundSelection.Select(new GameFiles(folder), choice, Path.Combine(folder, roms), 44100, lines.Add);
        Assert.Equal(expected, selected is null ? "nothing"
            : $"{selected.Setup.Card.Card} {selected.Setup.TownsDriverName}{(selected.Midi is null ? "" : " midi")}");
        Assert.Contains(lines, line => line.Contains(reported));
    }

    [Theory]
    [InlineData("sb", "an OPL tone")]
    [InlineData("sb", "a speaker beep")]
    [InlineData("mt32", "a MIDI note")]
    public void TheChosenCardPlaysTheDriversRequest(string choice, string played)
    {
        byte[] play = played switch
        {
            // Channel 0: a quiet modulator, a loud sustained carrier, about 440 Hz, keyed on.
            "an OPL tone" => [.. new (byte, byte)[] { (0x20, 0x01), (0x40, 0x3f), (0x23, 0x21), (0x43, 0x00),
                (0x63, 0xf0), (0x83, 0x00), (0xc0, 0x01), (0xa0, 0x98), (0xb0, 0x31) }
                .SelectMany(w => (byte[])[0xba, 0x88, 0x03, 0xb0, w.Item1, 0xee, 0x42, 0xb0, w.Item2, 0xee])],
            // Counter 2 at 1193 counts (1 kHz), gated to the speaker through port 61h.
            "a speaker beep" => [0xb0, 0xb6, 0xe6, 0x43, 0xb0, 0xa9, 0xe6, 0x42, 0xb0, 0x04, 0xe6, 0x42,
                0xe4, 0x61, 0x0c, 0x03, 0xe6, 0x61],
            // UART mode on the MPU-401, then a note-on.
            _ => [0xba, 0x31, 0x03, 0xb0, 0x3f, 0xee, 0x4a, 0xb0, 0x90, 0xee, 0xb0, 0x3c, 0xee, 0xb0, 0x64, 0xee],
        };
        var folder = GameFolder(play);
        var files = new GameFiles(folder);
        var events = new List<AudioEvent>();
        using var selected = SoundSelection.Select(files, choice, Path.Combine(folder, "roms"), 44100, _ => { })!;
        var output = new PulledOutput();
        var audio = selected.Start(files, output, events.Add);

        audio.PlayMusic(20);
        var pcm = new short[2 * 8820];
        output.Source!.Render(pcm);

        Assert.Null(audio.Fault);
        Assert.Contains(events, e => e.Kind == AudioEventKind.Request && e.Value == 20);
        // The MT-32 stand-in makes no sound of the synth's own: the note's bytes reaching it are what counts.
        if (choice == "mt32") Assert.Equal([0x90, 0x3c, 0x64], events.Where(e => e.Kind == AudioEventKind.MidiByte).Select(e => e.Value));
        else Assert.True(pcm.Skip(pcm.Length / 2).Max(s => Math.Abs((int)s)) > 1000, played + " is not heard");
    }

    /// <summary>
    /// A game folder with the four driver pairs (FM on OPL2 and OPL3, Roland, PC speaker), each
    /// playing <paramref name="play"/>; CONFIG.DRK for a Sound Blaster at 240h, IRQ 5, DMA 1; and
    /// MT-32 and CM-32L ROM files under roms/.
    /// </summary>
    internal static string GameFolder(byte[] play)
    {
        var folder = Directory.CreateTempSubdirectory("jalleren-audio").FullName;
        foreach (var (name, signature) in new[] { ("ASOUND.DLC", "DrkCardAdLib"), ("ASOUND.DLB", "DKBttleAdLib"),
            ("PSOUND.DLC", "P Dark Cards"), ("PSOUND.DLB", "P DarkBattle"), ("RSOUND.DLC", "RLND DrkLand"),
            ("RSOUND.DLB", "RLND DrkLand"), ("ISOUND.DLC", "IBM Speaker"), ("ISOUND.DLB", "IBM Speaker") })
            File.WriteAllBytes(Path.Combine(folder, name), Driver(signature, play));
        File.WriteAllBytes(Path.Combine(folder, "CONFIG.DRK"), [2, 0, 0x40, 2, 5, 0, 1, 0]);
        foreach (var module in new[] { "MT32", "CM32L" })
        {
            Directory.CreateDirectory(Path.Combine(folder, "roms", module));
            File.WriteAllBytes(Path.Combine(folder, "roms", module, module + "_CTRL.ROM"), new byte[64]);
            File.WriteAllBytes(Path.Combine(folder, "roms", module, module + "_PCM.ROM"), new byte[64]);
        }
        return folder;
    }

    /// <summary>
    /// An MZ driver: its signature at byte 16 of the body, the entry table for slots 100-104
    /// (start, play, stop, frame tick, fast tick) at byte 46, and far routines from byte 64: the
    /// frame tick returns 0 (no fast rate), play runs <paramref name="play"/>, the rest return.
    /// </summary>
    private static byte[] Driver(string signature, byte[] play)
    {
        var body = new byte[64];
        Encoding.ASCII.GetBytes(signature.PadRight(20)).CopyTo(body, 16);
        ushort[] table = [100, 5, 64, 70, 65, 66, 69];
        for (var i = 0; i < table.Length; i++) BitConverter.GetBytes(table[i]).CopyTo(body, 46 + 2 * i);
        byte[] code = [.. body, 0xcb, 0xcb, 0x31, 0xc0, 0xcb, 0xcb, .. play, 0xcb];
        var size = 32 + code.Length;
        var header = new byte[32];
        header[0] = (byte)'M';
        header[1] = (byte)'Z';
        BitConverter.GetBytes((ushort)(size % 512)).CopyTo(header, 2);
        BitConverter.GetBytes((ushort)((size + 511) / 512)).CopyTo(header, 4);
        header[8] = 2;
        return [.. header, .. code];
    }

    /// <summary>An output the test pulls: it keeps the source it is started with.</summary>
    private sealed class PulledOutput : IPcmOutput
    {
        public IPcmSource? Source { get; private set; }
        public int SampleRate => 44100;
        public long FramesPlayed => 0;
        public int LatencyFrames => 0;
        public void Start(IPcmSource source) => Source = source;
        public void Dispose() { }
    }
}
