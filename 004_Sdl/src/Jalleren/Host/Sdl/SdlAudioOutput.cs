using System.Runtime.InteropServices;
using Jalleren.Audio;

namespace Jalleren.Host.Sdl;

/// <summary>
/// The default playback device, at its own sample rate, as 16-bit stereo: SDL asks for sound on
/// its audio thread and the source renders just that much.
/// </summary>
internal sealed unsafe class SdlAudioOutput : IPcmOutput
{
    private readonly nint _stream;
    private GCHandle _self;
    private IPcmSource? _source;
    private short[] _buffer = [];
    private long _framesPlayed;

    /// <summary>The audio driver, the device and its rate, for the log.</summary>
    public string Description { get; }
    public int SampleRate { get; }
    public int LatencyFrames { get; }
    /// <summary>The frames handed to the device so far.</summary>
    public long FramesPlayed => Interlocked.Read(ref _framesPlayed);

    private SdlAudioOutput(int sampleRate, int latencyFrames, out nint stream)
    {
        SampleRate = sampleRate;
        LatencyFrames = latencyFrames;
        _self = GCHandle.Alloc(this);
        var spec = new SdlNative.AudioSpec { Format = SdlNative.SDL_AUDIO_S16LE, Channels = 2, Frequency = sampleRate };
        stream = _stream = SdlNative.SDL_OpenAudioDeviceStream(SdlNative.SDL_AUDIO_DEVICE_DEFAULT_PLAYBACK, ref spec,
            (nint)(delegate* unmanaged[Cdecl]<nint, nint, int, int, void>)&Feed, GCHandle.ToIntPtr(_self));
        Description = _stream == nint.Zero ? "" : $"{SdlNative.Text(SdlNative.SDL_GetCurrentAudioDriver())} audio, "
                      + $"{SdlNative.Text(SdlNative.SDL_GetAudioDeviceName(SdlNative.SDL_GetAudioStreamDevice(_stream))) ?? "default device"}, {sampleRate} Hz";
    }

    /// <summary>The default playback device, or null with the reason when there is none.</summary>
    public static SdlAudioOutput? TryOpen(out string problem)
    {
        problem = "";
        if (!SdlNative.SDL_InitSubSystem(SdlNative.SDL_INIT_AUDIO))
        {
            problem = SdlNative.GetErrorText();
            return null;
        }
        if (!SdlNative.SDL_GetAudioDeviceFormat(SdlNative.SDL_AUDIO_DEVICE_DEFAULT_PLAYBACK, out var device, out int frames))
            (device.Frequency, frames) = (48000, 1024);
        var output = new SdlAudioOutput(device.Frequency, frames, out nint stream);
        if (stream != nint.Zero) return output;
        problem = SdlNative.GetErrorText();
        output.Dispose();
        return null;
    }

    /// <summary>Starts the device pulling from <paramref name="source"/>.</summary>
    public void Start(IPcmSource source)
    {
        _source = source;
        SdlNative.SDL_ResumeAudioStreamDevice(_stream);
    }

    /// <summary>SDL's audio thread asks for <paramref name="additional"/> bytes more; a failing source gives silence.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static void Feed(nint self, nint stream, int additional, int total)
    {
        if (additional <= 0 || GCHandle.FromIntPtr(self).Target is not SdlAudioOutput output) return;
        int samples = additional / sizeof(short);
        if (output._buffer.Length < samples) output._buffer = new short[samples];
        Span<short> chunk = output._buffer.AsSpan(0, samples & ~1);
        try { output._source?.Render(chunk); }
        catch (Exception) { chunk.Clear(); }
        fixed (short* data = chunk) SdlNative.SDL_PutAudioStreamData(stream, data, chunk.Length * sizeof(short));
        Interlocked.Add(ref output._framesPlayed, chunk.Length / 2);
    }

    /// <summary>Stops the callback, then lets the audio subsystem go.</summary>
    public void Dispose()
    {
        if (!_self.IsAllocated) return;
        if (_stream != nint.Zero) SdlNative.SDL_DestroyAudioStream(_stream);
        _self.Free();
        SdlNative.SDL_QuitSubSystem(SdlNative.SDL_INIT_AUDIO);
    }
}
