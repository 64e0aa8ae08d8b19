/*
 * Plays lists of scenes, each a tune and an optional PAN animation, against the shared game timer.
 * PlayScenes walks the list, requesting each tune at its cue tick and passing the scene's
 * animation to Play, which draws each cel at a fixed tick spacing. While Play waits, a callback
 * requests the next tune once its cue is close. A key press ends the animations, but the remaining
 * tunes are still started. The pointer is hidden for the whole run, and the canvas is always
 * cleared afterwards.
 */
namespace Jalleren.Presentation;

using Jalleren.Cards;
using Jalleren.Content.Formats.Graphics;
using Jalleren.Platform;

// Player-facing movie playback (startup/map.c:22-94, outside.c:162,398). Each cel waits for its
// tick on GameTimer, and the next scene's tune is requested shortly before its cue.
public sealed class Cinematics
{
    // The enumeration at map.c:82-91.
    static readonly (int Tune, string Animation)[] OpeningScenes =
    [
        (47, "opening2"), (48, "opening3"), (49, "opening4"), (50, "openin6z"), (51, "opening7"),
        (52, "opening8"), (53, "opening9")
    ];

    static readonly (int Tune, string Animation)[] EndingScenes =
    [
        (54, "fin0a"), (55, "fin1a"), (56, "fin2a"), (57, "fin3a"), (58, "fin4a"), (59, "fin5a")
    ];

    readonly GameUi fc;
    /// <summary>
    /// ReadTicks is the gap before the first cel when timing is not measured, and also how long
    /// each key poll waits.
    /// </summary>
    const int ReadTicks = 1;
    const int CueLookahead = 12;
    /// <summary>
    /// NoCue marks a scene whose tune is never requested.
    /// </summary>
    const int DeathCue = 18;
    const int NoCue = -1;

    public Cinematics(GameUi ui)
    {
        fc = ui;
        // Set before any init accessor runs, so an object initializer can still turn animations
        // off.
        Animations = true;
    }

    public bool Animations { get; init; }

    /// <summary>
    /// If the opening is skipped, tunes 0 and 7 are played after the remaining scene tunes.
    /// </summary>
    public void Opening() => PlayScenes(OpeningScenes, [0, 7], measured: true);
    /// <summary>
    /// With animations off the scene has no animation, so only the death tune is requested.
    /// </summary>
    public void Death() => PlayScenes([(DeathCue, Animations ? "death" : null)]);

    // A dead pack is first shut down (state.c:1384-1394), then Kill (outside.c:1113-1131) is
    // the death tune followed by tune 1.
    public void DeathAfterShutdown()
    {
        bool pointer = fc.PointerVisible;
        fc.PointerVisible = false;
        fc.PlayMusic(DeathCue);
        fc.Audio.PlayMusic(1);
        fc.PointerVisible = pointer;
        if (Animations)
            PlayScenes([(NoCue, "death")]);
    }

    // Animate (outside.c:398-402) for card filmstrips. With animations off no tune is started
    // either.
    public bool Film(IReadOnlyList<FilmStep> steps)
    {
        // Returns true whether the film played, was skipped or was switched off.
        if (!Animations) return true;
        fc.Audio.PlayMusic(1);
        PlayScenes(steps.Select(step => (step.Tune, step.Animation)));
        return true;
    }

    public void Ending()
    {
        if (!Animations) return;
        fc.PlayMusic(45);            // outside.c:502
        PlayScenes(EndingScenes);
    }

