namespace Jalleren.Audio.Packs;

/// <summary>
/// One SoundFont, loaded once, and the MIDI files rendered through it.
/// </summary>
public sealed class SoundFontBank
{
    /// <summary>The longest MIDI piece that is rendered; longer ones are refused.</summary>
    public static readonly TimeSpan LongestPiece = TimeSpan.FromMinutes(10);

    readonly MeltySynth.SoundFont font;

    SoundFontBank(string path, MeltySynth.SoundFont font)
    {
        this.Path = path;
        this.font = font;
    }

    /// <summary>Where it was read from.</summary>
    public string Path { get; }

    /// <remarks>Throws InvalidDataException when the file cannot be read as a SoundFont.</remarks>
    public static SoundFontBank Load(string path)
    {
        try
        {
            return new SoundFontBank(path, new(path));
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentException or NotSupportedException
            or EndOfStreamException or IOException or UnauthorizedAccessException)
        {
            // Every read failure becomes InvalidDataException, so callers catch a single type.
            throw new InvalidDataException("not a SoundFont (" + e.Message + ")", e);
        }
    }

    /// <summary>The MIDI rendered through the bank, with the trailing silence cut.</summary>
    /// <remarks>Throws InvalidDataException for a file that is not a MIDI file or is longer than
    /// LongestPiece.</remarks>
    public AudioClip? RenderMidi(string midiPath, int sampleRate)
    {
        MeltySynth.MidiFile midi;

        try
        {
            midi = new(midiPath);
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentException or NotSupportedException or EndOfStreamException)
        {
            // File-system errors are not in this list and pass through unchanged.
            throw new InvalidDataException("not a MIDI file (" + e.Message + ")", e);
        }

        // Checked before allocating. Ten minutes plus the 2 s tail at 48000 Hz is 28,896,000
        // frames, about 116 MB per channel.
        if (midi.Length > SoundFontBank.LongestPiece)
        {
            throw new InvalidDataException($"longer than {SoundFontBank.LongestPiece.TotalMinutes:0} minutes");
        }

        var synth = new MeltySynth.Synthesizer(this.font, sampleRate);
        var sequencer = new MeltySynth.MidiFileSequencer(synth);
        sequencer.Play(midi, loop: false);

        // A 3.5 s piece at 44100 Hz gives 242,550 frames.
        int frames = (int)Math.Ceiling((midi.Length.TotalSeconds + 2) * sampleRate);
        var left = new float[frames];
        var right = new float[frames];
        sequencer.Render(left.AsSpan(), right.AsSpan());

        // Two extra seconds let the release tails ring out; the silence after them is trimmed.
        int end = frames;

        // A frame is kept if either channel reaches 1e-4; a render that is quiet throughout trims
        // to an empty clip.
        while (end > 0 && (Math.Abs(left[end - 1]) < 1e-4f) && (Math.Abs(right[end - 1]) < 1e-4f))
        {
            end--;
        }

        var interleaved = new float[end * 2];

        for (int frame = 0; frame < end; frame++)
        {
            interleaved[frame * 2] = left[frame];
            interleaved[frame * 2 + 1] = right[frame];
        }

        return AudioClip.FromStereo(interleaved, sampleRate);
    }
}
