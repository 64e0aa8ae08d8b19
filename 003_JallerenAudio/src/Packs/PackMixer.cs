/*
 * Requests arrive from any thread into a tick-sorted queue, and the host's render thread turns
 * them into sound. Each render fills the buffer from Source, or with silence, then carries every
 * request due by RenderedTicks, then adds the pack's voices over the source. A card takes the
 * place of the music, and the first effect stops both music and card until the next non-effect
 * request. Stopped voices move to the fading list and keep sounding until their gain reaches zero.
 * The source gain ramps toward 0 while a voice of ours is playing, and back toward 1 when none is.
 */
using Jalleren.Platform;

namespace Jalleren.Audio.Packs;

/// <summary>
/// The source plus the pack's replacements, all in one stream, so fades and overlaps are
/// ordinary arithmetic over shared buffers.
///
/// The source keeps playing and is muted outright while something we replaced is being
/// played instead.
/// </summary>
public sealed class PackMixer(AudioPack pack, int sampleRate) : IPcmSource
{
    /// <summary>
    /// MuteSeconds sets the source-gain ramp: at 44100 Hz the step is 1/441, so a full mute takes
    /// 441 frames. SwitchSeconds is the fade used when one sound replaces another, and StopSeconds
    /// is the fade for number 1.
    /// </summary>
    const double MuteSeconds = 0.01, SwitchSeconds = 0.05, StopSeconds = 1;

    readonly AudioPack pack = pack;

    /// <summary>
    /// When this is unset, Render uses long.MaxValue, so every queued request is carried at once.
    /// </summary>
    Func<long>? renderedTicks;

    /// <summary>The tick rendered so far; requests up to it are due. Unset, everything is due.</summary>
    public Func<long> RenderedTicks { get => renderedTicks!; set => renderedTicks = value; }

    public int SampleRate { get; } = sampleRate;

    /// <summary>What supplies any sound we have nothing of.</summary>
    public IPcmSource? Source { get; set; }

    /// <summary>Requests in tick order; the insert keeps the queue sorted.</summary>
    readonly List<(long Tick, AudioKind Kind, int Number)> queue = [];

    /// <summary>Guards the queue.</summary>
    readonly Lock requests = new();

    /// <summary>
    /// The scan from the end stops at the first entry whose tick is not greater, so equal ticks
    /// keep their arrival order: ticks [5, 10, 10] plus a new 10 give index 3.
    /// </summary>
    public void Request(long tick, AudioKind kind, int number)
    {
        using var _ = this.requests.EnterScope();

        int i = this.queue.Count;

        while (i > 0 && this.queue[i - 1].Tick > tick)
        {
            i--;
        }

        this.queue.Insert(i, (tick, kind, number));
    }

    /// <summary>Makes every queued request due at once, then queues the music number after them.</summary>
    public void RequestNow(int number)
    {
        using var _ = this.requests.EnterScope();

        // Every entry gets the same minimum tick, so list order is kept and the appended music
        // number is carried last.
        for (int i = 0; i < this.queue.Count; i++)
        {
            this.queue[i] = (long.MinValue, this.queue[i].Kind, this.queue[i].Number);
        }

        this.queue.Add((long.MinValue, AudioKind.Music, number));
    }

    /// <summary>From the host's render thread.</summary>
    public void Render(Span<short> interleavedStereo)
    {
        using var _ = this.delivering.EnterScope();

        var source = this.Source;

        if (source is not null)
        {
            source.Render(interleavedStereo);
        }
        else
        {
            interleavedStereo.Clear();
        }

        // Requests are carried before mixing, so they already take effect in this buffer.
        this.CarryDue(this.renderedTicks?.Invoke() ?? long.MaxValue);
        this.Mix(interleavedStereo);
    }

    /// <summary>Held for the whole of a render.</summary>
    readonly Lock delivering = new();

    /// <summary>
    /// Effects are live voices during a battle; fading holds stopped voices, and mix is a scratch
    /// buffer that only grows.
    /// </summary>
    readonly List<Voice> effects = [];
    readonly List<Voice> fading = [];
    float[] mix = [];

