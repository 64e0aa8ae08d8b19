using Jalleren.Audio.Mt32;
using Jalleren.Content;
using Jalleren.Launcher;

namespace Jalleren.Host.Sdl;

/// <summary>
/// The launcher's Test: plays a tune of the game's music with the chosen card's drivers from the
/// game folder, until Stop or the next test. <paramref name="wake"/> wakes the launcher's loop
/// when Playing or Status change.
/// </summary>
internal sealed class SoundTest(IReadOnlyList<string> gameCommandLine, Action wake) : ISoundTest, IDisposable
{
    private SdlAudioOutput? _device;
    private SelectedSound? _selected;

    public bool Playing { get; private set; }
    public string? Status { get; private set; }

    public void Play(SoundTestRequest request)
    {
        Close();
        string said = "";
        try
        {
            _device = SdlAudioOutput.TryOpen(out string problem);
            if (_device is null) Status = "No audio device: " + problem;
            else
            {
                var files = new GameFiles(request.GameFolder);
                // "config" is the game's own choice, as the settings file's card "config" is.
                _selected = SoundSelection.Select(files, request.Card == "config" ? null : request.Card, request.RomFolder, _device.SampleRate,
                    line => said = line, gameCommandLine);
                if (_selected is null) Status = "No sound: " + said;
                else
                {
                    _selected.Start(files, _device).PlayMusic(SoundCheck.TestTune);
                    Playing = true;
                    Status = "Playing: " + _selected.Setup.Describe() + ".";
                }
            }
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Status = "The test could not play: " + e.Message;
        }
        if (!Playing) Close();
        wake();
    }

    public void Stop()
    {
        Close();
        Status = "Stopped.";
        wake();
    }

    /// <summary>The device first (its callback renders the card), then the card's synthesizer.</summary>
    private void Close()
    {
        _device?.Dispose();
        _selected?.Dispose();
        (_device, _selected, Playing) = (null, null, false);
    }

    public void Dispose() => Close();
}
