using Jalleren.Platform;

namespace Jalleren.Audio.Packs;

/// <summary>
/// The real device with its source wrapped: what the host plays goes through the
/// <see cref="PackMixer"/>, which mixes the pack's replacements in.
/// </summary>
public sealed class PackOutput(IPcmOutput device, PackMixer mixer) : IPcmOutput
{
    public int SampleRate => device.SampleRate;
    public long FramesPlayed => device.FramesPlayed;
    public int LatencyFrames => device.LatencyFrames;

    public void Start(IPcmSource source)
    {
        // The source is set before the device starts, so the mixer has the host's sound from the
        // first buffer it is asked for.
        mixer.Source = source;
        device.Start(mixer);
    }

    /// <summary>
    /// Only the device is disposed; the mixer and the host's source are not.
    /// </summary>
    public void Dispose() => device.Dispose();
}