    // map.c:97-117 loop and its cel grid.c:360 draw. ReadTicks stands in for the key read in
    // main.c.
    void PlayScenes(IEnumerable<(int Tune, string Animation)> scenes, int[]? afterSkip = null, bool measured = false)
    {
        IGameTimer timer = fc.Timer;
        // Materialised so that the next scene can be looked up by index.
        var all = scenes.ToList();
        bool pointer = fc.PointerVisible;
        fc.PointerVisible = false;
        bool skipped = false;
        try
        {
            // measure is the current scene's cue tick, starting from the timer's request tick.
            long measure = timer.RequestTick;
            if (measured) timer.Follow(OpeningTiming.Track, measure);
            bool requested = false;
            for (int i = 0; i < all.Count; i++)
            {
                var (tune, animation) = all[i];
                // After a skip, each remaining tune starts at once unless the lookahead already
                // requested it.
                if (skipped)
                {
                    if (!requested && tune != NoCue) fc.PlayMusic(tune);
                    requested = false;
                    continue;
                }

                if (!requested && tune != NoCue)
                    fc.PlayMusicAt(tune, i == 0 ? measure : Math.Max(measure, timer.RequestTick));

                fc.Trace?.Invoke($"cue {measure} {tune:X2}");
                Pan? pan = animation is null ? null : Load(animation);
                requested = false;
                if (pan is null)
                {
                    // A scene with no playable animation moves its cue to now and draws nothing.
                    measure = Math.Max(measure, timer.RequestTick);
                    continue;
                }

                // Unmeasured example: measure 100 gives a first cel at tick 101.
                long first = measure + (measured ? OpeningTiming.Files[i].Item2 : ReadTicks);
                // This is the tick of the last cel; with 6-tick cels and 5 frames, first + 24.
                long duration = first + (long)CelTicks(pan) * (pan.Frames.Count - 1);
                (int Tune, string Animation)? next = i + 1 < all.Count ? all[i + 1] : null;
                long nextCue = duration + (measured && i + 1 < OpeningTiming.Files.Count ? OpeningTiming.Files[i + 1].Item1 : 0);
                if (!Play(animation, pan, first, () =>
                {
                    // When the timer is within 12 ticks of the next cue, the next tune is
                    // requested for that cue, or for now if the cue has passed. The flag stops the
                    // loop from requesting it again.
                    if (next is { } following && !requested && timer.RequestTick >= nextCue - CueLookahead)
                    {
                        fc.PlayMusicAt(following.Tune, Math.Max(nextCue, timer.RequestTick));
                        requested = true;
                    }
                }))
                {
                    skipped = true;
                    // Stops following the opening timing track once skipped.
                    timer.Follow(null, 0);
                }
                else
                    measure = nextCue;
            }

            if (skipped && afterSkip is not null)
                foreach (int tune in afterSkip) fc.PlayMusic(tune);
        }
        finally
        {
            fc.PointerVisible = pointer;
            fc.Canvas.Clear(0);                                                 // snd_exit, state.c:37
            fc.Present();
        }
    }

    /// <summary>
    /// The high bits of the header magic act as a rate in cels per 60 ticks. A rate of 12 gives 5
    /// ticks; a rate of 0 is clamped to 1, giving 60.
    /// </summary>
    static int CelTicks(Pan pan) => 60 / Math.Max(1, (int)(pan.Header.Magic >> 8));

    Pan? Load(string animation)
    {
        // A missing file returns null, which the caller treats as a scene with no animation.
        string path = animation.ToUpperInvariant() + ".PAN";
        return fc.Assets.Files.Exists(path) ? new PanDecoder().Decode(animation, fc.Assets.Files.Read(path)) : null;
    }

    // grid.c:362-375: each cel owns its own colours (fcfont_t | 256) and is drawn from (0,0).
    bool Play(string animation, Pan pan, long first, Action waiting)
    {
        IGameTimer timer = fc.Timer;
        int hold = CelTicks(pan);
        for (int i = 0; i < pan.Frames.Count; i++)
        {
            long tick = first + (long)hold * i;
            // Polls for a key in ReadTicks steps until the cel's tick. Each pass runs the
            // lookahead, and a key press returns false.
            while (timer.Ticks < tick) { waiting(); if (fc.WaitForKey(ReadTicks)) return false; }
            PanFrame frame = pan.Frames[i];
            fc.Canvas.UsePalette(frame.Palette);
            fc.Canvas.Draw(frame.Image, 0, 0);
            fc.Present();
            fc.Trace?.Invoke($"cel {tick} {animation} {i}");
        }
        // One last lookahead pass after the final cel.
        waiting();
        return true;
    }
}
