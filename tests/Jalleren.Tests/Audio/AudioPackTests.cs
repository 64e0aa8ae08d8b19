using System.Text;
using Jalleren.Audio;
using Jalleren.Audio.Packs;

namespace Jalleren.Tests.Audio;

/// <summary>
/// An audio pack replacing the game's sound: a WAV, an Ogg Vorbis clip, and a MIDI song played
/// through the pack's SoundFont, each decoded and mixed in place of the card's own sound.
/// </summary>
public sealed class AudioPackTests
{
    private const int Rate = 22050;

    [Theory]
    [InlineData("inn-1.wav", AudioKind.Music, 9, 8191, 8191)]
    [InlineData("battle-death.ogg", AudioKind.Effect, 10, 0, 0)]
    [InlineData("travel-1.mid", AudioKind.Music, 19, 500, 32767)]
    public async Task APackReplacesTheGamesSound(string file, AudioKind kind, int number, int lowestPeak, int highestPeak)
    {
        var folder = Directory.CreateTempSubdirectory("jalleren-pack").FullName;
        File.WriteAllBytes(Path.Combine(folder, file), Path.GetExtension(file) switch
        {
            ".wav" => Wav(),
            ".ogg" => SilentOgg(),
            _ => Midi(),
        });
        File.WriteAllBytes(Path.Combine(folder, "bank.sf2"), SoundFont());
        File.WriteAllText(Path.Combine(folder, AudioPack.PackManifestName), """{ "soundfont": "bank.sf2" }""");

        var pack = AudioPack.Load(folder, programFolder: folder);
        await pack.PreloadAsync(Rate, includeMidi: true);
        var mixer = new PackMixer(pack, Rate) { Source = new Constant() };
        mixer.Request(0, kind, number);
        var pcm = new short[2 * 2048];
        mixer.Render(pcm);

        Assert.Empty(pack.Problems);
        Assert.True(mixer.SourceMuted);
        // Past the 10 ms ramp that mutes the game's own sound (1000), only the pack's is heard.
        var peak = pcm.Skip(2 * 300).Max(s => Math.Abs((int)s));
        Assert.InRange(peak, lowestPeak, highestPeak);
    }

    /// <summary>The game's own sound, standing in for the card: a constant 1000.</summary>
    private sealed class Constant : IPcmSource
    {
        public void Render(Span<short> interleavedStereo) => interleavedStereo.Fill(1000);
    }

    private static byte[] Chunk(string id, params byte[][] parts)
    {
        byte[] body = [.. parts.SelectMany(p => p)];
        return [.. Encoding.ASCII.GetBytes(id), .. BitConverter.GetBytes(body.Length), .. body];
    }

    private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

    private static byte[] Words(params int[] values) => [.. values.SelectMany(v => BitConverter.GetBytes((ushort)v))];

    /// <summary>A 16-bit mono WAV at the mixer's rate, a constant quarter of full scale.</summary>
    private static byte[] Wav() => Chunk("RIFF", Ascii("WAVE"),
        Chunk("fmt ", Words(1, 1), BitConverter.GetBytes(Rate), BitConverter.GetBytes(2 * Rate), Words(2, 16)),
        Chunk("data", Words(Enumerable.Repeat(8192, 4096).ToArray())));

    /// <summary>A format-0 MIDI file: middle C for half a second at 120 beats a minute.</summary>
    private static byte[] Midi() =>
    [
        .. Ascii("MThd"), 0, 0, 0, 6, 0, 0, 0, 1, 0x01, 0xe0,
        .. Ascii("MTrk"), 0, 0, 0, 13, 0, 0x90, 60, 100, 0x83, 0x60, 0x80, 60, 0, 0, 0xff, 0x2f, 0,
    ];