    void CarryDue(long tick)
    {
        // One at a time, under the lock only while taken — Carry runs outside it.
        while (true)
        {
            (long Tick, AudioKind Kind, int Number) request;

            using (this.requests.EnterScope())
            {
                // Because the queue is sorted, the first entry that is not due ends the loop.
                if (this.queue.Count == 0 || this.queue[0].Tick > tick)
                {
                    break;
                }

                request = this.queue[0];
                this.queue.RemoveAt(0);
            }

            // Carry runs outside the lock, so Request callers are not held up while clips start
            // loading.
            this.Carry(request.Kind, request.Number);
        }
    }
    /// <summary>
    /// cardPath stops the same card from being restarted; lastPiece is the music to resume once a
    /// card ends; musicOwned means the music slot holds one of ours, which mutes the source.
    /// </summary>
    string? cardPath;
    Voice? card;
    int lastPiece;
    bool musicOwned;
    bool battle;

    void Carry(AudioKind kind, int number)
    {
        if (kind == AudioKind.Card)
        {
            this.CarryCard(number);
            return;
        }

        if (kind == AudioKind.Effect)
        {
            // The first effect starts a battle: the music and the card stop.
            if (!this.battle)
            {
                this.battle = true;
                this.StopMusic(PackMixer.SwitchSeconds);
                this.StopCard(PackMixer.SwitchSeconds);
                this.lastPiece = 0;
                this.musicOwned = false;
            }

            var effect = this.pack.Find(AudioKind.Effect, number);

            if (effect is not null)
            {
                this.effects.Add(this.Start(effect));
                this.Replaced++;
            }

            return;
        }

        // Any non-effect request ends a battle and fades out every effect.
        if (this.battle)
        {
            this.battle = false;

            foreach (var effect in this.effects)
            {
                this.FadeOut(effect, PackMixer.SwitchSeconds);
            }

            this.effects.Clear();
        }

        switch (number)
        {
            case 1:
                this.StopMusic(PackMixer.StopSeconds);
                this.StopCard(PackMixer.StopSeconds);
                this.lastPiece = 0;
                this.musicOwned = false;
                break;

            case 0:
            case 6:
                {
                    this.StopMusic(PackMixer.SwitchSeconds);
                    this.StopCard(PackMixer.SwitchSeconds);
                    this.lastPiece = 0;
                    this.musicOwned = false;
                }
                break;

            case 2:
                this.paused = true;
                break;

            case 3:
                this.paused = false;
                break;

            case 4:
            case 5:
                break;

            case 7:
                break;

            default:
                this.lastPiece = number;
                this.paused = false;

                // While a card plays, the piece is only remembered in lastPiece, and CarryCard
                // starts it when the card ends.
                if (this.card is null)
                {
                    this.StopMusic(PackMixer.SwitchSeconds);
                    var piece = this.pack.Find(AudioKind.Music, number);

                    if (piece is not null)
                    {
                        this.music = this.Start(piece);
                        this.musicOwned = true;
                        this.Replaced++;
                    }
                    else
                    {
                        // Without a replacement, musicOwned is false, so the source is no longer
                        // muted for this piece.
                        this.musicOwned = false;
                    }
                }

                break;
        }
    }
    bool paused;

    Voice Start(AudioReplacement replacement) =>
        new(this.pack.ClipAsync(replacement, this.SampleRate), replacement.Loop, replacement.Volume);

    void CarryCard(int card)
    {
        // A negative number, or one the pack has no card for, ends the current card.
        if (card >= 0 && this.pack.FindCard(card) is { } carried)
        {
            if (this.card is not null && this.cardPath == carried.Path)
            {
                return;
            }

            this.StopMusic(PackMixer.SwitchSeconds);
            this.StopCard(PackMixer.SwitchSeconds);
            this.card = new Voice(this.pack.ClipAsync(carried.Path, this.SampleRate), carried.Loop,
                carried.Volume);
            this.cardPath = carried.Path;
            this.musicOwned = true;
            this.Replaced++;
            return;
        }

        if (this.card is not null)
        {
            this.StopCard(PackMixer.SwitchSeconds);
            this.musicOwned = false;

            // The remembered piece resumes only outside a battle; a resumed piece does not count
            // in Replaced.
            if (!this.battle && this.lastPiece != 0)
            {
                var resumed = this.pack.Find(AudioKind.Music, this.lastPiece);

                if (resumed is not null)
                {
                    this.music = this.Start(resumed);
                    this.musicOwned = true;
                }
            }
        }
    }

    void StopCard(double seconds)
    {
        var current = this.card;

        if (current is not null)
        {
            this.FadeOut(current, seconds);
            this.card = null;
            this.cardPath = null;
        }
    }

    void StopMusic(double seconds)
    {
        var current = this.music;

        if (current is not null)
        {
            this.FadeOut(current, seconds);
            this.music = null;
        }
    }

