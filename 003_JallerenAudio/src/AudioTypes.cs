/*
 * Declares the audio contracts: an output that is started with a source filling interleaved stereo
 * 16-bit buffers, and a MIDI synth that takes short and system-exclusive messages and renders into
 * the same kind of buffer.
 */
using Jalleren.Content;

namespace Jalleren.Audio;

public interface IPcmOutput : IDisposable
{
    int SampleRate { get; }
    void Start(IPcmSource source);
    long FramesPlayed { get; }
    int LatencyFrames { get; }
}

public interface IPcmSource
{
    void Render(Span<short> interleavedStereo);
}

public interface IMidiSynth : IDisposable
{
    void PlayShortMessage(uint message);
    void PlaySysex(ReadOnlySpan<byte> sysex);
    void Render(Span<short> interleavedStereo);
}

public enum AudioEventKind { Tick, Request, MidiByte, SampleTransfer }
