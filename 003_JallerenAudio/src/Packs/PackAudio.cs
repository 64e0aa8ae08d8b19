using Jalleren.Platform;

namespace Jalleren.Audio.Packs;

/// <summary>
/// The audio the game sees: every request goes on to the host's own audio and is also passed to
/// the <see cref="PackMixer"/>, which plays the pack's replacement where it has one.
/// </summary>
public sealed class PackAudio(IAudio inner, IGameTimer? timer, PackMixer mixer) : IAudio
{
    /// <summary>The host's own audio, what plays where the pack has nothing.</summary>
    public IAudio Inner => inner;

    /// <summary>The mixer that plays the pack's replacements.</summary>
    public PackMixer Mixer => mixer;

    public void PlayMusic(int tune)
    {
        // The tick is taken before the inner device's own dispatch, so the request carries the
        // time the tune was asked for.
        var when = When();
        inner.PlayMusic(tune);
        mixer.Request(when, AudioKind.Music, tune);
    }

    public void PlayMusicAt(int tune, long tick)
    {
        // The caller's tick goes to the mixer unchanged, not the current one.
        inner.PlayMusicAt(tune, tick);
        mixer.Request(tick, AudioKind.Music, tune);
    }

    public void StopMusic()
    {
        var when = When();
        inner.StopMusic();
        // The mixer has no stop call of its own; a stop reaches it as a music request for number
        // 1.
        mixer.Request(when, AudioKind.Music, 1);
    }

    public void PlaySound(int effect)
    {
        var when = When();
        inner.PlaySound(effect);
        mixer.Request(when, AudioKind.Effect, effect);
    }

    public int PlayMusicNow(int tune)
    {
        var songs = inner.PlayMusicNow(tune);
        // The inner device is asked first, and its count goes back to the game unchanged; the
        // mixer is only told of the tune.
        mixer.RequestNow(tune);
        return songs;
    }

    public int RequestCurrentPiece()
    {
        var songs = inner.RequestCurrentPiece();
        // The mixer is handed 5 for this call, whatever the inner device answers.
        mixer.RequestNow(5);
        return songs;
    }

    /// <summary>The card the interface has just shown, passed on so the pack can play music of its
    /// own for it.</summary>
    public void CardShown(int card)
    {
        inner.CardShown(card);
        mixer.Request(When(), AudioKind.Card, card);
    }

    /// <summary>
    /// Without a timer every request carries long.MinValue.
    /// </summary>
    long When() => timer?.RequestTick ?? long.MinValue;
}