    void FadeOut(Voice voice, double seconds)
    {
        // The step is taken once per stereo frame: SwitchSeconds at 48000 Hz gives 1/2400, a fade
        // of 2400 frames. The Math.Max keeps the step at most 1.
        voice.FadeStep = (float)(1 / Math.Max(1, seconds * this.SampleRate));
        this.fading.Add(voice);
    }

    float sourceGain = 1;

    /// <summary>Replacements started since the mixer was made.</summary>
    public int Replaced { get; private set; }

    /// <summary>True while the last frame was mixed with the source muted.</summary>
    public bool SourceMuted { get; private set; }

    void Mix(Span<short> output)
    {
        int frames = output.Length / 2;
        this.effects.RemoveAll(v => v.Finished);
        this.fading.RemoveAll(v => v.Finished || v.Gain <= 0);

        // The source is muted whenever one of ours could be played instead.
        bool ours = this.musicOwned && !((this.card ?? this.music)?.Failed ?? false) ||
            this.effects.Exists(v => !v.Failed);
        bool mute = this.SourceMuted = ours;
        float target = mute ? 0 : 1, gainStep = (float)(1 / (PackMixer.MuteSeconds * this.SampleRate));

        if (this.mix.Length < output.Length)
        {
            this.mix = new float[output.Length];
        }

        var mix = this.mix.AsSpan(0, output.Length);
        mix.Clear();

        // While paused, every voice is skipped, fading ones included, and their positions do not
        // move.
        if (!this.paused)
        {
            this.music?.AddTo(mix);
            this.card?.AddTo(mix);

            foreach (var effect in this.effects)
            {
                effect.AddTo(mix);
            }

            foreach (var voice in this.fading)
            {
                voice.AddTo(mix);
            }
        }

        // With the gain at 1, nothing to ramp and an all-zero mix, the source samples are left
        // exactly as rendered.
        if (this.sourceGain == 1 && target == 1 && !mix.ContainsAnyExcept(0))
        {
            // Nothing of ours and the source unmuted: the source is handed over untouched.
            return;
        }

        for (int frame = 0; frame < frames; frame++)
        {
            // The gain moves by one step per frame, so both channels of a frame get the same gain.
            this.sourceGain = this.sourceGain < target
                ? Math.Min(target, this.sourceGain + gainStep)
                : Math.Max(target, this.sourceGain - gainStep);

            for (int channel = 0; channel < 2; channel++)
            {
                int index = frame * 2 + channel;
                // Mix values are full scale at 1.0: a source of 20000 at gain 1 plus a mix of 0.5
                // gives 36383.5, which is clamped to 32767.
                float value = output[index] * this.sourceGain + mix[index] * 32767f;
                output[index] = (short)Math.Clamp(value, -32768f, 32767f);
            }
        }
    }

    Voice? music;

    /// <summary>
    /// A voice sounds only once its clip task has completed, and position indexes the interleaved
    /// samples.
    /// </summary>
    sealed class Voice(Task<AudioClip?> clip, bool loop, float volume)
    {
        readonly Task<AudioClip?> clip = clip;
        readonly bool loop = loop;
        readonly float volume = volume;
        int position;

        public float Gain { get; private set; } = 1;
        public float FadeStep { get; set; }
        public bool Failed => this.clip.IsCompleted && this.clip.Result is null;
        /// <summary>
        /// A looping clip is never finished unless it failed; a one-shot clip is finished once
        /// position passes its last sample.
        /// </summary>
        public bool Finished => this.Failed || (this.clip.IsCompleted && !this.loop && this.position >= this.clip.Result!.Samples.Length);

        public void AddTo(Span<float> mix)
        {
            // Until the clip has loaded, nothing is added and position stays at 0, so playback
            // starts from the beginning.
            if (!this.clip.IsCompletedSuccessfully || this.clip.Result is not { Samples.Length: > 0 } audio)
            {
                return;
            }

            float[] samples = audio.Samples;

            for (int i = 0; i < mix.Length; i++)
            {
                if (this.position >= samples.Length)
                {
                    if (!this.loop)
                    {
                        return;
                    }

                    // A looping clip wraps to its first sample within the same buffer.
                    this.position = 0;
                }

                // The gain steps only on even indices, the left sample, so both channels of a
                // frame fade together.
                if (this.FadeStep > 0 && (i & 1) == 0)
                {
                    this.Gain = Math.Max(0, this.Gain - this.FadeStep);
                }

                mix[i] += samples[this.position++] * this.volume * this.Gain;
            }
        }
    }
}
