/*
 * Each audio call the game makes is written to the trace as one line, "call", the synthesizer's
 * rendered tick, then the call and its arguments. The call then goes on unchanged to the inner
 * audio, which also supplies any return value.
 */
using Jalleren.Audio;
using Jalleren.Platform;

namespace Jalleren.Host.Sdl;

/// <summary>
/// JALLEREN_AUDIO_TRACE: every audio call of the game, written with the synthesizer's tick
/// before it is passed on.
/// </summary>
internal sealed class TracingAudio(IAudio inner, SynthAudio audio, TextWriter trace) : IAudio
{
    /// <summary>
    /// The tick is read before the inner call runs, so it shows where the synthesizer stood when
    /// the game asked.
    /// </summary>
    private void Note(string call) => trace.WriteLine($"call {audio.RenderedTicks} {call}");

    public void PlayMusic(int tune) { Note($"PlayMusic {tune}"); inner.PlayMusic(tune); }
    public void PlayMusicAt(int tune, long tick) { Note($"PlayMusicAt {tune} {tick}"); inner.PlayMusicAt(tune, tick); }
    public void StopMusic() { Note("StopMusic"); inner.StopMusic(); }
    public void PlaySound(int effect) { Note($"PlaySound {effect}"); inner.PlaySound(effect); }
    public int PlayMusicNow(int tune) { Note($"PlayMusicNow {tune}"); return inner.PlayMusicNow(tune); }
    public int RequestCurrentPiece() { Note("RequestCurrentPiece"); return inner.RequestCurrentPiece(); }
    public void CardShown(int card) { Note($"CardShown {card}"); inner.CardShown(card); }
}
