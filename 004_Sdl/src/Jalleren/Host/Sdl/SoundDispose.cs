using Jalleren.Audio.Mt32;

namespace Jalleren.Host.Sdl;

/// <summary>
/// The game's sound torn down in order: the watch, then the device (which stops the callback
/// that renders), then the selected card's synthesizer.
/// </summary>
internal sealed class SoundDispose(SdlAudioOutput output, SelectedSound selected, SoundWatch watch) : IDisposable
{
    public void Dispose()
    {
        watch.Dispose();
        output.Dispose();
        selected.Dispose();
    }
}
