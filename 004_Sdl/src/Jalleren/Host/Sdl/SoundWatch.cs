using Jalleren.Audio;

namespace Jalleren.Host.Sdl;

/// <summary>
/// Watches the running sound every two seconds and says once when the device stops asking for
/// sound (a lost or stalled device) or the synthesizer has failed; the game goes on silent.
/// </summary>
internal sealed class SoundWatch : IDisposable
{
    private readonly Timer _timer;
    private long _lastFrames = -1;
    private bool _stallTold, _faultTold;

    public SoundWatch(SdlAudioOutput output, SynthAudio audio)
    {
        _timer = new Timer(_ =>
        {
            long frames = output.FramesPlayed;
            if (frames == _lastFrames && !_stallTold)
            {
                _stallTold = true;
                Console.Error.WriteLine($"Sound: the device ({output.Description}) has stopped asking for sound; the game goes on silent.");
            }
            _lastFrames = frames;
            if (audio.Fault is { } fault && !_faultTold)
            {
                _faultTold = true;
                Console.Error.WriteLine("Sound: the synthesizer failed: " + fault);
            }
        }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }

    public void Dispose() => _timer.Dispose();
}