    /// <summary>
    /// A SoundFont with one preset (bank 0, program 0) on one instrument, which loops one sample:
    /// a square wave of 441 Hz at 22050 Hz, keyed at middle C.
    /// </summary>
    private static byte[] SoundFont()
    {
        short[] wave = [.. Enumerable.Range(0, 400).Select(i => (short)(i % 50 < 25 ? 12000 : -12000)), .. new short[46]];
        static byte[] Name(string name) => Encoding.ASCII.GetBytes(name.PadRight(20, '\0'));
        byte[] sample = [.. Name("square"), .. BitConverter.GetBytes(0), .. BitConverter.GetBytes(400),
            .. BitConverter.GetBytes(0), .. BitConverter.GetBytes(400), .. BitConverter.GetBytes(Rate), 60, 0, .. Words(0, 1)];
        return Chunk("RIFF", Ascii("sfbk"),
            Chunk("LIST", Ascii("INFO"), Chunk("ifil", Words(2, 1)), Chunk("isng", Ascii("EMU8000\0")), Chunk("INAM", Ascii("t\0"))),
            Chunk("LIST", Ascii("sdta"), Chunk("smpl", [.. wave.SelectMany(BitConverter.GetBytes)])),
            Chunk("LIST", Ascii("pdta"),
                Chunk("phdr", Name("square"), Words(0, 0, 0), new byte[12], Name("EOP"), Words(0, 0, 1), new byte[12]),
                Chunk("pbag", Words(0, 0, 1, 0)),
                Chunk("pmod", new byte[10]),
                Chunk("pgen", Words(41, 0, 0, 0)),
                Chunk("inst", Name("square"), Words(0), Name("EOI"), Words(1)),
                Chunk("ibag", Words(0, 0, 2, 0)),
                Chunk("imod", new byte[10]),
                Chunk("igen", Words(54, 1, 53, 0, 0, 0)),
                Chunk("shdr", sample, new byte[46])));
    }

    /// <summary>
    /// An Ogg Vorbis stream of mono silence at 8000 Hz: the three headers (one codebook, a floor 1
    /// with no partitions, one residue, mapping and mode, 256-sample blocks) and ten audio packets
    /// whose floor is unused, which decode to 9 × 128 samples.
    /// </summary>
    private static byte[] SilentOgg()
    {
        byte[] identification = [1, .. Ascii("vorbis"), 0, 0, 0, 0, 1, .. BitConverter.GetBytes(8000), .. new byte[12], 0x88, 1];
        byte[] comment = [3, .. Ascii("vorbis"), 0, 0, 0, 0, 0, 0, 0, 0, 1];
        var bits = new List<bool>();
        void Put(long value, int count)
        {
            for (var i = 0; i < count; i++) bits.Add((value >> i & 1) != 0);
        }
        // A codebook of two one-bit entries, no lookup.
        Put(0, 8); Put(0x564342, 24); Put(1, 16); Put(2, 24); Put(0, 2); Put(0, 10); Put(0, 4);
        // The time domain; floor 1 without partitions; residue 0 of one classification; mapping 0
        // with one submap; one short-block mode; the framing bit.
        Put(0, 6); Put(0, 16);
        Put(0, 6); Put(1, 16); Put(0, 5); Put(0, 2); Put(4, 4);
        Put(0, 6); Put(0, 16); Put(0, 72); Put(0, 6); Put(0, 8); Put(0, 4);
        Put(0, 6); Put(0, 16); Put(0, 4); Put(0, 24);
        Put(0, 6); Put(0, 1); Put(0, 32); Put(0, 8);
        Put(1, 1);
        byte[] setup = [5, .. Ascii("vorbis"), .. bits.Chunk(8).Select(b => (byte)b.Select((bit, i) => bit ? 1 << i : 0).Sum())];
        return [.. Page(2, 0, 0, identification), .. Page(0, 0, 1, comment, setup),
            .. Page(4, 9 * 128, 2, Enumerable.Repeat(new byte[] { 0 }, 10).ToArray())];
    }

    /// <summary>One Ogg page holding whole packets, with its CRC.</summary>
    private static byte[] Page(byte type, long granule, int sequence, params byte[][] packets)
    {
        byte[] lacing = [.. packets.SelectMany(p => Enumerable.Repeat((byte)255, p.Length / 255).Append((byte)(p.Length % 255)))];
        byte[] page = [.. Ascii("OggS"), 0, type, .. BitConverter.GetBytes(granule), 1, 0, 0, 0,
            .. BitConverter.GetBytes(sequence), 0, 0, 0, 0, (byte)lacing.Length, .. lacing, .. packets.SelectMany(p => p)];
        uint crc = 0;
        foreach (var b in page)
        {
            crc ^= (uint)b << 24;
            for (var i = 0; i < 8; i++) crc = (crc & 0x80000000) != 0 ? crc << 1 ^ 0x04c11db7 : crc << 1;
        }
        BitConverter.GetBytes(crc).CopyTo(page, 22);
        return page;
    }
}
